using Sandbox;

public sealed partial class AnimalAiController
{
	/// <summary>Fuite (joueur vu, panique, alerte du troupeau) sinon errance.</summary>
	private Vector3 ComputeWish() => throw new NotImplementedException();
}

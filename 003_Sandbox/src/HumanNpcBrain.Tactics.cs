using Sandbox;
using TheFirstSpark.AI;

public sealed partial class HumanNpcBrain
{
	protected override void UpdatePersonalAwareness( GameObject target, float dist, out bool isAware ) => throw new NotImplementedException();

	/// <summary>Wish vers le meilleur <see cref="CoverPoint"/>, ou null s’il n’y en a pas d’utile.</summary>
	Vector3? TryCoverWish( GameObject target, float dist, Vector3 focus ) => throw new NotImplementedException();

	Vector3 BuildStrafeWish( Vector3 focus, Vector3 toTargetFlat, float dist ) => throw new NotImplementedException();
}

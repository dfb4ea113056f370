// Stand-in for the game engine: destroys its GameObject a while after it starts.
namespace Sandbox;

public class TemporaryEffect : Component
{
	[Property] public float DestroyAfterSeconds { get; set; } = 1f;

	protected internal override void OnStart() => Invoke( DestroyAfterSeconds, GameObject.Destroy );
}

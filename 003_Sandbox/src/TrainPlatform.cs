using Sandbox;

/// <summary>
/// Marks this GameObject as a moving physics platform while a player is grounded on it.
/// Add to each physical wagon so <see cref="PlayerController"/> can mirror its tick delta.
/// </summary>
[Title( "Train Platform" )]
public sealed class TrainPlatform : Component
{
	/// <summary>World transform of this wagon at the start of the current physics tick (before the rail pose update).</summary>
	[Description( "World transform of this wagon at the start of the current physics tick (before the rail pose update)." )]
	public Transform PrevWorldTransform { get; private set; }

	public Vector3 LastFrameVelocity { get; private set; }

	protected override void OnEnabled()
	{
		PrevWorldTransform = WorldTransform;
		LastFrameVelocity = Vector3.Zero;
	}

	/// <summary>Called by <see cref="TrainAlongRail"/> <i>before</i> <c>ApplyPoseFromDistance</c> on that tick.</summary>
	[Description( "Called by <span style=\"color: #4EC9B0;\">TrainAlongRail</span> before <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">ApplyPoseFromDistance</code> on that tick." )]
	public void CapturePrevBeforeMove()
	{
		if ( Time.Delta > 0.0001f )
			LastFrameVelocity = (WorldTransform.Position - PrevWorldTransform.Position) / Time.Delta;
		else
			LastFrameVelocity = Vector3.Zero;

		PrevWorldTransform = WorldTransform;
	}
}

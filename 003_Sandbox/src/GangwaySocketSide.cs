using Sandbox;

/// <summary>
/// Which end of the train car hosts a walk-through gangway socket.
/// </summary>
public enum GangwaySocketSide
{
	Front,
	Back
}

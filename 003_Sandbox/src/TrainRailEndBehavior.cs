using Sandbox;

/// <summary>What a train does when it reaches the end of a rail.</summary>
public enum TrainRailEndBehavior
{
	Stop,

	Loop,
}

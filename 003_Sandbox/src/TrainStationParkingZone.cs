/*
 * Keeps the set of train roots currently inside this trigger. Enter and exit events walk up from
 * each collider to the nearest object carrying TeamTrain and add or remove that root, and
 * ContainsTrainRoot answers from the set.
 */
using System.Collections.Generic;
using Sandbox;

/// <summary>
/// Trigger : suit les racines de <span style="color: #4EC9B0;">TeamTrain</span> présentes dans la zone (pas les <span style="color: #4EC9B0;">BaseVehicle</span>).
/// </summary>
public sealed class TrainStationParkingZone : Component, Component.ITriggerListener
{
	private readonly HashSet<GameObject> _trainRoots = new();

	public bool ContainsTrainRoot( GameObject trainRoot )
	{
		if ( trainRoot == null || !trainRoot.IsValid )
			return false;
		return _trainRoots.Contains( trainRoot );
	}

	public void OnTriggerEnter( Collider other )
	{
		var root = FindTrainRoot( other?.GameObject );
		// Several colliders of one train add the same root only once, since the set ignores
		// duplicates.
		if ( root != null )
			_trainRoots.Add( root );
	}

	public void OnTriggerExit( Collider other )
	{
		var root = FindTrainRoot( other?.GameObject );
		// Any exiting collider under a root removes that root.
		if ( root != null )
			_trainRoots.Remove( root );
	}

	private static GameObject FindTrainRoot( GameObject go )
	{
		if ( go == null || !go.IsValid )
			return null;
		// Checks the collider's own object first, then each parent, and returns null when no
		// ancestor has TeamTrain.
		for ( var n = go; n != null; n = n.Parent )
		{
			if ( n.Components.Get<TeamTrain>() != null )
				return n;
		}

		return null;
	}
}

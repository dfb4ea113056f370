using System;
using System.Collections.Generic;
using Sandbox;

/// <summary>
/// Aiguillage en bout de voie : un <see cref="TrainAlongRail"/> dont c’est l’<see cref="TrainAlongRail.EndJunction"/>
/// passe, au bout de sa voie, sur la branche <see cref="ActiveBranch"/> de <see cref="Branches"/>.
/// </summary>
[Title( "Train Rail Junction" )]
public sealed class TrainRailJunction : Component
{
	/// <summary>Voies de sortie possibles.</summary>
	[Property] public List<TrainRailPath> Branches { get; set; } = new();

	/// <summary>Index dans <see cref="Branches"/> de la branche choisie (changeable en jeu).</summary>
	[Property] public int ActiveBranch { get; set; }

	/// <summary>Voie de la branche choisie, ou null s’il n’y en a pas.</summary>
	public TrainRailPath GetActivePath()
	{
		if ( Branches == null || Branches.Count == 0 )
			return null;
		return Branches[Math.Clamp( ActiveBranch, 0, Branches.Count - 1 )];
	}
}

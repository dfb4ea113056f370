/*
 * Names the ammunition categories; the bow category draws on the ammo_arrow resource.
 */
using Sandbox;

/// <summary>Catégorie de munition.</summary>
public enum AmmoType
{
	Legere,
	Moyen,
	Pompe,
	Lourd,
	[Description( "Arc : ressource <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">ammo_arrow</code>." )]
	Fleche,
}

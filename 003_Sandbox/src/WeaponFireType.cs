/*
 * How a weapon attacks; melee uses a short trace and no ammunition.
 */
using Sandbox;

public enum WeaponFireType
{
	Hitscan,
	Projectile,
	[Description( "Attaque au corps à corps (trace courte, pas de munitions)." )]
	Melee
}

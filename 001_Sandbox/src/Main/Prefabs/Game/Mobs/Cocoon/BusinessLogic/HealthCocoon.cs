/*
 * Cocoon health turns boss hits into cocoon clicks instead of health loss and drops all other
 * damage for a short time after spawn. A boss is found by walking the attacker's parent chain for
 * BossAttackerTag. The click count is HitStrength from the first IHummerHitData in the scene, or 1
 * if there is none.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Hummer.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Mobs.Cocoon.BusinessLogic;

public partial class HealthCocoon : Health
{
	[Property] public float SpawnInvulnerabilityDuration { get; set; } = 0.5f;
	[Property, Title( "Тег атакующего босса" )] public string BossAttackerTag { get; set; } = "boss";
	public bool IsInvulnerable => isInvulnerable();

	public override void damage( float damageValue, GameObject attacker )
	{
		// The boss redirect is checked before invulnerability, so boss hits count even right after
		// spawn.
		if ( tryApplyHummerHitFromBoss( attacker ) )
			return;

		if ( isInvulnerable() )
			return;

		base.damage( damageValue, attacker );
	}

	public override void damage( float damageValue )
	{
		// With no attacker argument, lastAttacker is used for the same boss check.
		if ( tryApplyHummerHitFromBoss( lastAttacker ) )
			return;

		if ( isInvulnerable() )
			return;

		base.damage( damageValue );
	}

	protected override void OnStart()
	{
		base.OnStart();
		// Invulnerability counts from OnStart: with the default 0.5, damage in the first half
		// second is dropped.
		timeSinceSpawn = 0f;
	}

	private bool tryApplyHummerHitFromBoss( GameObject attacker )
	{
		if ( attacker == null || !attacker.IsValid() )
			return false;

		if ( !hasTagInHierarchy( attacker, BossAttackerTag ) )
			return false;

		var cocoon = Components.Get<Cocoon>();

		if ( cocoon == null )
			return false;

		var hitStrength = findHummerHitStrength();

		// A strength of zero or below falls through to normal damage handling.
		if ( hitStrength <= 0 )
			return false;

		Log.Info( $"[Cocoon] Boss hit redirected to hummer damage x{hitStrength}" );
		cocoon.registerHit( hitStrength );
		return true;
	}

	private int findHummerHitStrength()
	{
		foreach ( IHummerHitData hitData in Scene.GetAllComponents<IHummerHitData>() )
		{
			return hitData.HitStrength;
		}

		return 1;
	}

	private static bool hasTagInHierarchy( GameObject hitObject, string tag )
	{
		if ( string.IsNullOrWhiteSpace( tag ) )
			return false;

		while ( hitObject != null && hitObject.IsValid() )
		{
			if ( hitObject.Tags.Has( tag ) )
				return true;

			hitObject = hitObject.Parent;
		}

		return false;
	}

	private bool isInvulnerable()
	{
		return timeSinceSpawn < SpawnInvulnerabilityDuration;
	}

	private TimeSince timeSinceSpawn;
}

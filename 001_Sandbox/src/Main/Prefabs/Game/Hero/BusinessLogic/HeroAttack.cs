using System.Collections.Generic;
using System.Linq;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic;

/// <summary>
/// Automatic weapon attacks for a hero. Each fixed update it attacks, in order of priority:
/// a visible crate worth collecting, the cocoon being hunted, or the nearest enemy in range.
/// </summary>
public class HeroAttack : MobWeaponAttack
{
	/// <summary>
	/// Range (in units, XY plane) within which the hero attacks targets.
	/// </summary>
	[Property, DefaultValue( 150f )] public float AttackRange { get; set; } = 150f;

	/// <summary>Tag used to find the boss.</summary>
	[Property, Group( "Boss Combat" ), DefaultValue( "boss" )] public string BossTag { get; set; } = "boss";

	[RequireComponent] public HeroHealth HeroHealth { get; set; }

	[RequireComponent] public HeroMovement HeroMovement { get; set; }

	/// <summary>The weapon's own tags while a crate-only hit is under way; null otherwise.</summary>
	private List<string> tagAttackBeforeCrateHit;

	/// <summary>
	/// Weapon progress in the base update is frozen during either pause, so a windup never advances
	/// while the game is paused.
	/// </summary>
	protected override void OnFixedUpdate()
	{
		// Attack progression must keep pausing with the whole game.
		if ( !GameplayPause.IsActive( Scene ) && !CutscenePause.IsActive( Scene ) )
		{
			base.OnFixedUpdate();
		}

		// No new attack may start while paused, even though the base update is already skipped.
		if ( GameplayPause.IsActive( Scene ) ) return;
		if ( CutscenePause.IsActive( Scene ) ) return;

		tryAttack();
	}

	private void tryAttack()
	{
		// A crate-only hit is over once the weapon may attack again, so its own tags come back.
		if ( tagAttackBeforeCrateHit is not null && canStartWeaponAttack() )
		{
			weapon.TagAttack = tagAttackBeforeCrateHit;
			tagAttackBeforeCrateHit = null;
		}

		// Priority order: a healing crate first, then the hunted cocoon, then the nearest enemy.
		// Each step returns true once it has attacked, which ends this update.
		if ( tryAttackVisibleCrate() ) return;
		if ( tryAttackHuntCocoon() ) return;

		var target = resolveAttackTarget();
		if ( target is null ) return;

		performWeaponHit( getDirectionTo( target ) );
	}

	/// <summary>
	/// Picks the attack target for the current state:
	/// - while engaging the boss — the boss when it is in range, otherwise the nearest
	///   enemy that is not a boss;
	/// - otherwise the nearest living enemy.
	/// </summary>
	private GameObject resolveAttackTarget()
	{
		// Without a HeroMovement the hero never engages a boss and just hits the nearest enemy.
		if ( HeroMovement is not null && HeroMovement.IsEngagingBoss )
		{
			return resolveEngagedBossAttackTarget();
		}

		return findNearestEnemy();
	}

	/// <summary>
	/// The boss as an attack target while the hero is committed to fighting it.
	/// Falls back to the nearest enemy that is not a boss when the boss is unavailable
	/// or out of range.
	/// </summary>
	private GameObject resolveEngagedBossAttackTarget()
	{
		if ( tryGetEngagedBossInRange( out var boss ) )
		{
			return boss;
		}

		// Bosses are skipped here, so while engaged only the engaged boss can be hit; any other
		// boss-tagged object is ignored.
		return findNearestEnemy( excludeBossTag: true );
	}

	/// <summary>
	/// Returns the hero's boss combat target when it is a valid, living boss within
	/// attack range. Returns false otherwise.
	/// </summary>
	private bool tryGetEngagedBossInRange( out GameObject boss )
	{
		boss = null;

		if ( weapon is null || HeroMovement is null )
		{
			return false;
		}

		boss = HeroMovement.BossCombatTarget;
		if ( boss is null || !boss.IsValid() ) return false;
		if ( !HeroBossCombatRules.isValidBossTarget( boss ) ) return false;
		// Range is measured on the XY plane, and a boss exactly at AttackRange still counts as in
		// range.
		if ( getDistanceTo( boss ) > AttackRange ) return false;

		return true;
	}

	/// <summary>
	/// Attacks the cocoon the hero is hunting once it is within attack range.
	/// </summary>
	private bool tryAttackHuntCocoon()
	{
		if ( weapon is null ) return false;

		var target = HeroMovement?.CocoonHuntTarget;
		// Null targets fail this check, so a missing HeroMovement or no hunt target means no
		// cocoon attack.
		if ( !HeroCocoonHuntRules.isValidHuntTarget( target ) ) return false;

		if ( getDistanceTo( target ) > AttackRange ) return false;

		performWeaponHit( getDirectionTo( target ) );
		return true;
	}

	/// <summary>
	/// Attacks the nearest visible crate as soon as it is within attack range, but only
	/// while collecting a crate's full heal is guaranteed to be of use to the hero.
	/// </summary>
	private bool tryAttackVisibleCrate()
	{
		if ( weapon is null ) return false;

		// Crates are broken only when the hero is missing more than a crate's largest heal, so no
		// healing is wasted.
		if ( !HeroCrateSeekRules.wantsGuaranteedCollection( HeroHealth, Scene ) ) return false;

		if ( !HeroCrateSeekRules.tryGetNearestVisibleCrate(
			Scene,
			WorldPosition,
			GameObject,
			CrateTag,
			CrateVisionRadius,
			out var crate ) )
		{
			return false;
		}

		if ( getDistanceTo( crate ) > AttackRange ) return false;

		// Target crates exclusively for this hit: the delayed slash lands later, so the weapon's
		// tags are restored only once it can attack again (see tryAttack). For this hit the weapon
		// damages only crates, so nearby enemies are not struck instead.
		if ( canStartWeaponAttack() )
		{
			tagAttackBeforeCrateHit = weapon.TagAttack?.ToList() ?? new List<string>();
			weapon.TagAttack = new List<string> { CrateTag };
		}

		performWeaponHit( getDirectionTo( crate ) );
		return true;
	}

	private void performWeaponHit( Vector3 direction )
	{
		performWeaponAttackWithWindup( direction, () =>
		{
			HeroVisualState.tryRegisterAttack( GameObject, direction );
		} );
	}

	/// <summary>
	/// Finds the nearest living object carrying one of the weapon's attack tags within
	/// <see cref="AttackRange"/>, as XY distance from this hero. Returns null when none is in range.
	/// </summary>
	private GameObject findNearestEnemy( bool excludeBossTag = false )
	{
		if ( weapon is null ) return null;

		var tags = weapon.TagAttack;
		var scene = Scene;
		if ( tags is null || tags.Count == 0 )
		{
			return null;
		}

		GameObject nearest = null;
		// Candidates beyond AttackRange are skipped. The first one found within range is taken
		// even at exactly AttackRange, and afterwards only a strictly closer one replaces it. On a
		// tie, whichever tag comes first in the weapon's list wins.
		float nearestDistance = AttackRange;

		foreach ( var tag in tags )
		{
			if ( string.IsNullOrWhiteSpace( tag ) ) continue;
			if ( excludeBossTag && isBossTag( tag ) ) continue;

			// Cocoons are only targeted while the hero is seeking one.
			if ( isCocoonTag( tag ) && HeroMovement?.IsSeekingCocoon != true ) continue;

			// An object with several attack tags is visited once per tag, which does not change
			// the result.
			foreach ( var candidate in scene.FindAllWithTag( tag ) )
			{
				if ( candidate is null || !candidate.IsValid() ) continue;

				// Never attack an inactive or dead boss.
				if ( isBossTag( tag ) && !HeroBossCombatRules.isValidBossTarget( candidate ) ) continue;

				var distance = getDistanceTo( candidate );
				if ( distance > AttackRange ) continue;

				if ( nearest is null || distance < nearestDistance )
				{
					nearest = candidate;
					nearestDistance = distance;
				}
			}
		}

		return nearest;
	}

	private bool isBossTag( string tag ) => string.Equals( tag, BossTag, StringComparison.OrdinalIgnoreCase );

	/// <summary>Tag used to find cocoons.</summary>
	[Property, DefaultValue( "cocoon" )] public string CocoonTag { get; set; } = "cocoon";

	/// <summary>
	/// Vision radius (in units, XY plane) for spotting crates. Walls break line of sight
	/// (see <see cref="HeroCrateSeekRules"/>).
	/// </summary>
	[Property, DefaultValue( 600f )] public float CrateVisionRadius { get; set; } = 600f;

	/// <summary>Tag used to find crates.</summary>
	[Property, DefaultValue( "crate" )] public string CrateTag { get; set; } = "crate";

	private bool isCocoonTag( string tag ) => string.Equals( tag, CocoonTag, StringComparison.OrdinalIgnoreCase );

	private float getDistanceTo( GameObject target )
	{
		var delta = target.WorldPosition - WorldPosition;
		// Height is ignored, so targets above or below the hero are ranged as if on its plane.
		delta.z = 0f;
		return delta.Length;
	}

	private Vector3 getDirectionTo( GameObject target )
	{
		var delta = target.WorldPosition - WorldPosition;
		delta.z = 0f;

		// When the hero stands on the target this returns Vector3.Zero rather than normalizing a
		// zero vector.
		if ( delta.IsNearlyZero( 0.0001f ) )
		{
			return Vector3.Zero;
		}

		return delta.Normal;
	}
}

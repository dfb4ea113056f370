/*
 * Host-side NPC gunfire gates each shot on weapon data, burst rest, fire interval and a clear line
 * of fire. It then traces one hitscan per pellet, replicates the tracers and applies damage for
 * all pellets in one call. Burst state persists between calls, so a rest started after a burst's
 * last shot blocks firing until its random duration elapses.
 */
using Sandbox;

public sealed partial class NpcWeaponController
{
	/// <summary>Host : tire (rafales, cadence, dispersion) sur la cible si la ligne de tir est dégagée.</summary>
	public bool TryFireAt( GameObject target )
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return false;

		var data = ResolveWeaponData();
		if ( data == null )
			return false;

		if ( _burstResting )
		{
			if ( _burstRestTimer < _burstRestDuration )
				return false;
			_burstResting = false;
			_shotsInBurst = 0;
		}

		if ( _sinceShot < data.FireIntervalSeconds * FireIntervalScale || !HasClearShotAt( target, MaxRange ) )
			return false;

		var muzzle = GetMuzzlePosition();
		var forward = (target.WorldPosition + Vector3.Up * 24f - muzzle).Normal;
		var pellets = Math.Max( 1, data.PelletsPerShot );
		var starts = new Vector3[pellets];
		var ends = new Vector3[pellets];
		var hitHealthIds = new int[pellets];
		for ( var i = 0; i < pellets; i++ )
		{
			// Only the first pellet skips the pellet spread: with base 2, pellet 3, scale 1 and
			// extra 0, pellet 0 gets 2° and the others 5°.
			var degrees = (data.BaseSpreadDegrees + (i > 0 ? data.PelletSpreadDegrees : 0f)) * SpreadScale + ExtraSpreadDegrees;
			var direction = ApplySpread( forward, degrees );
			var hit = HitscanCombat.TraceHitscan( Scene, muzzle, direction, MaxRange, GameObject, out var hitPoint, out var hitGo );
			starts[i] = muzzle;
			ends[i] = hit ? hitPoint : muzzle + direction * MaxRange;

			// An entry keeps its default 0 when its pellet misses or hits nothing alive.
			var health = hit ? hitGo.Components.Get<HealthComponent>( FindMode.InSelf | FindMode.InParent ) : null;
			if ( health != null && health.IsAlive )
				hitHealthIds[i] = health.DamageSyncId;
		}

		HitscanTracerVisual.ReplicateOrAppendLocal( starts, ends );
		HitscanCombat.ApplyHostDamageForPellets( hitHealthIds, data.DamagePerPellet * DamageScale, GameObject );
		PlayMuzzleFireSound();
		_sinceShot = 0f;

		if ( ShotsPerBurst > 0 && ++_shotsInBurst >= ShotsPerBurst )
		{
			_burstResting = true;
			_burstRestTimer = 0f;
			_burstRestDuration = BurstRestMinSeconds + System.Random.Shared.NextSingle() * (BurstRestMaxSeconds - BurstRestMinSeconds);
		}

		return true;
	}

	private Vector3 GetMuzzlePosition() =>
		_muzzlePoint != null && _muzzlePoint.IsValid ? _muzzlePoint.WorldPosition : WorldPosition + Vector3.Up * MuzzleHeight;
}

/*
 * Simulates host-side arrows: a static spawn method checks the shot, scales damage and speed by
 * charge time, and builds a networked object with a stretched box visual and an ArrowProjectile.
 * On each fixed tick the component adds gravity and traces the segment it is about to travel. On a
 * hit it either damages a living HealthComponent, found on the hit object or its parents, or
 * leaves a one-arrow pickup. A second component destroys that pickup after its lifetime. The
 * shooter and weapon hierarchies are excluded from every trace, and arrows still flying past the
 * time cap are destroyed.
 */
using System;
using Sandbox;

[Description( "Flèche simulée côté host : trace segment, dégâts si <span style=\"color: #4EC9B0;\">HealthComponent</span> vivant, sinon plantage + <span style=\"color: #4EC9B0;\">WorldPickup</span><code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">ammo_arrow</code> récupérable." )]
public sealed class ArrowProjectile : Component
{
	public const float FullChargeSeconds = 3f;
	public const float MinChargeSecondsToFire = 0.45f;
	public const float MinDamagePower = 0.15f;

	const float Gravity = 700f;
	const float BaseSpeed = 2200f;
	const float MaxFlightSeconds = 45f;
	const float MuzzleClearOffset = 32f;
	const float StuckPickupSurfaceOffset = 12f;

	GameObject _attackerRoot;
	GameObject _ignoreShooter;
	GameObject _ignoreWeapon;
	Vector3 _velocity;
	float _damage;
	bool _finished;
	TimeSince _flightAge;

	public static void SpawnHost( Scene scene,
		GameObject attackerRoot,
		GameObject ignoreShooter,
		GameObject ignoreWeapon,
		Vector3 muzzleWorld,
		Vector3 directionUnit,
		float chargeSeconds )
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost || scene is null )
			return;

		// The 1e-3 tolerance lets a charge that lands just under 0.45 s through float timing still
		// fire.
		if ( chargeSeconds < MinChargeSecondsToFire - 1e-3f )
			return;

		var dir = directionUnit;
		if ( dir.LengthSquared < 0.0001f )
			return;
		dir = dir.Normal;

		var player = attackerRoot?.Components.Get<PlayerController>();
		if ( player is not null && player.IsValid )
		{
			// The shot is dropped when the muzzle is more than 520 units from the attacker's
			// player. This check only runs when attackerRoot carries a PlayerController.
			if ( (muzzleWorld - player.WorldPosition).Length > 520f )
				return;
		}

		// For example, 1.5 s of charge gives charge01 0.5 and power 0.5, so damage is 17.5 with
		// the 35 fallback and speed is 1100. Charge above 3 s is capped at 1.
		var charge01 = MathF.Min( 1f, MathF.Max( 0f, chargeSeconds ) / FullChargeSeconds );
		var power01 = MathF.Max( MinDamagePower, charge01 );
		var bowDmg = WeaponData.GetById( "Bow" )?.DamagePerPellet ?? 35f;
		var damage = bowDmg * power01;

		// Starting ahead of the muzzle keeps the first trace from beginning inside nearby
		// geometry.
		var spawnPos = muzzleWorld + dir * MuzzleClearOffset;
		var go = new GameObject( true, "ArrowProjectile" );
		go.WorldPosition = spawnPos;
		go.NetworkMode = NetworkMode.Object;

		var visualGo = new GameObject( true, "Visual" );
		visualGo.Parent = go;
		visualGo.LocalPosition = Vector3.Zero;
		visualGo.LocalRotation = Rotation.Identity;
		// The box is long on local X, so LookAt on the velocity points the shaft along the flight
		// path.
		visualGo.LocalScale = new Vector3( 1.4f, 0.09f, 0.09f );
		var mr = visualGo.Components.Create<ModelRenderer>( startEnabled: true );
		mr.Model = Model.Load( "models/dev/box.vmdl" );
		mr.Tint = new Color( 0.55f, 0.38f, 0.22f, 1f );

		var arrow = go.Components.Create<ArrowProjectile>( startEnabled: true );
		arrow._attackerRoot = attackerRoot;
		arrow._ignoreShooter = ignoreShooter;
		arrow._ignoreWeapon = ignoreWeapon;
		arrow._velocity = dir * (BaseSpeed * power01);
		arrow._damage = damage;
		arrow._finished = false;
		arrow._flightAge = 0f;

		go.WorldRotation = Rotation.LookAt( arrow._velocity );
		go.NetworkSpawn();
	}

	/// <summary>
	/// Host : avance la flèche sous la gravité en traçant chaque segment. Un <see cref="HealthComponent"/> vivant touché
	/// prend les dégâts ; toute autre surface la plante et laisse un pickup <c>ammo_arrow</c> temporaire.
	/// </summary>
	protected override void OnFixedUpdate()
	{
		if ( _finished || !GameNetworkAuthority.IsOfflineOrHost )
			return;

		// Gravity is applied before the step is computed, so each move already uses the updated
		// velocity.
		_velocity += Vector3.Down * Gravity * Time.Delta;
		var from = WorldPosition;
		var step = _velocity * Time.Delta;
		// The trace covers exactly this tick's movement, so a hit ends the flight before the arrow
		// moves through the surface.
		if ( TryTraceArrow( from, step.Normal, step.Length, out var hitPos, out var hitNormal, out var hitGo ) )
		{
			_finished = true;
			var health = hitGo.Components.Get<HealthComponent>( FindMode.InSelf | FindMode.InParent );
			// A dead or missing HealthComponent falls to the pickup branch, so arrows stick into
			// dead bodies too.
			if ( health is not null && health.IsAlive )
				health.ApplyDamage( _damage, _attackerRoot );
			else
				WorldPickupSpawner.SpawnAt( Scene, hitPos + hitNormal * StuckPickupSurfaceOffset, WorldRotation, InventoryItem.FromResource( "ammo_arrow", 1 ) )
					?.Components.Create<HostTemporaryPickupCleanup>();
			GameObject.Destroy();
			return;
		}

		WorldPosition = from + step;
		WorldRotation = Rotation.LookAt( _velocity );
		// _flightAge starts at zero in SpawnHost.
		if ( _flightAge > MaxFlightSeconds )
			GameObject.Destroy();
	}

	bool TryTraceArrow( Vector3 from, Vector3 dirUnit, float distance, out Vector3 hitPos, out Vector3 hitNormal, out GameObject hitGo )
	{
		hitPos = default;
		hitNormal = default;
		hitGo = null;
		if ( Scene is null )
			return false;

		var tr = Scene.Trace
			.Ray( new Ray( from, dirUnit ), distance )
			.IgnoreGameObjectHierarchy( GameObject )
			.WithoutTags( HitscanCombat.WeaponPassThroughTag );
		if ( _ignoreShooter is not null && _ignoreShooter.IsValid )
			tr = tr.IgnoreGameObjectHierarchy( _ignoreShooter );
		if ( _ignoreWeapon is not null && _ignoreWeapon.IsValid )
			tr = tr.IgnoreGameObjectHierarchy( _ignoreWeapon );

		var res = tr.Run();
		// A hit whose object is invalid counts as a miss, so the arrow keeps flying.
		if ( !res.Hit || res.GameObject is not { IsValid: true } t )
			return false;

		hitPos = res.EndPosition;
		hitNormal = res.Normal;
		hitGo = t;
		return true;
	}
}

[Description( "Supprime un pickup au sol après un délai (host / offline)." )]
public sealed class HostTemporaryPickupCleanup : Component
{
	[Property] public float LifetimeSeconds { get; set; } = 180f;

	TimeSince _age;

	protected override void OnStart()
	{
		// Lifetime is counted from OnStart, not from when the component was created.
		_age = 0f;
	}

	protected override void OnUpdate()
	{
		if ( GameNetworkAuthority.IsOfflineOrHost && _age > LifetimeSeconds )
			GameObject.Destroy();
	}
}

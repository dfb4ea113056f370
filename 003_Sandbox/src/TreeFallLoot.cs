using Sandbox;

/// <summary>
/// Arbre abattu : physique de chute puis spawn de bûches portables (host / offline).
/// </summary>
[Description( "Arbre abattu : physique de chute puis spawn de bûches portables (host / offline)." )]
public sealed class TreeFallLoot : Component, Component.IFixedUpdateSubscriber
{
	[Property]
	public HealthComponent Health { get; set; }

	[Property]
	public Rigidbody Body { get; set; }

	/// <summary>Prefab physique avec <see cref="CarryableProp"/> (chemin sous Assets, ex. <c>prefabs/world/log.prefab</c>). Vide = fallback <see cref="WorldPickup"/> ressource.</summary>
	[Property, DefaultValue( "prefabs/world/log.prefab" )]
	public string LogPrefabPath { get; set; } = "prefabs/world/log.prefab";

	[Property, DefaultValue( 1 )] public int LogCount { get; set; } = 1;
	[Property, DefaultValue( "log" )] public string LogResourceId { get; set; } = "log";
	[Property, DefaultValue( 1 )] public int LogsPerPickup { get; set; } = 1;

	[Property, DefaultValue( 2.2f )]
	public float FallDelaySeconds { get; set; } = 2.2f;

	[Property, DefaultValue( 45f )] public float LogSpawnRadius { get; set; } = 45f;

	[Property]
	public Vector3 FallTorque { get; set; }

	[Property, DefaultValue( 2.25f )]
	public float AutoTumbleAngularSpeed { get; set; } = 2.25f;

	[Property, DefaultValue( 22f )]
	public float AutoTumblePushSpeed { get; set; } = 22f;

	bool _felled;
	bool _spawnedLoot;
	TimeSince _sinceFell;

	protected override void OnStart()
	{
		if ( Health is null || !Health.IsValid )
			Health = Components.Get<HealthComponent>();
		// Comme les autres loots à la mort : l'arbre reste pour tomber, la boucle le détruit après ses bûches.
		if ( Health is not null )
			Health.DestroyOnDeath = false;
		if ( Body is null || !Body.IsValid )
			Body = Components.Get<Rigidbody>();
		if ( Body is not null )
		{
			Body.MotionEnabled = false;
			Body.Gravity = false;
		}
	}

	/// <summary>À 0 PV : l'arbre tombe (couple <see cref="FallTorque"/> ou bascule auto), puis après <see cref="FallDelaySeconds"/> ses bûches apparaissent et il disparaît.</summary>
	protected override void OnFixedUpdate()
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost || _spawnedLoot || Health is null || !Health.IsValid || Health.IsAlive )
			return;

		if ( !_felled )
		{
			_felled = true;
			_sinceFell = 0f;
			if ( Body is null || !Body.IsValid )
				return;
			Body.MotionEnabled = true;
			Body.Gravity = true;
			if ( FallTorque.IsNearlyZero() )
			{
				ApplyAutoTumble();
				Body.Velocity = Rotation.FromYaw( System.Random.Shared.NextSingle() * 360f ).Forward * AutoTumblePushSpeed;
			}
			else
				Body.ApplyTorque( FallTorque );
			return;
		}

		if ( _sinceFell < FallDelaySeconds )
			return;
		_spawnedLoot = true;

		// Une bûche portable par unité ; sans prefab, des pickups de LogsPerPickup bûches.
		for ( int left = LogCount; left > 0; )
		{
			float angle = System.Random.Shared.NextSingle() * MathF.PI * 2f;
			float dist = System.Random.Shared.NextSingle() * LogSpawnRadius;
			var pos = SnapLogSpawnToGround( WorldPosition + new Vector3( MathF.Cos( angle ) * dist, MathF.Sin( angle ) * dist, 0f ) );
			var rot = Rotation.FromYaw( System.Random.Shared.NextSingle() * 360f );
			var log = WorldPickupSpawner.SpawnCarryablePrefabAt( Scene, pos, rot, LogPrefabPath );
			if ( log is not null )
			{
				WakeLogRigidbody( log );
				left--;
				continue;
			}
			int n = Math.Min( left, Math.Max( 1, LogsPerPickup ) );
			WorldPickupSpawner.SpawnAt( Scene, pos, rot, InventoryItem.FromResource( LogResourceId, n ) );
			left -= n;
		}
		GameObject.Destroy();
	}

	/// <summary>Raycast vers le bas depuis au-dessus du point cible (Z = haut).</summary>
	private Vector3 SnapLogSpawnToGround( Vector3 approximate )
	{
		var scene = Scene;
		if ( scene is null )
			return approximate + Vector3.Up * 4f;
		var start = approximate + Vector3.Up * 200f;
		var tr = scene.Trace
			.Ray( new Ray( start, Vector3.Down ), 1200f )
			.Run();
		if ( !tr.Hit )
			return approximate + Vector3.Up * 4f;
		return tr.HitPosition + Vector3.Up * 4f;
	}

	private static void WakeLogRigidbody( GameObject logGo )
	{
		var rb = logGo.Components.Get<Rigidbody>( FindMode.InSelf );
		if ( rb is null || !rb.IsValid )
			return;
		rb.MotionEnabled = true;
		rb.Gravity = true;
		rb.GravityScale = 1f;
		rb.Velocity = Vector3.Zero;
		rb.AngularVelocity = Vector3.Zero;
	}

	private void ApplyAutoTumble()
	{
		if ( Body is null || !Body.IsValid )
			return;
		float spd = MathF.Max( 0.05f, AutoTumbleAngularSpeed );
		float ang = (float)(System.Random.Shared.NextDouble() * 2.0 - 1.0) * spd;
		float ang2 = (float)(System.Random.Shared.NextDouble() * 2.0 - 1.0) * spd;
		float ang3 = (float)(System.Random.Shared.NextDouble() * 2.0 - 1.0) * (spd * 0.25f);
		Body.AngularVelocity = new Vector3( ang, ang2, ang3 );
	}
}

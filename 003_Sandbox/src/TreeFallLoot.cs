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
		if ( Body is null || !Body.IsValid )
			Body = Components.Get<Rigidbody>();
		if ( Body is not null )
		{
			Body.MotionEnabled = false;
			Body.Gravity = false;
		}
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

using System;
using System.Linq;
using Sandbox;

/// <summary>
/// Composant racine du joueur (prefab joueur, tag <c>player</c>) : s’enregistre dans <see cref="ScenePlayerRegistry"/>,
/// porte l’endurance et la faim, le déplacement et l’orientation caméra. Ce qui touche aux objets portés, sièges,
/// intérieurs et au train est dans PlayerController.Interactions.cs.
/// </summary>
[Title( "Player Controller" )]
public sealed partial class PlayerController : Component
{
	[Property] public float StaminaMax { get; set; } = 100f;

	[Property] public float HungerMax { get; set; } = 100f;

	/// <summary>Vitesse de marche normale (unités/seconde).</summary>
	[Property] public float WalkSpeed { get; set; } = 200f;

	/// <summary>Vitesse en courant (Run), tant qu’il reste de l’endurance.</summary>
	[Property] public float RunSpeed { get; set; } = 340f;

	/// <summary>Vitesse en marchant lentement (Walk).</summary>
	[Property] public float SlowWalkSpeed { get; set; } = 100f;

	/// <summary>Vitesse accroupi (Duck).</summary>
	[Property] public float DuckSpeed { get; set; } = 90f;

	/// <summary>Vitesse verticale d’un saut (Vault), depuis le sol.</summary>
	[Property] public float JumpSpeed { get; set; } = 300f;

	/// <summary>Endurance perdue par seconde de course.</summary>
	[Property] public float StaminaDrainPerSecond { get; set; } = 20f;

	/// <summary>Endurance regagnée par seconde quand le joueur ne court pas.</summary>
	[Property] public float StaminaRegenPerSecond { get; set; } = 12f;

	/// <summary>Faim perdue par seconde (host).</summary>
	[Property] public float HungerDecayPerSecond { get; set; } = 0.1f;

	[Sync] public float Stamina { get; set; }

	/// <summary>Faim restante (host autoritaire, lue par <see cref="HealthComponent"/>).</summary>
	[Sync( SyncFlags.FromHost )] public float Hunger { get; set; }

	/// <summary>Mode focus (<see cref="PlayerFocusController"/>) : pas de déplacement.</summary>
	public bool MovementLocked { get; set; }

	/// <summary>Lacet de la caméra : le déplacement est relatif à cet angle (écrit par <see cref="IsometricCamera"/>).</summary>
	public float CameraYaw { get; set; }

	/// <summary>Attack2 maintenu (visée).</summary>
	public bool IsAiming => !IsProxy && Input.Down( "Attack2" );

	private CharacterController _cc;

	/// <summary>Endurance épuisée : Run ne fait que marcher jusqu’à ce qu’elle soit revenue au maximum.</summary>
	private bool _winded;

	protected override void OnStart()
	{
		Stamina = StaminaMax;
		Hunger = HungerMax;
		_cc = Components.Get<CharacterController>();
		CameraYaw = Scene.GetAllComponents<IsometricCamera>().FirstOrDefault()?.Yaw ?? CameraYaw;
		ScenePlayerRegistry.Register( this );
	}

	protected override void OnFixedUpdate()
	{
		if ( GameNetworkAuthority.IsOfflineOrHost )
			Hunger = Math.Max( 0f, Hunger - HungerDecayPerSecond * Time.Delta );

		// Mort : le CharacterController est désactivé par HealthComponent. Assis : le siège place le joueur.
		if ( IsProxy || _cc is not { Enabled: true } || SyncedSeat != null )
			return;

		var running = Move();
		Stamina = running
			? Math.Max( 0f, Stamina - StaminaDrainPerSecond * Time.Delta )
			: Math.Min( StaminaMax, Stamina + StaminaRegenPerSecond * Time.Delta );
	}

	/// <summary>
	/// Déplacement au CharacterController : Forward/Backward/Left/Right relatifs à <see cref="CameraYaw"/>, Run/Walk/Duck
	/// pour la vitesse, Vault pour sauter ; le joueur se tourne vers sa direction. Retourne true si le joueur court.
	/// </summary>
	private bool Move()
	{
		var locked = MovementLocked || HUDHelper.IsAnyModalUiOpen;
		var input = locked ? Vector3.Zero : Input.AnalogMove.WithZ( 0f );
		var moving = !input.IsNearlyZero();
		var ducking = Input.Down( "Duck" );
		_winded = Stamina <= 0f || _winded && Stamina < StaminaMax;
		var running = moving && !ducking && Input.Down( "Run" ) && !_winded;
		var speed = ducking ? DuckSpeed : running ? RunSpeed : Input.Down( "Walk" ) ? SlowWalkSpeed : WalkSpeed;
		var wish = moving ? Rotation.FromYaw( CameraYaw ) * input.Normal * speed : Vector3.Zero;

		Vector3 gravity = Scene.PhysicsWorld.Gravity;

		if ( _cc.IsOnGround )
		{
			_cc.Velocity = _cc.Velocity.WithZ( 0f );
			_cc.Accelerate( wish );
			_cc.ApplyFriction( 5f, 140f );
			if ( !locked && Input.Down( "Vault" ) )
				_cc.Velocity = _cc.Velocity.WithZ( JumpSpeed );
		}
		else
		{
			_cc.Velocity += gravity * Time.Delta * 0.5f;
			_cc.Accelerate( wish.ClampLength( 50f ) );
			_cc.ApplyFriction( 0.15f, 140f );
		}

		_cc.Move();

		if ( _cc.IsOnGround )
			_cc.Velocity = _cc.Velocity.WithZ( 0f );
		else
			_cc.Velocity += gravity * Time.Delta * 0.5f;

		if ( moving )
			WorldRotation = Rotation.LookAt( wish.Normal, Vector3.Up );

		return running;
	}

	protected override void OnDestroy()
	{
		ScenePlayerRegistry.Unregister( this );
	}

	/// <summary>Host : ajoute de la faim (nourriture), bornée à <see cref="HungerMax"/>.</summary>
	[Rpc.Host( NetFlags.Reliable )]
	public void AddHunger( float amount )
	{
		Hunger = Math.Clamp( Hunger + amount, 0f, HungerMax );
	}

	/// <summary>Appelé par le host au respawn ; l’endurance appartient au propriétaire, d’où le broadcast.</summary>
	[Rpc.Broadcast( NetFlags.Reliable )]
	public void RefillStaminaAfterRespawn()
	{
		if ( !IsProxy )
			Stamina = StaminaMax;
	}

	/// <summary>Host, au respawn.</summary>
	public void RefillHungerAfterRespawn()
	{
		Hunger = HungerMax;
	}

	/// <summary>Place les pieds du joueur sur l’ancre d’un objet focus (option : orienter le lacet comme l’ancre).</summary>
	public void SnapWorldFeetForFocus( Vector3 feetWorld, bool orientYaw, Rotation anchorRot )
	{
		WorldPosition = feetWorld;
		if ( orientYaw )
			WorldRotation = Rotation.FromYaw( anchorRot.Angles().yaw );
		if ( _cc is not null )
			_cc.Velocity = Vector3.Zero;
	}

	/// <summary>Journal côté host des actions d’un client (interactions, portes de véhicule).</summary>
	[Rpc.Host( NetFlags.Reliable )]
	public void HostLogFromClient( string message )
	{
		Log.Info( $"[{Rpc.Caller?.DisplayName}] {message}" );
	}
}

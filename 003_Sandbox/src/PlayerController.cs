using System;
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

	[Sync] public float Stamina { get; set; }

	/// <summary>Faim restante (host autoritaire, lue par <see cref="HealthComponent"/>).</summary>
	[Sync( SyncFlags.FromHost )] public float Hunger { get; set; }

	/// <summary>Mode focus (<see cref="PlayerFocusController"/>) : pas de déplacement.</summary>
	public bool MovementLocked { get; set; }

	/// <summary>Lacet de la caméra : le déplacement est relatif à cet angle (écrit par <see cref="IsometricCamera"/>).</summary>
	public float CameraYaw { get; set; }

	/// <summary>Attack2 maintenu (visée).</summary>
	public bool IsAiming => throw new NotImplementedException();

	protected override void OnStart()
	{
		Stamina = StaminaMax;
		Hunger = HungerMax;
		ScenePlayerRegistry.Register( this );
	}

	protected override void OnDestroy()
	{
		ScenePlayerRegistry.Unregister( this );
	}

	/// <summary>Host : ajoute de la faim (nourriture), bornée à <see cref="HungerMax"/>.</summary>
	public void AddHunger( float amount ) => throw new NotImplementedException();

	public void RefillStaminaAfterRespawn() => throw new NotImplementedException();

	public void RefillHungerAfterRespawn() => throw new NotImplementedException();

	/// <summary>Place les pieds du joueur sur l’ancre d’un objet focus (option : orienter le lacet comme l’ancre).</summary>
	public void SnapWorldFeetForFocus( Vector3 feetWorld, bool orientYaw, Rotation anchorRot ) => throw new NotImplementedException();

	[Rpc.Host( NetFlags.Reliable )]
	public void HostLogFromClient( string message ) => throw new NotImplementedException();
}

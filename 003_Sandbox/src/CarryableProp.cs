/*
 * Lets a player pick an object up, hold it in front of them, and drop or throw it. The carrying
 * player is tracked in _carrier. Interact goes through the player's PlayerController, calling
 * StartCarry or StopCarry. OnPickedUp and OnDropped switch network ownership and rigidbody
 * physics. Physics changes run locally and, when this machine is neither host nor offline, are
 * also sent to the host by RPC. CarryUpdate eases the object toward a target pose supplied by its
 * caller.
 */
using Sandbox;

[Title( "Carryable Prop" )]
[Description( "Objet encombrant porté devant le joueur (pas d’inventaire). Ramasser / déposer avec l’interaction, lancer avec Attack1." )]
public sealed partial class CarryableProp : InteractableBase
{
	[Property, Range( 40f, 300f ), DefaultValue( 90f )]
	public float CarryDistance { get; set; } = 90f;

	[Property, Range( 0f, 200f ), DefaultValue( 55f )]
	public float CarryHeight { get; set; } = 55f;

	[Property, Range( 1f, 50f ), DefaultValue( 16f )]
	public float LerpSpeed { get; set; } = 16f;

	[Property, Description( "Identifiant ressource gameplay (ex. <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">log</code>, <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">planche</code> inventaire = <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">plank</code>) pour machines / contrats." )]
	public string ResourceKind { get; set; }

	[Property, DefaultValue( true )]
	public bool CanThrow { get; set; } = true;

	[Property, Range( 40f, 600f ), DefaultValue( 220f )]
	public float ThrowForce { get; set; } = 220f;

	[Property, Range( 0f, 0.45f ), DefaultValue( 0.12f )]
	public float ThrowUpFraction { get; set; } = 0.12f;

	/// <summary>Axe « long » du mesh en <b>local</b> (ex. Right si la bûche suit X).</summary>
	[Property, Description( "Axe « long » du mesh en <b>local</b> (ex. Right si la bûche suit X)." )]
	public Vector3 LocalLongAxis { get; set; } = Vector3.Forward;

	[Property, Range( 0f, 16f ), DefaultValue( 4.5f ), Description( "Vitesse angulaire max (rad/s) autour de l’axe long au lancer (roulis de cylindre)." )]
	public float ThrowSpinRadPerSec { get; set; } = 4.5f;

	[Property, Range( 0f, 4f ), DefaultValue( 0.35f ), Description( "Petit balancement perpendiculaire (rad/s), évite la toupie « boule »." )]
	public float ThrowWobbleRadPerSec { get; set; } = 0.35f;

	/// <summary>Vrai tant qu’un joueur porte l’objet.</summary>
	public bool IsBeingCarried => _carrier != null;

	public override string InteractLabel => IsBeingCarried ? "Déposer" : "Porter";

	/// <summary>
	/// The only carry state here. IsBeingCarried and InteractLabel derive from it; OnPickedUp sets
	/// it and OnDropped clears it.
	/// </summary>
	private PlayerController _carrier;
	private Rigidbody _rb;

	/// <summary>
	/// While the object is carried, only the carrying player passes; that player is found on the
	/// interactor or its parents, and an interactor without a PlayerController is refused. When the
	/// object is free, anyone the base check accepts may interact.
	/// </summary>
	public override bool CanInteract( GameObject interactor )
	{
		if ( !base.CanInteract( interactor ) )
			return false;

		var pc = interactor.Components.Get<PlayerController>( FindMode.InSelf | FindMode.InParent );

		if ( IsBeingCarried && ( pc == null || pc != _carrier ) )
			return false;

		return true;
	}

	/// <summary>
	/// Works as a toggle. A free object asks the player to start carrying it, and a carried one is
	/// released only when its own carrier interacts; other players are ignored.
	/// </summary>
	public override void Interact( GameObject interactor )
	{
		var pc = interactor.Components.Get<PlayerController>( FindMode.InSelf | FindMode.InParent );

		if ( pc == null )
			return;

		if ( IsBeingCarried )
		{
			if ( _carrier == pc )
				pc.StopCarry( false );
		}
		else
			pc.StartCarry( this );
	}

	/// <summary>
	/// Restores normal gravity at start unless a carrier already holds the object.
	/// </summary>
	protected override void OnStart()
	{
		EnsureRigidbody();

		if ( _rb is not null && _rb.IsValid && !IsBeingCarried )
		{
			_rb.Gravity = true;
			_rb.GravityScale = 1f;
		}
	}

	/// <summary>
	/// Searches only this GameObject, not its children; _rb stays null if none exists, which
	/// callers check.
	/// </summary>
	private void EnsureRigidbody()
	{
		if ( _rb is null || !_rb.IsValid )
			_rb = Components.Get<Rigidbody>( FindMode.InSelf );
	}

	/// <summary>
	/// _carrier is set first, so IsBeingCarried is already true when physics changes. The local
	/// call covers the host and offline cases; a client also forwards the same request to the host.
	/// </summary>
	public void OnPickedUp( PlayerController carrier )
	{
		_carrier = carrier;
		// Multi : le client qui porte doit être propriétaire pour que la position suive.
		if ( GameObject != null && GameObject.IsValid && Networking.IsActive && !GameObject.Network.IsOwner )
			GameObject.Network.TakeOwnership();
		ApplyCarryPhysicsHost( true, default, false );
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			RpcHostCarryPhysics( true, default, false );
	}

	/// <summary>
	/// Mirrors OnPickedUp, passing the throw velocity with the spin flag set. Ownership is released
	/// last, and only by an owner that is not the host, after the physics request has gone out.
	/// </summary>
	public void OnDropped( Vector3 throwVelocity )
	{
		_carrier = null;
		ApplyCarryPhysicsHost( false, throwVelocity, true );
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			RpcHostCarryPhysics( false, throwVelocity, true );
		if ( GameObject != null && GameObject.IsValid && Networking.IsActive && GameObject.Network.IsOwner && !Networking.IsHost )
			GameObject.Network.DropOwnership();
	}

	/// <summary>Physique sur l’hôte (le lâcher réseau ou le lancer depuis le client ne touchent pas le Rigidbody sans ça).</summary>
	[Rpc.Host( NetFlags.Reliable )]
	private void RpcHostCarryPhysics( bool pickup, Vector3 dropVelocity, bool applyCylinderSpin )
	{
		// The RPC targets the host; this check keeps its body from running on any other machine.
		if ( !Networking.IsHost )
			return;
		ApplyCarryPhysicsHost( pickup, dropVelocity, applyCylinderSpin );
	}

	public void CarryUpdate( Vector3 targetWorldPos, Rotation targetRot )
	{
		if ( !IsValid )
			return;

		// The blend factor scales with frame time. At 60 fps and LerpSpeed 16, the object closes
		// about 27 % of the remaining gap each frame. Rotation uses 0.35 of that, about 9 %, so
		// the object turns more slowly than it moves.
		WorldPosition = Vector3.Lerp( WorldPosition, targetWorldPos, Time.Delta * LerpSpeed );
		WorldRotation = Rotation.Lerp( WorldRotation, targetRot, Time.Delta * LerpSpeed * 0.35f );
	}
}

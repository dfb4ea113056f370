using System;
using System.Linq;
using Sandbox;

/// <summary>
/// Contrôle de vitesse du train via un levier physique.
/// Le joueur appuie sur E pour entrer en mode interaction, clique sur le levier puis maintient et déplace la souris (haut / bas).
/// Relâcher le clic arrête la manipulation mais reste en mode interaction ; E pour sortir (comme <span style="color: #4EC9B0;">PlayerFocusController</span>).
/// <span style="color: #4EC9B0;">TrainSpeedControl</span>.<span style="color: #DCDCDC;">LeverPosition</span> (0 = arrêt, 1 = vitesse max) est synchronisé depuis l'host.
/// Vitesse effective = LeverPosition × MaxSpeed.
/// </summary>
[Title( "Train Speed Control" )]
public sealed class TrainSpeedControl : InteractableFocused
{
	/// <summary>Vitesse maximale du train (unités / s).</summary>
	[Property] public float MaxSpeed { get; set; } = 180f;

	/// <summary>GameObject enfant qui représente le levier (mesh ou capsule). Sa rotation locale X est mise à jour visuellement entre MinLeverAngle et MaxLeverAngle. Le clic doit intersecter cette hiérarchie pour activer le drag.</summary>
	[Property] public GameObject LeverPivot { get; set; }

	/// <summary>Angle local X du levier à LeverPosition = 0 (arrêt).</summary>
	[Property] public float MinLeverAngle { get; set; } = -42f;
	/// <summary>Angle local X du levier à LeverPosition = 1 (pleine vitesse).</summary>
	[Property] public float MaxLeverAngle { get; set; } = 28f;
	/// <summary>Sensibilité du drag souris (fraction de la plage par pixel).</summary>
	[Property, Range( 0.0001f, 0.02f )] public float DragSensitivity { get; set; } = 0.0022f;
	[Property] public float GripRayDistance { get; set; } = 4000f;

	/// <summary>Raycast clic : ignore le tag munitions tir (<code style="color: #DCDCDC; background-color: #111111; padding: 4px;">weapon_pass</code>). </summary>
	[Property] public bool IgnoreWeaponPassThrough { get; set; } = true;

	[Sync( SyncFlags.FromHost ), Description( "Position du levier normalisée [0, 1]. Synchronisé host → clients." )]
	public float LeverPosition { get; private set; } = 0f;

	[Description( "Vitesse courante calculée = LeverPosition × MaxSpeed." )]
	public float CurrentSpeed => LeverPosition * MaxSpeed;

	private TrainAlongRail _rail;
	private TrainFuelTank _fuelTank;
	private Rotation _leverBaseLocalRotation = Rotation.Identity;

	private bool _draggingLever;

	protected override void OnStart()
	{
		base.OnStart();

		_rail = Components.Get<TrainAlongRail>( FindMode.InSelf );
		_fuelTank = Components.Get<TrainFuelTank>( FindMode.InSelf );

		var pivot = LeverPivot;
		if ( pivot != null && pivot.IsValid )
			_leverBaseLocalRotation = LeverPivot.LocalRotation;

		if ( GameNetworkAuthority.IsOfflineOrHost )
		{
			LeverPosition = 0f;
			ApplySpeedToRail();
		}
	}

	protected override void OnUpdate()
	{
		ApplyLeverVisual();
	}

	protected override void OnFixedUpdate()
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;
		ApplySpeedToRail();
	}

	public override string InteractLabel => "Manœuvrer le levier";

	public override bool CanInteract( GameObject interactor )
	{
		if ( !base.CanInteract( interactor ) )
			return false;
		var pc = interactor.Components.Get<PlayerController>( FindMode.EnabledInSelfAndDescendants );
		if ( pc == null || pc.IsProxy )
			return false;
		return true;
	}

	public override void OnFocusEnter( GameObject player )
	{
		_draggingLever = false;
		if ( _fuelTank is { IsValid: true } )
			HUDHelper.OpenTrainHoldUi( _fuelTank );
	}

	public override void OnFocusUpdate( GameObject player )
	{
		var pivot = LeverPivot;
		if ( pivot == null || !pivot.IsValid )
			return;

		if ( Input.Pressed( "Attack1" ) && TryRayHitIsLeverGrip( player ) )
			_draggingLever = true;

		if ( !Input.Down( "Attack1" ) )
			_draggingLever = false;

		if ( !_draggingLever )
			return;

		var dy = -Mouse.Delta.y * DragSensitivity;
		if ( MathF.Abs( dy ) < 0.0001f )
			return;

		var target = Math.Clamp( LeverPosition + dy, 0f, 1f );
		if ( Networking.IsActive && !Networking.IsHost )
			RpcHostSetLever( target );
		else
			SetLeverPosition( target );
	}

	public override void OnFocusExit( GameObject player )
	{
		_draggingLever = false;
		HUDHelper.RequestCloseInventoryPanel();
		HUDHelper.CloseTrainHoldUi();
	}

	private bool TryRayHitIsLeverGrip( GameObject player )
	{
		var cam = Scene?.GetAllComponents<CameraComponent>()
			.FirstOrDefault( x => x is { IsValid: true, Enabled: true, IsMainCamera: true } );
		if ( cam == null )
			return false;

		var ray = cam.ScreenPixelToRay( Mouse.Position );
		var maxDist = GripRayDistance > 0f ? GripRayDistance : 4000f;
		var tr = Scene.Trace.Ray( ray, maxDist ).IgnoreGameObjectHierarchy( player );
		if ( IgnoreWeaponPassThrough )
			tr = tr.WithoutTags( "weapon_pass" );
		var hit = tr.Run();
		if ( !hit.Hit || hit.GameObject == null || !hit.GameObject.IsValid )
			return false;

		for ( var g = hit.GameObject; g != null; g = g.Parent )
		{
			if ( g == LeverPivot )
				return true;
		}

		return false;
	}

	[Rpc.Host( NetFlags.Reliable )]
	private void RpcHostSetLever( float position )
	{
		if ( !Networking.IsHost )
			return;
		SetLeverPosition( position );
	}

	private void SetLeverPosition( float position )
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;
		LeverPosition = Math.Clamp( position, 0f, 1f );
		ApplySpeedToRail();
	}

	private void ApplySpeedToRail()
	{
		if ( _rail == null || !_rail.IsValid )
			return;

		// Levier + réservoir : pas de traction si carburant à zéro (host).
		if ( _fuelTank == null || !_fuelTank.IsValid )
			_fuelTank = Components.Get<TrainFuelTank>( FindMode.InSelf );
		if ( _fuelTank is { IsValid: true } && _fuelTank.CurrentFuel <= 0f )
		{
			_rail.Speed = 0f;
			return;
		}

		_rail.Speed = CurrentSpeed;
	}

	private void ApplyLeverVisual()
	{
		var pivot = LeverPivot;
		if ( pivot == null || !pivot.IsValid )
			return;

		var angle = MathX.Lerp( MinLeverAngle, MaxLeverAngle, LeverPosition );
		var delta = Rotation.From( angle, 0f, 0f );
		LeverPivot.LocalRotation = _leverBaseLocalRotation * delta;
	}
}

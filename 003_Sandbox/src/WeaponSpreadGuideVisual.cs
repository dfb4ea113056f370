/*
 * Draws two thin box rods under the weapon muzzle that show the hitscan spread cone, for the local
 * player only. Each frame it removes itself on pawns owned by another connection and rebuilds the
 * rods under the controller's current muzzle. It hides them when the inventory is open, the player
 * is seated or dead, or the weapon isn't hitscan; otherwise it asks the controller for the spread
 * angle and the flat-cone directions. Rod geometry is reapplied only when the spread moves by the
 * threshold, while tint and visibility update every frame. Nothing is drawn until Bind supplies a
 * controller.
 */
using System;
using Sandbox;

/// <summary>
/// Spread visuals: two dev-box rods parented in <b>muzzle space</b> so they follow aim every frame.
/// Same flat cone as <see cref="PlayerWeaponController.TryGetHitscanSpreadHudFlatCone"/>.
/// </summary>
public sealed partial class WeaponSpreadGuideVisual : Component
{
	private const string DevBoxModel = "models/dev/box.vmdl";

	[Property] [DefaultValue( 50f )] public float DevBoxExtent { get; set; } = 50f;

	[Property] [DefaultValue( 160f )] public float LineLength { get; set; } = 160f;

	[Property] [DefaultValue( 2.5f )] public float LineThickness { get; set; } = 2.5f;

	[Property] public Color LineColor { get; set; } = new Color( 1f, 0.9f, 0.47f, 0.95f );

	/// <summary>
	/// Smallest change in spread, in degrees, that makes the rod geometry be recomputed.
	/// </summary>
	[Property] [DefaultValue( 0.05f )] public float SpreadChangeThresholdDegrees { get; set; } = 0.05f;

	/// <summary>
	/// <see cref="NetworkMode.Never"/> : les tiges restent locales et ne sont jamais répliquées.
	/// Sur un pawn étranger, ce composant est détruit dans <see cref="OnStart"/>.
	/// </summary>
	private const NetworkMode LocalVisualNetworkMode = NetworkMode.Never;

	private PlayerWeaponController _weaponController;
	private GameObject _lineL;
	private GameObject _lineR;
	private ModelRenderer _rendererL;
	private ModelRenderer _rendererR;
	/// <summary>
	/// NaN means no geometry is applied yet, which forces the next visible frame to apply it.
	/// </summary>
	private float _cachedSpreadDeg = float.NaN;
	/// <summary>
	/// The muzzle the current rods are parented to; a different muzzle makes them be rebuilt.
	/// </summary>
	private GameObject _rodsMuzzle;

	/// <summary>
	/// Until this is called with a valid controller, OnUpdate returns early and no rods exist.
	/// </summary>
	public void Bind( PlayerWeaponController controller )
	{
		_weaponController = controller;
	}

	/// <summary>
	/// Vrai en réseau quand le pawn (ou son absence) n'appartient pas à la connexion locale.
	/// </summary>
	private bool IsForeignPlayerPawn()
	{
		if ( !Networking.IsActive || Connection.Local is null )
			return false;
		// Looks on this object and its parents; in a networked session, finding no
		// PlayerController counts as foreign, so the component removes itself.
		var pc = Components.Get<PlayerController>( FindMode.InSelf | FindMode.InParent );
		if ( pc is null )
			return true;
		return pc.Network.Owner != Connection.Local;
	}

	/// <summary>
	/// Destroys both rods and then the component; the OnDestroy cleanup that follows finds the
	/// fields already null.
	/// </summary>
	private void TearDownAndDestroyComponent()
	{
		if ( _lineL is { IsValid: true } )
			_lineL.Destroy();
		if ( _lineR is { IsValid: true } )
			_lineR.Destroy();
		_lineL = _lineR = null;
		_rodsMuzzle = null;
		Destroy();
	}

	private GameObject GetMuzzleFromController()
	{
		if ( _weaponController is null || !_weaponController.GameObject.IsValid )
			return null;
		var muzzle = _weaponController.MuzzlePoint;
		return muzzle is { IsValid: true } ? muzzle : null;
	}

	protected override void OnStart()
	{
		// This check also runs again at the start of every OnUpdate.
		if ( IsForeignPlayerPawn() )
			TearDownAndDestroyComponent();
	}

	protected override void OnDestroy()
	{
		if ( _lineL is { IsValid: true } )
			_lineL.Destroy();
		if ( _lineR is { IsValid: true } )
			_lineR.Destroy();
		_lineL = _lineR = null;
		_rodsMuzzle = null;
	}

	private void EnsureRodsUnderMuzzle( GameObject muzzle )
	{
		if ( muzzle is null || !muzzle.IsValid )
			return;

		// Rods parented to an old muzzle are destroyed, and clearing the cache makes geometry be
		// applied to the new rods.
		if ( _rodsMuzzle != muzzle )
		{
			if ( _lineL is { IsValid: true } )
				_lineL.Destroy();
			if ( _lineR is { IsValid: true } )
				_lineR.Destroy();
			_lineL = _lineR = null;
			_rendererL = _rendererR = null;
			_rodsMuzzle = muzzle;
			_cachedSpreadDeg = float.NaN;
		}

		// Also rebuilds when either rod is no longer valid, even if the muzzle is the same.
		if ( _lineL is { IsValid: true } && _lineR is { IsValid: true } )
			return;
		_lineL = CreateRod( "SpreadGuide_L", muzzle, out _rendererL );
		_lineR = CreateRod( "SpreadGuide_R", muzzle, out _rendererR );
	}

	private GameObject CreateRod( string name, GameObject muzzle, out ModelRenderer renderer )
	{
		// New rods are local-only and start disabled; OnUpdate enables them only once the show
		// checks pass.
		var rod = new GameObject( true, name );
		rod.NetworkMode = LocalVisualNetworkMode;
		rod.Parent = muzzle;
		rod.Enabled = false;
		renderer = rod.Components.Create<ModelRenderer>();
		renderer.Model = Model.Load( DevBoxModel );
		renderer.Tint = LineColor;
		return rod;
	}

	protected override void OnUpdate()
	{
		if ( IsForeignPlayerPawn() )
		{
			TearDownAndDestroyComponent();
			return;
		}

		if ( _weaponController is null || !_weaponController.GameObject.IsValid )
			return;

		var muzzle = GetMuzzleFromController();
		// Without a muzzle the rods hide and the cache resets, so geometry is reapplied when a
		// muzzle returns.
		if ( muzzle is null || !muzzle.IsValid )
		{
		if ( _lineL is { IsValid: true } )
			_lineL.Enabled = false;
		if ( _lineR is { IsValid: true } )
			_lineR.Enabled = false;
			_cachedSpreadDeg = float.NaN;
			return;
		}

		EnsureRodsUnderMuzzle( muzzle );
		if ( _lineL is not { IsValid: true } || _lineR is not { IsValid: true } )
			return;

		// The rods show only when the inventory is closed, a pawn exists, it isn't seated or dead,
		// and the current weapon is hitscan.
		var show = !HUDHelper.IsInventoryVisible;

		var pawn = _weaponController.Components.Get<PlayerController>( FindMode.InSelf | FindMode.InParent );
		if ( pawn is null || !pawn.IsValid )
			show = false;
		else if ( pawn.CurrentSeat != null )
			show = false;
		else
		{
			var health = _weaponController.Components.Get<HealthComponent>( FindMode.InSelf | FindMode.InParent );
			if ( health is not null && health.IsDead )
				show = false;
			else if ( _weaponController.CurrentWeapon == null ||
				_weaponController.CurrentWeapon.FireType != WeaponFireType.Hitscan )
				show = false;
		}

		if ( !show )
		{
			_lineL.Enabled = false;
			_lineR.Enabled = false;
			_cachedSpreadDeg = float.NaN;
			return;
		}

		// Both queries must succeed: spreadDeg drives the change check, and wDirL and wDirR give
		// the rod directions.
		if ( !_weaponController.TryGetHitscanSpreadDisplayDegrees( out var spreadDeg ) )
		{
			_lineL.Enabled = false;
			_lineR.Enabled = false;
			_cachedSpreadDeg = float.NaN;
			return;
		}

		if ( !_weaponController.TryGetHitscanSpreadHudFlatCone( out _, out _, out var wDirL, out var wDirR ) )
		{
			_lineL.Enabled = false;
			_lineR.Enabled = false;
			_cachedSpreadDeg = float.NaN;
			return;
		}

		// Tint is reapplied every frame, so LineColor edits show up at once.
		if ( _rendererL is not null )
			_rendererL.Tint = LineColor;
		if ( _rendererR is not null )
			_rendererR.Tint = LineColor;

		// For example, with 2.00° cached, 2.03° keeps the old geometry, while 2.06° reaches the
		// 0.05 threshold and reapplies both rods.
		if ( float.IsNaN( _cachedSpreadDeg ) || MathF.Abs( spreadDeg - _cachedSpreadDeg ) >= SpreadChangeThresholdDegrees )
		{
			_cachedSpreadDeg = spreadDeg;
			ApplyRodInMuzzleSpace( muzzle, _lineL, wDirL, LineLength, LineThickness, DevBoxExtent );
			ApplyRodInMuzzleSpace( muzzle, _lineR, wDirR, LineLength, LineThickness, DevBoxExtent );
		}

		_lineL.Enabled = true;
		_lineR.Enabled = true;
	}
}

/*
 * Hides descendant renderers, and optionally colliders, when the local viewer is far from this
 * object, rechecking only on a throttled interval. Components are gathered once at start, and the
 * viewer is the main camera or the local player. Two thresholds with a gap between them decide
 * when the state flips.
 */
using Sandbox;

/// <summary>
/// Masque les <see cref="ModelRenderer"/> (et optionnellement les <see cref="Collider"/>) quand le joueur
/// (ou la caméra principale) est au-delà d’une distance — utile pour forêts / clutter.
/// Chaque machine applique son propre culling selon le joueur local.
/// </summary>
[Description( "Masque les <span style=\"color: #4EC9B0;\">ModelRenderer</span> (et optionnellement les <span style=\"color: #4EC9B0;\">Collider</span>) " +
	"quand le joueur (ou la caméra principale) est au-delà d’une distance — utile pour forêts / clutter. " +
	"Chaque machine applique son propre culling selon le joueur local." )]
public sealed class PlayerProximityRenderCull : Component
{
	[Property, DefaultValue( 3400f )]
	public float HideBeyondDistance { get; set; } = 3400f;

	[Property, DefaultValue( 3000f ), Description( "Doit être &lt; <see cref=\"HideBeyondDistance\"/> : réaffiche un peu plus tôt pour éviter le clignotement à la limite." )]
	public float ShowWithinDistance { get; set; } = 3000f;

	[Property, DefaultValue( 0.35f )]
	public float CheckIntervalSeconds { get; set; } = 0.35f;

	[Property, DefaultValue( true )]
	public bool UseMainCameraPosition { get; set; } = true;

	[Property]
	public bool DisableCollidersWhenHidden { get; set; }

	[Property]
	public bool HorizontalDistanceOnly { get; set; }

	ModelRenderer[] _renderers;
	Collider[] _colliders;
	bool _hidden;
	TimeSince _sinceCheck;

	protected override void OnStart()
	{
		_renderers = Components.GetAll<ModelRenderer>( FindMode.InDescendants ).ToArray();
		_colliders = Components.GetAll<Collider>( FindMode.InDescendants ).ToArray();
		// A random starting elapsed time spreads the checks of many instances across different
		// frames. Math.Max keeps the random range above zero even when the interval is 0.
		_sinceCheck = (float)(System.Random.Shared.NextDouble() * Math.Max( 0.02, CheckIntervalSeconds ));
	}

	protected override void OnUpdate()
	{
		// If no viewer is found, the timer is not reset, so the check is retried on the next
		// frame.
		if ( _sinceCheck < CheckIntervalSeconds || GetViewerWorldPosition() is not Vector3 viewer )
			return;

		_sinceCheck = 0f;
		var distance = MeasureDistance( viewer );
		// Distances between the two thresholds leave the state unchanged; with the defaults, 3200
		// keeps the object hidden or shown as it already is.
		if ( distance > HideBeyondDistance )
			SetHidden( true );
		else if ( distance < ShowWithinDistance )
			SetHidden( false );
	}

	Vector3? GetViewerWorldPosition()
	{
		// The main camera is used first when enabled. Without it, the local player's position is
		// used, and null skips this check.
		if ( UseMainCameraPosition && Scene is not null )
		{
			var cam = Scene.GetAllComponents<CameraComponent>()?.FirstOrDefault( c => c is not null && c.IsMainCamera );
			if ( cam is not null && cam.IsValid )
				return cam.WorldPosition;
		}

		var player = HUDHelper.GetLocalPlayer( Scene );
		if ( player is not null && player.IsValid )
			return player.WorldPosition;

		return null;
	}

	float MeasureDistance( Vector3 from )
	{
		var here = WorldPosition;
		if ( HorizontalDistanceOnly )
		{
			var a = from.WithZ( 0f );
			var b = here.WithZ( 0f );
			return (a - b).Length;
		}

		return (from - here).Length;
	}

	void SetHidden( bool hidden )
	{
		// Components are only written when the state actually changes. Because _hidden starts
		// false, the first call with false does nothing.
		if ( _hidden == hidden )
			return;

		_hidden = hidden;

		foreach ( var mr in _renderers )
		{
			if ( mr is null || !mr.IsValid )
				continue;
			mr.Enabled = !hidden;
		}

		if ( DisableCollidersWhenHidden )
		{
			foreach ( var col in _colliders )
			{
				if ( col is null || !col.IsValid )
					continue;
				col.Enabled = !hidden;
			}
		}
	}
}

using System;
using System.Collections.Generic;
using Sandbox;

/// <summary>
/// Bandes <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">models/dev/box.vmdl</code> le long du <span style="color: #4EC9B0;">TrainRailPath</span> pour voir la voie en jeu (gris par défaut).
/// </summary>
[Title( "Train Rail Track Visual" )]
public sealed class TrainRailTrackVisual : Component
{
	private const string DevBoxModel = "models/dev/box.vmdl";
	private const float DevBoxBase = 50f;

	private const NetworkMode LocalVisualNetworkMode = NetworkMode.Never;

	[Property]
	public TrainRailPath Path { get; set; }

	[Property]
	public float StepAlongRail { get; set; } = 72f;

	/// <summary>Demi-largeur d’un rail (axe latéral du modèle après <span style="color: #86C691;">Rotation</span>.<span style="color: #DCDCAA;">LookAt</span>(<span style="color: #86C691;">Vector3</span>,<span style="color: #86C691;">Vector3</span>)).</summary>
	[Property]
	public float RailHalfWidth { get; set; } = 9f;

	[Property]
	public float RailHeight { get; set; } = 7f;

	/// <summary>Écart entre les deux bandes si <span style="color: #4EC9B0;">TrainRailTrackVisual</span>.<span style="color: #DCDCDC;">TwoRails</span>.</summary>
	[Property]
	public float Gauge { get; set; } = 150f;

	[Property]
	public bool TwoRails { get; set; } = true;

	[Property]
	public Color Tint { get; set; } = new Color( 0.42f, 0.42f, 0.45f, 1f );

	private const float MinPathLengthForVisuals = 0.5f;
	private const int MaxDeferredRebuildFrames = 64;

	private readonly List<GameObject> _segments = new();

	private int _deferredRebuildFramesLeft;

	protected override void OnStart()
	{
		if ( !RebuildVisuals() )
			_deferredRebuildFramesLeft = MaxDeferredRebuildFrames;
	}

	protected override void OnEnabled()
	{
		if ( _segments.Count == 0 )
			_deferredRebuildFramesLeft = Math.Max( _deferredRebuildFramesLeft, MaxDeferredRebuildFrames );
	}

	protected override void OnUpdate()
	{
		if ( _deferredRebuildFramesLeft <= 0 || _segments.Count > 0 )
			return;
		_deferredRebuildFramesLeft--;
		if ( RebuildVisuals() )
			_deferredRebuildFramesLeft = 0;
	}

	protected override void OnDestroy()
	{
		ClearSegments();
	}

	private void ClearSegments()
	{
		foreach ( var go in _segments )
		{
			if ( go != null && go.IsValid )
				go.Destroy();
		}

		_segments.Clear();
	}

	/// <summary>Recrée les meshes (ex. après déplacement des waypoints en jeu). Retourne faux si la voie n’est pas encore prête.</summary>
	public bool RebuildVisuals()
	{
		ClearSegments();
		var path = Path ?? Components.Get<TrainRailPath>();
		if ( path == null )
			return false;
		path.Rebuild();
		var L = path.TotalLength;
		if ( L < MinPathLengthForVisuals )
			return false;
		var step = Math.Max( 16f, StepAlongRail );

		var idx = 0;
		for ( var d = 0f; d < L; d += step )
		{
			var p = Math.Min( d + step * 0.5f, L - 0.01f );
			var center = path.Evaluate( p );
			var tang = path.GetTangent( p ).WithZ( 0f ); // horizon pour le rail et le placement
			if ( tang.LengthSquared < 1e-8f )
				continue;
			tang = tang.Normal;
			var lateral = Vector3.Cross( Vector3.Up, tang ).Normal;
			if ( TwoRails )
			{
				var half = Gauge * 0.5f;
				AddSegment( ref idx, center - lateral * half, tang, step );
				AddSegment( ref idx, center + lateral * half, tang, step );
			}
			else
			{
				AddSegment( ref idx, center, tang, step );
			}
		}

		return true;
	}

	private void AddSegment( ref int idx, Vector3 worldPos, Vector3 tangentHoriz, float segLen )
	{
		var go = new GameObject( true, $"RailViz_{idx++}" );
		go.NetworkMode = LocalVisualNetworkMode;
		go.Parent = GameObject;
		go.WorldPosition = worldPos;
		go.WorldRotation = Rotation.LookAt( tangentHoriz, Vector3.Up );

		var mr = go.Components.Create<ModelRenderer>();
		mr.Model = Model.Load( DevBoxModel );
		mr.Tint = Tint;

		var w = Math.Max( 2f, RailHalfWidth ) * 2f;
		var h = Math.Max( 2f, RailHeight );
		var long_ = Math.Max( 8f, segLen * 1.08f );
		go.LocalScale = new Vector3( long_ / DevBoxBase, w / DevBoxBase, h / DevBoxBase );

		_segments.Add( go );
	}
}

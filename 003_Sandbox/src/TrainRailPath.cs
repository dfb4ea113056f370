using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox;

/// <summary>
/// Voie de train : polyligne passant par les waypoints enfants, paramétrée par la longueur d’arc (0 … <see cref="TotalLength"/>).
/// Avec <see cref="ClosedLoop"/>, le dernier point rejoint le premier et les distances bouclent.
/// </summary>
[Title( "Train Rail Path" )]
public sealed class TrainRailPath : Component
{
	/// <summary>Points = enfants portant <see cref="TrainRailWaypoint"/>, triés par <see cref="TrainRailWaypoint.Order"/> ; sinon les enfants directs dans l’ordre de la hiérarchie.</summary>
	[Property] public bool AutoCollectChildWaypoints { get; set; } = true;

	/// <summary>Le dernier waypoint rejoint le premier (boucle).</summary>
	[Property] public bool ClosedLoop { get; set; }

	private readonly List<Vector3> _points = new();

	/// <summary>Longueur d’arc au début de chaque point (même taille que <see cref="_points"/>, + 1 si boucle).</summary>
	private readonly List<float> _arcAt = new();

	private bool _built;
	private float _totalLength;

	public float TotalLength
	{
		get
		{
			EnsureBuilt();
			return _totalLength;
		}
	}

	/// <summary>Relit les positions monde des waypoints et recalcule les longueurs d’arc.</summary>
	public void Rebuild()
	{
		_built = true;
		_points.Clear();
		_arcAt.Clear();

		var waypoints = AutoCollectChildWaypoints
			? GameObject.Components.GetAll<TrainRailWaypoint>( FindMode.Enabled | FindMode.InDescendants )
				.OrderBy( w => w.Order )
				.Select( w => w.GameObject )
			: GameObject.Children.Where( c => c.IsValid && c.Enabled );
		_points.AddRange( waypoints.Select( go => go.WorldPosition ) );
		if ( ClosedLoop && _points.Count > 2 )
			_points.Add( _points[0] );

		var arc = 0f;
		for ( var i = 0; i < _points.Count; i++ )
		{
			if ( i > 0 )
				arc += (_points[i] - _points[i - 1]).Length;
			_arcAt.Add( arc );
		}
		_totalLength = arc;
	}

	private void EnsureBuilt()
	{
		if ( !_built )
			Rebuild();
	}

	/// <summary>Boucle : ramène dans [0, TotalLength[ ; sinon borne à [0, TotalLength].</summary>
	public float NormalizeDistance( float s )
	{
		var len = TotalLength;
		if ( len <= 0f )
			return 0f;
		if ( ClosedLoop )
			return ((s % len) + len) % len;
		return Math.Clamp( s, 0f, len );
	}

	/// <summary>Point monde à la distance d’arc <paramref name="s"/>.</summary>
	public Vector3 Evaluate( float s )
	{
		EnsureBuilt();
		if ( _points.Count == 0 )
			return WorldPosition;
		if ( _points.Count == 1 )
			return _points[0];

		var i = SegmentAt( NormalizeDistance( s ), out var t );
		return _points[i] + (_points[i + 1] - _points[i]) * t;
	}

	/// <summary>Direction (normalisée) du segment qui contient <paramref name="s"/>.</summary>
	public Vector3 GetTangent( float s )
	{
		EnsureBuilt();
		if ( _points.Count < 2 )
			return WorldRotation.Forward;

		var i = SegmentAt( NormalizeDistance( s ), out _ );
		return (_points[i + 1] - _points[i]).Normal;
	}

	/// <summary>Tangente horizontale moyenne sur l’arc [s − halfWidth, s + halfWidth] (corde), normalisée.</summary>
	public Vector3 GetSmoothedPlanarTangent( float s, float halfWidth )
	{
		var chord = (Evaluate( ClosedLoop ? s + halfWidth : NormalizeDistance( s + halfWidth ) )
			- Evaluate( ClosedLoop ? s - halfWidth : NormalizeDistance( s - halfWidth ) )).WithZ( 0f );
		if ( chord.LengthSquared < 1e-6f )
			return GetTangent( s ).WithZ( 0f ).Normal;
		return chord.Normal;
	}

	/// <summary>Distance d’arc du point de la voie le plus proche de <paramref name="world"/>.</summary>
	public float ProjectClosestDistance( Vector3 world )
	{
		EnsureBuilt();
		var best = 0f;
		var bestDistSq = float.MaxValue;
		for ( var i = 0; i + 1 < _points.Count; i++ )
		{
			var a = _points[i];
			var ab = _points[i + 1] - a;
			var lenSq = ab.LengthSquared;
			var t = lenSq < 1e-6f ? 0f : Math.Clamp( Vector3.Dot( world - a, ab ) / lenSq, 0f, 1f );
			var distSq = (a + ab * t - world).LengthSquared;
			if ( distSq >= bestDistSq )
				continue;
			bestDistSq = distSq;
			best = _arcAt[i] + (_arcAt[i + 1] - _arcAt[i]) * t;
		}
		return NormalizeDistance( best );
	}

	/// <summary>Index du segment [i, i+1] contenant la distance (déjà normalisée) et la fraction dans ce segment.</summary>
	private int SegmentAt( float s, out float t )
	{
		var i = _arcAt.BinarySearch( s );
		if ( i < 0 )
			i = ~i - 1;
		i = Math.Clamp( i, 0, _points.Count - 2 );
		var segLen = _arcAt[i + 1] - _arcAt[i];
		t = segLen < 1e-6f ? 0f : Math.Clamp( (s - _arcAt[i]) / segLen, 0f, 1f );
		return i;
	}
}

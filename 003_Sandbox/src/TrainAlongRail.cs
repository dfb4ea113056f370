using Sandbox;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Pilote le convoi le long d’un <see cref="TrainRailPath"/>. Le host avance <see cref="DistanceAlong"/> (sync).
/// Mode simple : seul le GO du composant bouge. Mode convoi : liste de caisses + décalage d’arc, racine alignée sur la tête.
/// </summary>
[Title( "Train Along Rail" )]
public sealed class TrainAlongRail : Component, IScenePhysicsEvents
{
	private float _distanceAlong;

	[Property] public TrainRailPath Path { get; set; }

	[Property] public float Speed { get; set; } = 180f;
	[Property] public TrainRailEndBehavior EndBehavior { get; set; } = TrainRailEndBehavior.Loop;

	/// <summary>
	/// Après cet arc (bout de rail courant dans <see cref="Path"/>), le convoi passe sur la branche choisie de la jonction.
	/// Ignoré si la voie est en boucle ou si <see cref="EndBehavior"/> est <see cref="TrainRailEndBehavior.Loop"/>.
	/// </summary>
	[Property] public TrainRailJunction EndJunction { get; set; }

	[Property] public bool Reverse { get; set; }

	/// <summary>
	/// Multiplie <see cref="Rotation.LookAt(Vector3,Vector3)"/> (tangente, Up) pour aligner l’axe avant du prefab sur la voie.
	/// </summary>
	[Property] public Rotation RailForwardToTrainRotation { get; set; } = Rotation.Identity;

	/// <summary>
	/// 0 = pas de limite (LookAt instantané sur le plan horizontal).
	/// </summary>
	[Property, Range( 0f, 720f ), DefaultValue( 72f )]
	public float MaxYawRateDegreesPerSecond { get; set; } = 72f;

	/// <summary>
	/// Demi-largeur (unités d’arc) pour la tangente lissée ; 0 = tangente brute par segment (plus saccadé en courbe).
	/// </summary>
	[Property, Range( 0f, 200f ), DefaultValue( 40f )]
	public float TangentSmoothArcHalfWidth { get; set; } = 40f;

	/// <summary>
	/// Ordre de marche : [0] = tête sur la voie. Si vide, seul <see cref="GameObject"/> (racine) est déplacé.
	/// </summary>
	[Property] public List<GameObject> CarsInOrder { get; set; } = new();

	/// <summary>
	/// Distance d’arc le long de la voie entre le pivot de tête et chaque caisse (même taille que <see cref="CarsInOrder"/>, sinon valeurs par défaut).
	/// </summary>
	[Property] public List<float> ArcOffsetFromLead { get; set; } = new();

	/// <summary>
	/// Si un offset manque en fin de liste : espacement supposé entre caisses suivantes (unités d’arc).
	/// </summary>
	[Property, DefaultValue( 220f )]
	public float DefaultArcSpacingPerCar { get; set; } = 220f;

	[Sync( SyncFlags.Interpolate )]
	public float DistanceAlong
	{
		set => _distanceAlong = value;
		get => _distanceAlong;
	}

	private TrainRailPath _resolvedPath;

	private Rotation _smoothedRootRotation;

	/// <summary>
	/// Orientation lissée par caisse (alignée sur <see cref="CarsInOrder"/>).
	/// </summary>
	private Rotation[] _smoothedCarRotations = System.Array.Empty<Rotation>();

	/// <summary>
	/// Host : vérité = sync. Client : rattrape la sync à vitesse bornée.
	/// </summary>
	private float _visualDistanceAlong;

	protected override void OnStart()
	{
		_smoothedRootRotation = GameObject.WorldRotation;
		InitCarRotationSmoothing();
		ResolvePath();
		if ( _resolvedPath != null && _resolvedPath.IsValid )
			_resolvedPath.Rebuild();
		_visualDistanceAlong = DistanceAlong;
		ApplyPoseFromDistance();
	}

	private void InitCarRotationSmoothing()
	{
		if ( CarsInOrder == null || CarsInOrder.Count == 0 )
			_smoothedCarRotations = System.Array.Empty<Rotation>();
		else
		{
			_smoothedCarRotations = new Rotation[CarsInOrder.Count];
			for ( var i = 0; i < CarsInOrder.Count; i++ )
			{
				var go = CarsInOrder[i];
				_smoothedCarRotations[i] = go != null && go.IsValid ? go.WorldRotation : GameObject.WorldRotation;
			}
		}
	}

	private void ResolvePath()
	{
		_resolvedPath = Path;
		if ( _resolvedPath == null || !_resolvedPath.IsValid )
		{
			var gm = GameManager.FindInScene( Scene );
			_resolvedPath = gm?.PrimaryTrainRail;
		}

		if ( _resolvedPath == null || !_resolvedPath.IsValid )
			_resolvedPath = Scene.GetAllComponents<TrainRailPath>().FirstOrDefault();
	}

	/// <summary>
	/// Avant la simulation physique / CC : pose du convoi à jour pour éviter jitter quand le joueur est enfant du train.
	/// </summary>
	public void PrePhysicsStep()
	{
		if ( _resolvedPath == null || !_resolvedPath.IsValid )
			ResolvePath();
		if ( _resolvedPath == null || !_resolvedPath.IsValid || _resolvedPath.TotalLength < 0.01f )
			return;

		CaptureTrainPlatformsPrevBeforeMove();

		if ( GameNetworkAuthority.IsOfflineOrHost )
		{
			AdvanceDistanceHost();
			_visualDistanceAlong = DistanceAlong;
		}
		else
		{
			UpdateVisualDistanceForClient();
		}

		ApplyPoseFromDistance();
	}

	public void PostPhysicsStep()
	{
		ScenePlayerRegistry.ForEachInScene( Scene, pc => pc.ApplyTrainPlatformMotionIfOnConvoy( this ) );
	}

	private void CaptureTrainPlatformsPrevBeforeMove()
	{
		if ( CarsInOrder != null && CarsInOrder.Count > 0 )
		{
			foreach ( var go in CarsInOrder )
			{
				if ( go == null || !go.IsValid )
					continue;
				var tp = go.Components.Get<TrainPlatform>();
				tp?.CapturePrevBeforeMove();
			}
		}
		else
		{
			var tp = GameObject.Components.Get<TrainPlatform>();
			tp?.CapturePrevBeforeMove();
		}
	}

	private bool PathTreatsAsLoopForInterpolation()
	{
		if ( _resolvedPath == null || !_resolvedPath.IsValid )
			return false;
		if ( _resolvedPath.ClosedLoop )
			return true;
		return EndBehavior == TrainRailEndBehavior.Loop;
	}

	/// <summary>
	/// Écart signé le plus court sur une boucle d’arc de longueur <paramref name="len"/>.
	/// </summary>
	private static float ShortestArcDelta( float from, float to, float len )
	{
		if ( len < 0.00001f )
			return 0f;
		var d = to - from;
		var half = len * 0.5f;
		while ( d > half ) d -= len;
		while ( d < -half ) d += len;
		return d;
	}

	private void UpdateVisualDistanceForClient()
	{
		var len = _resolvedPath.TotalLength;
		var target = DistanceAlong;
		var dt = Time.Delta;

		if ( len < 0.01f )
		{
			_visualDistanceAlong = target;
			return;
		}

		if ( PathTreatsAsLoopForInterpolation() )
		{
			var d = ShortestArcDelta( _visualDistanceAlong, target, len );
			if ( MathF.Abs( d ) > len * 0.48f )
			{
				_visualDistanceAlong = target;
				_visualDistanceAlong = (_visualDistanceAlong % len + len) % len;
				return;
			}

			var maxM = MathF.Max( Speed * 4f, 360f );
			var sgn = MathF.Sign( d );
			var mag = MathF.Min( MathF.Abs( d ), maxM * dt );
			_visualDistanceAlong += sgn * mag;
			_visualDistanceAlong = (_visualDistanceAlong % len + len) % len;
			return;
		}

		var delta = target - _visualDistanceAlong;
		if ( MathF.Abs( delta ) > len * 0.5f )
		{
			_visualDistanceAlong = Math.Clamp( target, 0f, len );
			return;
		}

		var maxMove = MathF.Max( Speed * 4f, 360f );
		var s = MathF.Sign( delta );
		var m = MathF.Min( MathF.Abs( delta ), maxMove * dt );
		_visualDistanceAlong = Math.Clamp( _visualDistanceAlong + s * m, 0f, len );
	}

	private float DistanceAlongForPose()
	{
		if ( GameNetworkAuthority.IsOfflineOrHost )
			return DistanceAlong;
		return _visualDistanceAlong;
	}

	private void AdvanceDistanceHost()
	{
		var len = _resolvedPath.TotalLength;
		var dt = Time.Delta;
		var moveAmount = Speed * dt * (Reverse ? -1f : 1f);
		var next = DistanceAlong + moveAmount;

		if ( _resolvedPath.ClosedLoop )
		{
			DistanceAlong = ((next % len) + len) % len;
			return;
		}

		if ( !_resolvedPath.ClosedLoop && EndBehavior != TrainRailEndBehavior.Loop && moveAmount > 0f
		     && TrySwitchToActiveJunctionBranch( next, len ) )
			return;

		if ( EndBehavior == TrainRailEndBehavior.Loop )
		{
			while ( next > len )
				next -= len;
			while ( next < 0f )
				next += len;
			DistanceAlong = next;
			return;
		}

		DistanceAlong = Math.Clamp( next, 0f, len );
	}

	/// <summary>
	/// Quand <paramref name="nextAlong"/> dépasse la fin du segment avant clamp : bascule sur <see cref="EndJunction"/>.ActiveBranch si possible.
	/// </summary>
	private bool TrySwitchToActiveJunctionBranch( float nextAlong, float len )
	{
		if ( EndJunction == null || !EndJunction.IsValid || len < 0.001f )
			return false;
		if ( nextAlong < len )
			return false;

		var newPath = EndJunction.GetActivePath();
		if ( newPath == null || !newPath.IsValid )
			return false;

		Path = newPath;
		_resolvedPath = newPath;
		newPath.Rebuild();
		var newLen = Math.Max( 0f, newPath.TotalLength );
		var delta = Math.Max( 0f, nextAlong - len );
		DistanceAlong = newLen < 0.0001f ? 0f : Math.Min( delta, newLen );

		Log.Info( $"[TrainAlongRail] Jonction « {EndJunction.GameObject.Name} » → {newPath.GameObject.Name} (s={DistanceAlong:f1}/{newLen:f1})" );
		return true;
	}

	private float ArcOffsetForCarIndex( int index )
	{
		if ( ArcOffsetFromLead == null || ArcOffsetFromLead.Count == 0 )
			return index * DefaultArcSpacingPerCar;
		if ( index < ArcOffsetFromLead.Count )
			return ArcOffsetFromLead[index];
		var last = ArcOffsetFromLead[^1];
		var afterLen = ArcOffsetFromLead.Count - 1;
		return last + (index - afterLen) * DefaultArcSpacingPerCar;
	}

	private void ApplyPoseFromDistance()
	{
		if ( _resolvedPath == null || !_resolvedPath.IsValid || _resolvedPath.TotalLength < 0.01f )
			return;

		var dt = Time.Delta;
		var sHead = DistanceAlongForPose();

		if ( CarsInOrder == null || CarsInOrder.Count == 0 )
		{
			ApplySingleBodyPose( sHead, dt );
			return;
		}

		if ( _smoothedCarRotations.Length != CarsInOrder.Count )
			InitCarRotationSmoothing();

		var positions = new Vector3[CarsInOrder.Count];
		for ( var i = 0; i < CarsInOrder.Count; i++ )
		{
			var go = CarsInOrder[i];
			if ( go == null || !go.IsValid )
				continue;

			var arc = ArcOffsetForCarIndex( i );
			var sAlong = _resolvedPath.NormalizeDistance( sHead - arc );
			positions[i] = _resolvedPath.Evaluate( sAlong );
			var carTan = PlanarTangentAt( sAlong );
			if ( carTan.LengthSquared < 1e-10f )
				continue;
			carTan = carTan.Normal;
			var rawCarRot = Rotation.LookAt( carTan, Vector3.Up ) * RailForwardToTrainRotation;
			_smoothedCarRotations[i] = YawLimitLerp( _smoothedCarRotations[i], rawCarRot, MaxYawRateDegreesPerSecond, dt );
		}

		GameObject.WorldPosition = positions[0];
		GameObject.WorldRotation = _smoothedCarRotations[0];

		for ( var i = 0; i < CarsInOrder.Count; i++ )
		{
			var go = CarsInOrder[i];
			if ( go == null || !go.IsValid )
				continue;
			go.WorldPosition = positions[i];
			go.WorldRotation = _smoothedCarRotations[i];
		}
	}

	private Vector3 PlanarTangentAt( float sAlongPath )
	{
		if ( TangentSmoothArcHalfWidth > 0.5f )
			return _resolvedPath.GetSmoothedPlanarTangent( sAlongPath, TangentSmoothArcHalfWidth );
		var raw = _resolvedPath.GetTangent( sAlongPath );
		return raw.WithZ( 0f );
	}

	private void ApplySingleBodyPose( float distanceAlong, float dt )
	{
		var pos = _resolvedPath.Evaluate( distanceAlong );
		var tangent = PlanarTangentAt( distanceAlong );
		if ( tangent.LengthSquared < 1e-10f )
			return;
		tangent = tangent.Normal;
		var rawRot = Rotation.LookAt( tangent, Vector3.Up ) * RailForwardToTrainRotation;
		_smoothedRootRotation = YawLimitLerp( _smoothedRootRotation, rawRot, MaxYawRateDegreesPerSecond, dt );
		GameObject.WorldPosition = pos;
		GameObject.WorldRotation = _smoothedRootRotation;
	}

	/// <summary>
	/// Lerp d’orientation avec vitesse angulaire max sur le plan horizontal (Forward projeté).
	/// </summary>
	private static Rotation YawLimitLerp( Rotation from, Rotation to, float maxDegPerSec, float dt )
	{
		if ( maxDegPerSec <= 0f )
			return to;

		var fa = from.Forward.WithZ( 0f );
		var fb = to.Forward.WithZ( 0f );
		if ( fa.LengthSquared < 1e-10f || fb.LengthSquared < 1e-10f )
			return to;

		fa = fa.Normal;
		fb = fb.Normal;
		var dot = Vector3.Dot( fa, fb );
		var angleDeg = MathF.Acos( System.Math.Clamp( dot, -1f, 1f ) ) * (180f / MathF.PI);
		if ( float.IsNaN( angleDeg ) )
			return to;

		if ( angleDeg < 0.001f )
			return Rotation.Lerp( from, to, 1f );

		var maxStep = maxDegPerSec * dt;
		var t = System.Math.Min( 1f, maxStep / angleDeg );
		return Rotation.Lerp( from, to, t );
	}

	/// <summary>
	/// Host : aligne <see cref="DistanceAlong"/> sur le point de la voie le plus proche de <paramref name="worldPosition"/>.
	/// </summary>
	public void HostSnapDistanceToNearestRailPoint( Vector3 worldPosition )
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;

		ResolvePath();
		if ( _resolvedPath == null || !_resolvedPath.IsValid )
			return;

		_resolvedPath.Rebuild();
		if ( _resolvedPath.TotalLength < 0.01f )
			return;

		DistanceAlong = _resolvedPath.ProjectClosestDistance( worldPosition );
		_visualDistanceAlong = DistanceAlong;
		ApplyPoseFromDistance();
	}
}

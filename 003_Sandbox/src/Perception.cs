using System;
using Sandbox;

/// <summary>
/// Utilitaires de perception : distance, cône de vision et ligne de vue.
/// Tous les calculs sont horizontaux pour éviter les faux-positifs verticaux.
/// </summary>
public static class Perception
{
	/// <summary>Vrai si <paramref name="toTarget"/> est dans le cône horizontal devant <paramref name="forward"/>.</summary>
	public static bool IsInHorizontalCone( Vector3 forward, Vector3 toTarget, float halfAngleDegrees )
	{
		var fwd = forward.WithZ( 0f );
		var to = toTarget.WithZ( 0f );
		if ( fwd.LengthSquared < 0.0001f || to.LengthSquared < 0.0001f )
			return true;

		var minCos = MathF.Cos( halfAngleDegrees * (MathF.PI / 180f) );
		return Vector3.Dot( fwd.Normal, to.Normal ) >= minCos;
	}
	/// <summary>
	/// Raycast monde : vrai si rien ne bloque le chemin vers <paramref name="to"/>,
	/// ou si le premier obstacle est à moins de <paramref name="endRadius"/> de la cible.
	/// </summary>
	public static bool HasLineOfSight( Scene scene, Vector3 from, Vector3 to, GameObject ignoreViewerRoot, float endRadius = 24f )
	{
		return HasLineOfSight( scene, from, to, ignoreViewerRoot, null, endRadius );
	}

	/// <summary>Même chose en ignorant aussi la hiérarchie de la cible (évite que le rayon s'arrête sur sa propre capsule).</summary>
	public static bool HasLineOfSight( Scene scene, Vector3 from, Vector3 to, GameObject ignoreViewerRoot, GameObject ignoreTargetRoot, float endRadius )
	{
		if ( scene == null )
			return false;

		var delta = to - from;
		var dist = delta.Length;
		if ( dist < 0.01f )
			return true;

		var trace = scene.Trace.Ray( new Ray( from, delta / dist ), dist );

		if ( ignoreViewerRoot != null && ignoreViewerRoot.IsValid )
			trace = trace.IgnoreGameObjectHierarchy( ignoreViewerRoot );

		if ( ignoreTargetRoot != null && ignoreTargetRoot.IsValid )
			trace = trace.IgnoreGameObjectHierarchy( ignoreTargetRoot );

		var tr = trace.Run();
		if ( !tr.Hit )
			return true;

		// Hit very close to target — treat as visible.
		if ( endRadius <= 0f )
			return (tr.EndPosition - to).Length < 8f;

		return (tr.EndPosition - to).Length <= endRadius;
	}

	/// <summary>Distance + cône + LOS. Lève les points d'œil de <paramref name="eyeHeight"/> unités en Z.</summary>
	public static bool CanSee( Scene scene, Vector3 viewerPos, Vector3 viewerForward, GameObject viewerRoot,
		Vector3 targetPos, float maxRange, float halfAngleDegrees, float losEndRadius = 24f, GameObject targetRoot = null )
	{
		var delta = targetPos - viewerPos;
		var dist = delta.Length;
		if ( dist > maxRange || dist < 0.01f )
			return false;

		if ( !IsInHorizontalCone( viewerForward, delta, halfAngleDegrees ) )
			return false;

		return HasLineOfSight(
			scene,
			viewerPos + Vector3.Up * 16f,
			targetPos + Vector3.Up * 16f,
			viewerRoot,
			targetRoot,
			losEndRadius );
	}

	/// <summary>Distance + LOS uniquement, sans vérification du cône (détection périphérique ou dos).</summary>
	public static bool CanSeeIgnoringFacing( Scene scene, Vector3 viewerPos, GameObject viewerRoot,
		Vector3 targetPos, float maxRange, float eyeHeight = 16f, float losEndRadius = 0f, GameObject targetRoot = null )
	{
		var dist = (targetPos - viewerPos).Length;
		if ( dist > maxRange || dist < 0.01f )
			return false;

		return HasLineOfSight(
			scene,
			viewerPos + Vector3.Up * eyeHeight,
			targetPos + Vector3.Up * eyeHeight,
			viewerRoot,
			targetRoot,
			losEndRadius );
	}
}

using Sandbox;

/// <summary>
/// Pilotage d'un <see cref="NavMeshAgent"/> à partir d'un vecteur d'intention (wish).
/// Traduit la direction souhaitée en appels <see cref="NavMeshAgent.MoveTo"/>(<see cref="Vector3"/>).
/// </summary>
public static class NpcNavMeshMovement
{
	private const float ReissueMinDistance = 48f;

	/// <summary>Vrai si le NavMesh peut être utilisé dans cette scène.</summary>
	public static bool IsUsable( Scene scene, NavMeshAgent agent )
	{
		return scene is not null && agent is not null && agent.Enabled && scene.NavMesh is not null;
	}

	/// <summary>
	/// Projette un point loin dans la direction du wish sur le NavMesh et appelle MoveTo.
	/// Ne réémet l'ordre que si la destination a assez changé. Retourne false si l'agent
	/// n'a pas pu être piloté (fallback CC).
	/// </summary>
	public static bool TryDrive( NavMeshAgent agent, Scene scene, Vector3 position, Vector3 wish, ref Vector3 lastGoal, ref bool hadGoal )
	{
		if ( !IsUsable( scene, agent ) )
			return false;

		Vector3 flatWish = wish.WithZ( 0f );
		if ( flatWish.LengthSquared < 4f )
		{
			agent.Stop();
			hadGoal = false;
			return false;
		}

		float wishLen = flatWish.Length;
		Vector3 dir = (flatWish / wishLen).Normal;
		if ( dir.LengthSquared < 0.01f )
			return true;

		float lookAhead = Math.Min( 950f, Math.Max( 180f, wishLen * 5.5f ) );
		Vector3 sampleFar = position + dir * lookAhead;
		Vector3? navAtRange = scene.NavMesh.GetClosestPoint( sampleFar, 1024f );
		if ( !navAtRange.HasValue )
			return false;

		Vector3 goal = navAtRange.Value;
		Vector3 toGoal = (goal - position).WithZ( 0f );
		if ( toGoal.LengthSquared < 8f )
		{
			Vector3? navShorter = scene.NavMesh.GetClosestPoint( position + dir * 420f, 1024f );
			if ( navShorter.HasValue )
				goal = navShorter.Value;
		}

		bool issue = true;
		if ( hadGoal )
		{
			Vector3 delta = goal - lastGoal;
			if ( delta.LengthSquared <= (ReissueMinDistance * ReissueMinDistance) )
				issue = false;
		}

		if ( issue )
		{
			agent.MoveTo( goal );
			lastGoal = goal;
			hadGoal = true;
		}

		if ( wishLen >= 1f )
			agent.MaxSpeed = wishLen;

		return true;
	}
}

// Stand-in for the game engine: navigation without a baked mesh. Every point is on the mesh and an agent walks
// in a straight line to its target (each fixed step, Scene.StepPhysics).
namespace Sandbox.Navigation
{
	public sealed class NavMesh
	{
		/// <summary>The point itself: the whole world is walkable.</summary>
		public Vector3? GetClosestPoint( Vector3 position, float radius ) => position;
	}
}

namespace Sandbox
{
	public class NavMeshAgent : Component
	{
		private Vector3 agentPosition;
		private Vector3? target;

		/// <summary>Units per second along the line to the target.</summary>
		[Property] public float MaxSpeed { get; set; } = 120f;

		/// <summary>When on, the agent moves its GameObject; when off it only keeps its own position.</summary>
		[Property] public bool UpdatePosition { get; set; } = true;

		[Property] public bool UpdateRotation { get; set; } = true;

		public void MoveTo( Vector3 position ) => target = position;

		public void Stop() => target = null;

		public void SetAgentPosition( Vector3 position ) => agentPosition = position;

		protected internal override void OnEnabled() => agentPosition = WorldPosition;

		/// <summary>One fixed step toward the target; the target is dropped once reached.</summary>
		internal void Step( float delta )
		{
			if ( target is not Vector3 goal )
				return;
			var toGoal = goal - agentPosition;
			var step = MaxSpeed * delta;
			if ( toGoal.Length <= step )
			{
				agentPosition = goal;
				target = null;
			}
			else
			{
				agentPosition += toGoal.Normal * step;
			}
			if ( UpdatePosition )
				WorldPosition = agentPosition;
		}
	}
}

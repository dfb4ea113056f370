// Stand-in for the game engine: the callbacks that colliders give to the components of their GameObject.
namespace Sandbox.Internal
{
	public partial interface ITriggerListener
	{
		/// <summary>Another collider began to overlap a trigger collider of this GameObject.</summary>
		void OnTriggerEnter( Collider other ) { }

		/// <summary>That collider no longer overlaps it (moved away, disabled or destroyed).</summary>
		void OnTriggerExit( Collider other ) { }
	}
}

namespace Sandbox
{
	public abstract partial class Component
	{
		public partial interface ICollisionListener
		{
			/// <summary>Another solid collider began to touch a solid collider of this GameObject.</summary>
			void OnCollisionStart( Collision collision ) { }

			/// <summary>Each fixed step the touch lasts, when this GameObject's Rigidbody has CollisionUpdateEventsEnabled.</summary>
			void OnCollisionUpdate( Collision collision ) { }
		}
	}

	/// <summary>A touch between two solid colliders, seen from one of them.</summary>
	public struct Collision
	{
		public CollisionSource Other;
	}

	/// <summary>The other side of a collision.</summary>
	public struct CollisionSource
	{
		public GameObject GameObject;
	}
}

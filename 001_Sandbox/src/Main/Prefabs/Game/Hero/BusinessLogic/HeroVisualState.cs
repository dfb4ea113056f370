/*
 * Tracks the hero's animation-facing state for readers of IHeroVisualStateReader. Each fixed
 * update flattens the rigidbody velocity to the horizontal plane and compares its length with a
 * threshold. Attacks and dashes increment counters, so a reader spots a new event by a changed
 * count. Death latches permanently: movement stops updating and registrations are ignored. Static
 * helpers find the component from any object in the hero's hierarchy.
 */
namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic;

using Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.InterfacesData;
using Main.Prefabs.Game.Shared.BusinessLogic;

public sealed class HeroVisualState : Component, IHeroVisualStateReader
{
	/// <summary>
	///     Начиная с этой планарной скорости герой считается в движении.
	/// </summary>
	[Property]
	[DefaultValue( 5f )]
	public float MoveSpeedThreshold { get; set; } = 5f;

	/// <summary>
	/// References are resolved once from the root's whole hierarchy. Any that is missing stays
	/// null, and the code falls back to zero velocity, not moving, and false for dashing and walk
	/// pause.
	/// </summary>
	protected override void OnStart()
	{
		GameObject root = GameObject.Root;
		if ( root != null && root.IsValid() )
		{
			rigidbody = root.Components.Get<Rigidbody>( FindMode.EverythingInSelfAndDescendants );
			health = root.Components.Get<Health>( FindMode.EverythingInSelfAndDescendants );
			heroMovement = root.Components.Get<HeroMovement>( FindMode.EverythingInSelfAndDescendants );
		}

		if ( health != null )
		{
			// Paired with the unsubscribe in OnDestroy.
			health.onDied += onHealthDied;
		}
	}

	protected override void OnDestroy()
	{
		if ( health != null )
		{
			health.onDied -= onHealthDied;
		}
	}

	protected override void OnFixedUpdate()
	{
		// Death is set either by polling here or by onDied, and nothing clears it. After death,
		// planarVelocity and isMoving keep their last values.
		if ( health != null && health.IsDead )
		{
			isDead = true;
		}

		if ( isDead )
		{
			return;
		}

		updateMovementState();
	}

	public void registerAttack( Vector3 direction )
	{
		if ( isDead )
		{
			return;
		}

		// The counter grows on every call, even with the same direction, so repeated identical
		// attacks stay distinguishable.
		attackSequence++;
		lastAttackDirection = direction;
	}

	public void registerDash()
	{
		if ( isDead )
		{
			return;
		}

		dashSequence++;
	}

	public static void tryRegisterAttack( GameObject from, Vector3 direction )
	{
		if ( from == null || !from.IsValid() )
		{
			return;
		}

		HeroVisualState? state = findHeroVisualState( from );
		state?.registerAttack( direction );
	}

	public static void tryRegisterDash( GameObject from )
	{
		if ( from == null || !from.IsValid() )
		{
			return;
		}

		HeroVisualState? state = findHeroVisualState( from );
		state?.registerDash();
	}

	/// <summary>
	///     Ищет компонент сначала на самом объекте и выше по иерархии, затем — от корня вниз,
	///     так что поиск работает независимо от того, где именно лежит способность.
	/// </summary>
	private static HeroVisualState? findHeroVisualState( GameObject from )
	{
		// Ancestors come first, then a search down from the root, which covers objects in sibling
		// branches.
		HeroVisualState? onAncestor = from.Components.Get<HeroVisualState>( FindMode.EverythingInSelfAndAncestors );

		if ( onAncestor != null )
		{
			return onAncestor;
		}

		return from.Root.Components.Get<HeroVisualState>( FindMode.EverythingInSelfAndDescendants );
	}

	private void onHealthDied()
	{
		isDead = true;
	}

	private void updateMovementState()
	{
		if ( rigidbody == null )
		{
			planarVelocity = Vector3.Zero;
			isMoving = false;
			return;
		}

		Vector3 velocity = rigidbody.Velocity;
		// Vertical speed is ignored. Velocity (3, 4, 50) has planar length 5, which meets the
		// default threshold of 5, so the hero counts as moving.
		velocity.z = 0f;
		planarVelocity = velocity;
		isMoving = velocity.Length >= MoveSpeedThreshold;
	}

	private Rigidbody rigidbody;
	private Health health;
	private HeroMovement heroMovement;
	private bool isDead;
	private bool isMoving;
	private Vector3 planarVelocity;
	private int attackSequence;
	private int dashSequence;
	private Vector3 lastAttackDirection;

	#region Interface members

	public bool IsDead => isDead;
	public bool IsMoving => isMoving;
	/// <summary>
	/// Read live from HeroMovement rather than cached, so it works even after death.
	/// </summary>
	public bool IsDashing => heroMovement != null && heroMovement.IsDashing;
	public bool IsWalkPaused => heroMovement != null && heroMovement.IsWalkPaused;
	public Vector3 PlanarVelocity => planarVelocity;
	public int AttackSequence => attackSequence;
	public int DashSequence => dashSequence;
	public Vector3 LastAttackDirection => lastAttackDirection;

	#endregion
}

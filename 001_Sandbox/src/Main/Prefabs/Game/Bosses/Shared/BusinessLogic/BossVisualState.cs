using Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;


namespace Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic;

/// <summary>компонент, реализующий <see cref="IBossVisualStateReader"/>: в OnFixedUpdate обновляет planarVelocity и isMoving по скорости CharacterController/Rigidbody, isDead берет из Health.onDied и Health.IsDead; registerAttack увеличивает attackSequence и сохраняет последнее направление атаки, registerDash увеличивает dashSequence, tryRegisterAttack/tryRegisterDash находят компонент через findBossVisualState: сначала на самом объекте и его предках, затем в корне и его потомках.</summary>
public sealed class BossVisualState : Component, IBossVisualStateReader
{
	/// <summary>публичный порог скорости типа <see cref="float"/>, начиная с которого босс считается движущимся, auto-property с дефолтным значением через атрибут <see cref="DefaultValueAttribute"/></summary>
	[Property]
	[DefaultValueAttribute(5f)]
	public float MoveSpeedThreshold { get; set; } = 5f;

	//приватные поля
	/// <summary>приватный <see cref="CharacterController"/> = null для его хранения и обращения</summary>
	private CharacterController characterController;
	/// <summary>приватный <see cref="Rigidbody"/> = null для его хранения и обращения</summary>
	private Rigidbody rigidbody;
	/// <summary>приватный <see cref="Health"/> = null для его хранения и обращения</summary>
	private Health health;
	/// <summary>приватный <see cref="IBossDashData"/> = null для его хранения и обращения</summary>
	private IBossDashData dashData;
	/// <summary>приватный <see cref="bool"/> = false для его хранения и обращения</summary>
	private bool isDead;
	/// <summary>приватный <see cref="bool"/> = false для его хранения и обращения</summary>
	private bool isMoving;
	/// <summary>приватный <see cref="Vector3"/> = Vector3.Zero для его хранения и обращения</summary>
	private Vector3 planarVelocity;
	/// <summary>приватный <see cref="int"/> = 0 для его хранения и обращения</summary>
	private int attackSequence;
	/// <summary>приватный <see cref="int"/> = 0 для его хранения и обращения</summary>
	private int dashSequence;
	/// <summary>приватный <see cref="Vector3"/> = Vector3.Zero для его хранения и обращения</summary>
	private Vector3 lastAttackDirection;

	/// <summary>событие OnStart: берет корень GameObject.Root и, если он валиден, получает из него и его потомков (включая выключенные) <see cref="CharacterController"/>, <see cref="Rigidbody"/>, <see cref="Health"/>, <see cref="IBossDashData"/>; если <see cref="Health"/> найден, подписывает <see cref="onHealthDied"/> на Health.onDied.</summary>
	protected override void OnStart()
	{
		// The lookups start at the root, so this component can sit on any child of the boss and
		// still find the controller, rigidbody, health and dash data elsewhere in the hierarchy.
		// Disabled components are found too.
		var healthObject = GameObject.Root;
		if ( healthObject?.IsValid() == true )
		{
			characterController = healthObject.Components.Get<CharacterController>( FindMode.EverythingInSelfAndDescendants );

			rigidbody = healthObject.Components.Get<Rigidbody>( FindMode.EverythingInSelfAndDescendants );

			health = healthObject.Components.Get<Health>( FindMode.EverythingInSelfAndDescendants );

			dashData = healthObject.Components.Get<IBossDashData>( FindMode.EverythingInSelfAndDescendants );
		}

		// Without a Health, isDead can never become true, so the boss always reads as alive.
		if ( health is not null )
		{
			health.onDied += onHealthDied;
		}
	}
	/// <summary>событие OnDestroy: если <see cref="Health"/> не null, отписывает <see cref="onHealthDied"/> от Health.onDied.</summary>
	protected override void OnDestroy()
	{
		// This mirrors the subscription in OnStart, so the Health event no longer calls into a
		// destroyed component.
		if ( health is not null )
		{
			health.onDied -= onHealthDied;
		}
	}
	/// <summary>событие OnFixedUpdate: если <see cref="Health"/> есть и мертв, ставит isDead; пока босс жив, вызывает <see cref="updateMovementState"/>.</summary>
	protected override void OnFixedUpdate()
	{
		// Polling IsDead as well as listening to onDied also catches a death the event did not
		// report, such as one before the subscription in OnStart.
		if ( health is not null && health.IsDead )
		{
			isDead = true;
		}

		// Nothing resets isDead, so after death planarVelocity and isMoving stay frozen at their
		// last values.
		if ( isDead )
		{
			return;
		}

		updateMovementState();
	}
	/// <summary>публичный метод: если босс не мертв, увеличивает attackSequence и сохраняет direction в lastAttackDirection.</summary>
	public void registerAttack( Vector3 direction )
	{
		if ( isDead )
		{
			return;
		}

		// This is a counter rather than a flag. Every call changes the value, so a reader that
		// keeps the last seen value can notice each new attack, even two in one frame.
		attackSequence++;
		lastAttackDirection = direction;
	}
	/// <summary>публичный метод: если босс не мертв, увеличивает dashSequence.</summary>
	public void registerDash()
	{
		if ( isDead )
		{
			return;
		}

		dashSequence++;
	}
	/// <summary>публичный статический метод: если from не null и валиден, находит <see cref="BossVisualState"/> через <see cref="findBossVisualState(GameObject)"/> и вызывает у него <see cref="registerAttack(Vector3)"/>.</summary>
	public static void tryRegisterAttack( GameObject from, Vector3 direction )
	{
		if ( from is null || !from.IsValid() )
		{
			return;
		}

		// With no BossVisualState anywhere on the boss, the attack just goes unrecorded.
		findBossVisualState( from )?.registerAttack( direction );
	}
	/// <summary>публичный статический метод: если from не null и валиден, находит <see cref="BossVisualState"/> через <see cref="findBossVisualState(GameObject)"/> и вызывает у него <see cref="registerDash"/>.</summary>
	public static void tryRegisterDash( GameObject from )
	{
		if ( from is null || !from.IsValid() )
		{
			return;
		}

		findBossVisualState( from )?.registerDash();
	}
	/// <summary>приватный статический метод, который ищет <see cref="BossVisualState"/> на объекте и его предках, а если не нашел — в корневом объекте и его потомках.</summary>
	private static BossVisualState findBossVisualState( GameObject from )
	{
		// Self and ancestors are searched first, so the nearest state wins when a child object
		// calls this. The search down from the root covers a state on a sibling branch.
		var state = from.Components.Get<BossVisualState>( FindMode.EverythingInSelfAndAncestors );
		if ( state is not null )
		{
			return state;
		}

		return from.Root.Components.Get<BossVisualState>( FindMode.EverythingInSelfAndDescendants );
	}
	/// <summary>приватный обработчик Health.onDied, устанавливает isDead в true.</summary>
	private void onHealthDied()
	{
		isDead = true;
	}
	/// <summary>приватный метод, который сохраняет скорость из <see cref="readPlanarVelocity"/> в planarVelocity и ставит isMoving, если ее длина не меньше MoveSpeedThreshold.</summary>
	private void updateMovementState()
	{
		var velocity = readPlanarVelocity();
		planarVelocity = velocity;
		// The comparison is inclusive. For example, threshold 5 and velocity (3, 4, 100) give
		// planar (3, 4, 0) with length 5, so isMoving is true.
		isMoving = velocity.Length >= MoveSpeedThreshold;
	}
	/// <summary>приватный метод, который берет скорость characterController, иначе rigidbody, иначе <see cref="Vector3.Zero"/>, и обнуляет у нее z.</summary>
	private Vector3 readPlanarVelocity()
	{
		var velocity = Vector3.Zero;

		// The CharacterController takes priority. The rigidbody is read only when no controller
		// was found, and with neither the boss reads as standing still.
		if ( characterController is not null )
		{
			velocity = characterController.Velocity;
		}
		else if ( rigidbody is not null )
		{
			velocity = rigidbody.Velocity;
		}

		// Dropping z means falling never counts as moving.
		velocity.z = 0f;
		return velocity;
	}
	/// <summary>приватный метод: если dashData еще не найден и корень валиден, перебирает компоненты корня и его потомков и берет первый, реализующий <see cref="IBossDashData"/>.</summary>
	private void ensureDashData()
	{
		// dashData can still be null after OnStart, so every IsDashing read retries the search
		// until a component is found. Once set, it is kept.
		if ( dashData is not null )
		{
			return;
		}

		var gameObject = GameObject.Root;
		if ( gameObject is null || !gameObject.IsValid() )
		{
			return;
		}

		// The first match in the hierarchy wins, disabled components included.
		foreach ( var component in gameObject.Components.GetAll<Component>( FindMode.EverythingInSelfAndDescendants ) )
		{
			if ( component is IBossDashData data )
			{
				dashData = data;
				return;
			}
		}
	}

	/// <summary>публичный <see cref="IBossVisualStateReader.IsDead"/>, возвращает isDead.</summary>
	public bool IsDead => isDead;
	/// <summary>публичный <see cref="IBossVisualStateReader.IsMoving"/>, возвращает isMoving.</summary>
	public bool IsMoving => isMoving;
	/// <summary>публичный <see cref="IBossVisualStateReader.IsDashing"/>, вызывает ensureDashData и возвращает IsDashing из dashData, либо false.</summary>
	public bool IsDashing
	{
		get
		{
			ensureDashData();
			return dashData is not null && dashData.IsDashing;
		}
	}
	/// <summary>публичный <see cref="IBossVisualStateReader.PlanarVelocity"/>, возвращает planarVelocity.</summary>
	public Vector3 PlanarVelocity => planarVelocity;
	/// <summary>публичный <see cref="IBossVisualStateReader.AttackSequence"/>, возвращает количество зарегистрированных атак.</summary>
	public int AttackSequence => attackSequence;
	/// <summary>публичный <see cref="IBossVisualStateReader.DashSequence"/>, возвращает количество зарегистрированных дэшей.</summary>
	public int DashSequence => dashSequence;
	/// <summary>публичный <see cref="IBossVisualStateReader.LastAttackDirection"/>, возвращает lastAttackDirection.</summary>
	public Vector3 LastAttackDirection => lastAttackDirection;
}

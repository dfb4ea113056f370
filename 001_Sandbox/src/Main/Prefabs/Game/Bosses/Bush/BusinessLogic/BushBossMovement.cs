using Sandbox.Main.Prefabs.Game.Bosses.Bush.BusinessLogic.Interfaces;
using Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;


namespace Sandbox.Main.Prefabs.Game.Bosses.Bush.BusinessLogic
{
	/// <summary>компонент движения босса-куста, реализует <see cref="IBushBossMovementInput"/> и <see cref="IBossDashData"/>: двигает <see cref="CharacterController"/> по вводу с трением и гравитацией, выполняет дэш в направлении взгляда на время <see cref="DashDuration"/> со скоростью <see cref="DashSpeed"/>, отслеживает перезарядку дэша; на паузе игры обнуляет скорость.</summary>
	public partial class BushBossMovement : Component, IBushBossMovementInput, IBossDashData
	{
		/// <summary>публичный <see cref="CharacterController"/> нет реализации метода с ним, есть auto-property типа <see cref="CharacterController"/> и атрибутом <see cref="RequireComponentAttribute"/> для его хранения и обращения</summary>
		[RequireComponent]
		public CharacterController CharacterController { get; set; }
		/// <summary>публичный <see cref="float"/> нет реализации метода с ним, есть auto-property типа <see cref="float"/> с дефолтным значением путем задания атрибута <see cref="DefaultValueAttribute"/></summary>
		[Property]
		[DefaultValueAttribute( 220f )]
		public float Speed { get; set; } = 220f;
		/// <summary>публичный <see cref="float"/> нет реализации метода с ним, есть auto-property типа <see cref="float"/> с дефолтным значением путем задания атрибута <see cref="DefaultValueAttribute"/></summary>
		[Property]
		[DefaultValueAttribute( 8f )]
		public float GroundFriction { get; set; } = 8f;
		/// <summary>публичный <see cref="float"/> нет реализации метода с ним, есть auto-property типа <see cref="float"/> с дефолтным значением путем задания атрибута <see cref="DefaultValueAttribute"/></summary>
		[Property]
		[DefaultValueAttribute( 900f )]
		public float Gravity { get; set; } = 900f;
		/// <summary>публичный <see cref="float"/> нет реализации метода с ним, есть auto-property типа <see cref="float"/> с дефолтным значением путем задания атрибута <see cref="DefaultValueAttribute"/></summary>
		[Property]
		[DefaultValueAttribute( 650f )]
		public float DashSpeed { get; set; } = 650f;
		/// <summary>публичный <see cref="float"/> нет реализации метода с ним, есть auto-property типа <see cref="float"/> с дефолтным значением путем задания атрибута <see cref="DefaultValueAttribute"/></summary>
		[Property]
		[DefaultValueAttribute( 0.25f )]
		public float DashDuration { get; set; } = 0.25f;
		/// <summary>публичный <see cref="float"/> нет реализации метода с ним, есть auto-property типа <see cref="float"/> с дефолтным значением путем задания атрибута <see cref="DefaultValueAttribute"/></summary>
		[Property]
		[DefaultValueAttribute( 0.8f )]
		public float DashCooldown { get; set; } = 0.8f;

		/// <summary>приватный <see cref="Vector2"/> = Vector2.Zero для его хранения и обращения</summary>
		private Vector2 moveInput;
		/// <summary>приватный <see cref="bool"/> = false для его хранения и обращения</summary>
		private bool isDashing;
		/// <summary>приватный <see cref="float"/> для его хранения и обращения</summary>
		private float dashTimer;
		/// <summary>приватный <see cref="TimeSince"/> = 0f для его хранения и обращения</summary>
		private TimeSince dashCooldownTimer;
		/// <summary>приватный <see cref="Vector3"/> = Vector3.Right для его хранения и обращения</summary>
		private Vector3 facingDirection = Vector3.Right;
		/// <summary>приватный <see cref="Vector3"/> = Vector3.Right для его хранения и обращения</summary>
		private Vector3 dashDirection = Vector3.Right;

		/// <summary>публичный метод <see cref="IBushBossMovementInput.setMoveInput(Vector2)"/>: сохраняет ввод, нормализует его, если длина больше 1, и обновляет направление взгляда через updateFacing.</summary>
		public void setMoveInput( Vector2 input )
		{
			moveInput = input;
			// Only inputs longer than 1 are shrunk. (1, 1) becomes about (0.71, 0.71), while (0.5,
			// 0) keeps its length.
			if ( moveInput.Length > 1f )
			{
				moveInput = moveInput.Normal;
			}

			// Facing changes only on non-zero input, so a dash after the keys are released still
			// goes in the last direction.
			updateFacing();
		}
		/// <summary>публичный метод <see cref="IBushBossMovementInput.requestDash"/>: начинает дэш, если дэш не идет и полностью заряжен.</summary>
		public void requestDash()
		{
			if ( !isDashing && DashChargeFraction >= 1f )
			{
				startDash();
			}
		}
		/// <summary>событие OnStart: выставляет таймер перезарядки дэша так, будто с последнего дэша уже прошло DashCooldown секунд.</summary>
		protected override void OnStart()
		{
			// A TimeSince set to DashCooldown reads as that many seconds already passed, so
			// DashChargeFraction is 1 right at start.
			dashCooldownTimer = DashCooldown;
		}
		/// <summary>событие OnFixedUpdate: на паузе игры (<see cref="GameplayPause.IsActive(Scene)"/>) обнуляет скорость <see cref="CharacterController"/>; иначе во время дэша вызывает updateDash(), а без дэша — move().</summary>
		protected override void OnFixedUpdate()
		{
			// A pause skips updateDash, so a running dash keeps its remaining time for after the
			// pause. The cooldown, being a TimeSince, keeps counting through the pause.
			if ( GameplayPause.IsActive( Scene ) )
			{
				CharacterController.Velocity = Vector3.Zero;
				return;
			}
			
			// During a dash, move input and friction are ignored.
			if ( isDashing )
			{
				updateDash();
				return;
			}

			move();
		}

		/// <summary>приватный метод обычного движения: применяет трение и гравитацию, ускоряет в направлении WishDirection со скоростью Speed и двигает <see cref="CharacterController"/>.</summary>
		private void move()
		{
			// Friction is applied before acceleration, so with no input the boss slows to a stop
			// instead of keeping its speed.
			CharacterController.ApplyFriction( GroundFriction );
			applyGravity();

			var wishDirection = WishDirection;

			if ( !wishDirection.IsNearlyZero() )
			{
				CharacterController.Accelerate( wishDirection * Speed );
			}

			// Move runs even without input, so gravity and leftover velocity still take effect.
			CharacterController.Move();
		}
		/// <summary>приватный метод начала дэша: ставит isDashing, сбрасывает dashTimer и таймер перезарядки, берет направление дэша из facingDirection и регистрирует дэш через <see cref="BossVisualState.tryRegisterDash"/>.</summary>
		private void startDash()
		{
			// The cooldown restarts when the dash begins, not when it ends. With the defaults the
			// next dash is charged 0.8 s after this one started, about 0.55 s after it finishes.
			isDashing = true;
			dashTimer = 0f;
			dashCooldownTimer = 0f;
			// The direction is fixed at start, so turning during the dash does not steer it.
			dashDirection = facingDirection;

			BossVisualState.tryRegisterDash( GameObject );
		}
		/// <summary>приватный метод дэша: применяет гравитацию, задает горизонтальную скорость dashDirection * DashSpeed с сохранением вертикальной, двигает <see cref="CharacterController"/> и завершает дэш, когда dashTimer достигнет DashDuration.</summary>
		private void updateDash()
		{
			// Gravity still applies mid-dash. Only the horizontal velocity is overwritten below.
			applyGravity();
			var verticalVelocity = CharacterController.Velocity.z;
			// For example, direction (1, 0, 0), DashSpeed 650 and vertical velocity -90 give (650,
			// 0, -90).
			CharacterController.Velocity = dashDirection * DashSpeed + Vector3.Up * verticalVelocity;
			CharacterController.Move();

			// The timer is checked after moving, so a dash can run up to one tick past
			// DashDuration.
			dashTimer += Time.Delta;
			if ( dashTimer >= DashDuration )
			{
				isDashing = false;
			}
		}
		/// <summary>приватный метод: если <see cref="CharacterController"/> не на земле, ускоряет его вниз на Gravity.</summary>
		private void applyGravity()
		{
			// No gravity is applied on the ground, so standing still builds up no downward speed.
			if ( CharacterController.IsOnGround )
			{
				return;
			}

			CharacterController.Accelerate( Vector3.Down * Gravity );
		}
		/// <summary>приватный метод: если WishDirection не нулевое, запоминает его в facingDirection.</summary>
		private void updateFacing()
		{
			var wishDirection = WishDirection;
			if ( wishDirection.IsNearlyZero() )
			{
				return;
			}

			facingDirection = wishDirection;
		}
		
		/// <summary>публичный <see cref="IBossDashData.DashChargeFraction"/>: если DashCooldown &lt;= 0f, возвращает 1f, иначе долю прошедшего с последнего дэша времени от DashCooldown, ограниченную диапазоном от 0 до 1.</summary>
		public float DashChargeFraction
		{
			get
			{
				// A zero or negative cooldown means the dash is always charged, which also avoids
				// dividing by zero.
				if ( DashCooldown <= 0f )
				{
					return 1f;
				}

				// For example, 0.4 s since the last dash with a cooldown of 0.8 gives 0.5.
				return Math.Clamp( (float)dashCooldownTimer / DashCooldown, 0f, 1f );
			}
		}
		/// <summary>публичный <see cref="IBossDashData.IsDashRecharging"/>: true, пока заряд дэша меньше 1.</summary>
		public bool IsDashRecharging => DashChargeFraction < 1f;
		/// <summary>публичный <see cref="IBossDashData.IsDashing"/>, возвращает isDashing.</summary>
		public bool IsDashing
		{
			get
			{
				return isDashing;
			}
		}
		/// <summary>приватное свойство: нормализованное горизонтальное направление из moveInput, либо ноль, если ввода нет.</summary>
		private Vector3 WishDirection
		{
			get
			{
				if ( moveInput.IsNearlyZero() )
				{
					return Vector3.Zero;
				}

				// This is normalized again, so even a short input like (0.5, 0) gives a direction
				// of length 1.
				return new Vector3( moveInput.x, moveInput.y, 0f ).Normal;
			}
		}
	}
}

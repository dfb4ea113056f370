using Sandbox.Main.Prefabs.Game.Bosses.Bush.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Bosses.Bush.BusinessLogic.Interfaces;


namespace Sandbox.Main.Prefabs.Game.Bosses.Bush.Controller.Input
{
	/// <summary>компонент, читающий ввод игрока и передающий его боссу: движение и дэш в <see cref="IBushBossMovementInput"/> (<see cref="BushBossMovement"/>), атаку в <see cref="IBushBossAttackInput"/> (<see cref="BushBossAttack"/>); названия действий ввода задаются свойствами <see cref="MoveUpAction"/>, <see cref="MoveDownAction"/>, <see cref="MoveLeftAction"/>, <see cref="MoveRightAction"/>, <see cref="DashAction"/>, <see cref="AttackAction"/>.</summary>
	public sealed class BushBossInputController : Component
	{
		/// <summary>публичный <see cref="BushBossMovement"/> нет реализации метода с ним, есть auto-property типа <see cref="BushBossMovement"/> и атрибутом <see cref="RequireComponentAttribute"/> для его хранения и обращения</summary>
		[RequireComponent]
		public BushBossMovement BushBossMovement { get; set; }
		/// <summary>публичный <see cref="BushBossAttack"/> нет реализации метода с ним, есть auto-property типа <see cref="BushBossAttack"/> и атрибутом <see cref="RequireComponentAttribute"/> для его хранения и обращения</summary>
		[RequireComponent]
		public BushBossAttack BushBossAttack { get; set; }
		/// <summary>публичный <see cref="string"/> нет реализации метода с ним, есть auto-property типа <see cref="string"/> с дефолтным значением путем задания атрибута <see cref="DefaultValueAttribute"/></summary>
		[Property]
		[DefaultValueAttribute( "Forward" )]
		public string MoveUpAction { get; set; } = "Forward";
		/// <summary>публичный <see cref="string"/> нет реализации метода с ним, есть auto-property типа <see cref="string"/> с дефолтным значением путем задания атрибута <see cref="DefaultValueAttribute"/></summary>
		[Property]
		[DefaultValueAttribute( "Backward" )]
		public string MoveDownAction { get; set; } = "Backward";
		/// <summary>публичный <see cref="string"/> нет реализации метода с ним, есть auto-property типа <see cref="string"/> с дефолтным значением путем задания атрибута <see cref="DefaultValueAttribute"/></summary>
		[Property]
		[DefaultValueAttribute( "Left" )]
		public string MoveLeftAction { get; set; } = "Left";
		/// <summary>публичный <see cref="string"/> нет реализации метода с ним, есть auto-property типа <see cref="string"/> с дефолтным значением путем задания атрибута <see cref="DefaultValueAttribute"/></summary>
		[Property]
		[DefaultValueAttribute( "Right" )]
		public string MoveRightAction { get; set; } = "Right";
		/// <summary>публичный <see cref="string"/> нет реализации метода с ним, есть auto-property типа <see cref="string"/> с дефолтным значением путем задания атрибута <see cref="DefaultValueAttribute"/></summary>
		[Property]
		[DefaultValueAttribute( "Jump" )]
		public string DashAction { get; set; } = "Jump";
		/// <summary>публичный <see cref="string"/> нет реализации метода с ним, есть auto-property типа <see cref="string"/> с дефолтным значением путем задания атрибута <see cref="DefaultValueAttribute"/></summary>
		[Property]
		[DefaultValueAttribute( "Attack1" )]
		public string AttackAction { get; set; } = "Attack1";

		/// <summary>приватный <see cref="IBushBossMovementInput"/> = null для его хранения и обращения</summary>
		private IBushBossMovementInput movementInput;
		/// <summary>приватный <see cref="IBushBossAttackInput"/> = null для его хранения и обращения</summary>
		private IBushBossAttackInput attackInput;

		/// <summary>событие <see cref="Component.OnStart"/> вместе с переопределением, по факту присваивает приватным объектам на поле компонентов <see cref="IBushBossMovementInput"/>, <see cref="IBushBossAttackInput"/> из своих полей компонентов <see cref="BushBossMovement"/>, <see cref="BushBossAttack"/>(публичные свойства компонентов назначенные на поля, именно перечисленных тут).</summary>
		protected override void OnStart()
		{
			// The required components are used through their interfaces. If either one is null,
			// OnUpdate does nothing.
			movementInput = BushBossMovement;
			attackInput = BushBossAttack;
		}
		/// <summary>событие OnUpdate: если movementInput или attackInput равен null, ничего не делает; иначе передает в movementInput ввод движения из readMoveInput(), при нажатии DashAction запрашивает дэш, при нажатии AttackAction запрашивает атаку.</summary>
		protected override void OnUpdate()
		{
			// Both must be present, so a missing attack component also blocks movement and dash
			// input.
			if ( movementInput is null || attackInput is null )
			{
				return;
			}

			// Input is sent every frame, even when it is zero, so releasing all keys clears the
			// stored input while the last facing stays.
			movementInput.setMoveInput( readMoveInput() );

			// Pressed fires once per press, unlike Down, so holding the key does not repeat the
			// dash or attack request.
			if ( Sandbox.Input.Pressed( DashAction ) )
			{
				movementInput.requestDash();
			}

			if ( Sandbox.Input.Pressed( AttackAction ) )
			{
				attackInput.requestAttack();
			}
		}
		/// <summary>приватный метод, который собирает <see cref="Vector2"/> из зажатых действий: MoveUpAction/MoveDownAction по x, MoveLeftAction/MoveRightAction по y.</summary>
		private Vector2 readMoveInput()
		{
			// Up adds +x and left adds +y. Opposite keys cancel: Forward and Backward together
			// give x = 0.
			var input = Vector2.Zero;

			if ( Sandbox.Input.Down( MoveUpAction ) )
			{
				input.x += 1f;
			}

			if ( Sandbox.Input.Down( MoveDownAction ) )
			{
				input.x -= 1f;
			}

			if ( Sandbox.Input.Down( MoveLeftAction ) )
			{
				input.y += 1f;
			}

			if ( Sandbox.Input.Down( MoveRightAction ) )
			{
				input.y -= 1f;
			}

			// Diagonals come out with length about 1.41, for example (1, 1).
			// BushBossMovement.setMoveInput shrinks them to length 1.
			return input;
		}
	}
}

using Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Bosses.Shared.Visual.Animation;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;


namespace Sandbox.Main.Prefabs.Game.Bosses.Bush.BusinessLogic
{
	/// <summary>компонент <see cref="Health"/> для босса, реализует интерфейс для данных <see cref="IBossHealthData"/> и убивает босса, если он упал ниже DeathHeight.</summary>
	public sealed class BushBossHealth : Health, IBossHealthData
	{
		/// <summary>публичный <see cref="float"/> нет реализации метода с ним, есть auto-property типа <see cref="float"/> с дефолтным значением путем задания атрибута <see cref="DefaultValueAttribute"/> для его хранения и обращения</summary>
		[Property]
		[DefaultValueAttribute( -500f )]
		public float DeathHeight { get; set; } = -500f;

		/// <summary>событие OnStart по факту вызывает базовый OnStart.</summary>
		protected override void OnStart()
		{
			base.OnStart();
		}
		/// <summary>событие OnFixedUpdate по факту вызывает приватный метод <see cref="killIfFallenTooLow"/>.</summary>
		protected override void OnFixedUpdate()
		{
			killIfFallenTooLow();
		}
		/// <summary>смерть босса: если он еще не мертв и объект валиден, ставит isDead, уведомляет через notifyDied и, если нет <see cref="BossDeathVisual"/>, уничтожает объект через destroyAfterDeath.</summary>
		[EventAttributes.Death]
		protected override void death()
		{
			EventSystem.onEventCall( new WrappedMethod
			{
				Object = this,
				Attributes = [new EventAttributes.DeathAttribute()],
				Resume = () =>
				{
					// This guard makes death run only once. Further damage, or a destroyed object, changes
					// nothing.
					if ( isDead || !GameObject.IsValid() )
					{
						return;
					}

					isDead = true;
					notifyDied();
					// The object is destroyed here only when no BossDeathVisual, disabled ones included,
					// exists in its hierarchy.
					if ( !hasBossDeathVisual() )
					{
						destroyAfterDeath();
					}
				}
			} );
		}
		
		/// <summary>приватный метод, который проверяет, есть ли <see cref="BossDeathVisual"/> на объекте или его потомках (включая выключенные).</summary>
		private bool hasBossDeathVisual()
		{
			return Components.Get<BossDeathVisual>( FindMode.EverythingInSelfAndDescendants ) is not null;
		}
		/// <summary>приватный метод: если игра не на паузе (GameplayPause.IsActive), босс жив и его высота WorldPosition.z не выше DeathHeight, наносит урон, равный MaxHealth.</summary>
		private void killIfFallenTooLow()
		{
			// While gameplay is paused, a fallen boss is not killed. The check resumes once the
			// pause ends.
			if ( GameplayPause.IsActive( Scene ) )
			{
				return;
			}

			if ( isDead )
			{
				return;
			}

			// The check is inclusive: at exactly DeathHeight (-500 by default) the boss dies.
			if ( WorldPosition.z > DeathHeight )
			{
				return;
			}

			// Killing goes through the normal damage path with the full MaxHealth, rather than
			// calling death directly.
			damage( MaxHealth );
		}
		
		/// <summary>публичный <see cref="IBossHealthData.HealthFraction"/>, геттер: если MaxHealth &lt;= 0f, возвращает 0f, иначе долю currentHealth от MaxHealth, ограниченную диапазоном от 0 до 1.</summary>
		public float HealthFraction
		{
			get
			{
				// This guards the division below, which would give NaN or infinity for a MaxHealth
				// of 0.
				if ( MaxHealth <= 0f )
				{
					return 0f;
				}

				// For example, 30 of 120 gives 0.25. Health above the maximum or below zero is
				// clamped into 0..1.
				return Math.Clamp( currentHealth / MaxHealth, 0f, 1f );
			}
		}
	}
}

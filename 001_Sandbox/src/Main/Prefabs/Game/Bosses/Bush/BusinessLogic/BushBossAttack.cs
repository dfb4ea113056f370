using Sandbox.Main.Prefabs.Game.Bosses.Bush.BusinessLogic.Interfaces;
using Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;


namespace Sandbox.Main.Prefabs.Game.Bosses.Bush.BusinessLogic
{
	/// <summary>компонент атаки босса-куста: наследуется от <see cref="MobWeaponAttack"/> и реализует <see cref="IBushBossAttackInput"/>; направление атаки берется из положения мыши на горизонтальной плоскости на высоте босса.</summary>
	public class BushBossAttack : MobWeaponAttack, IBushBossAttackInput
	{
		/// <summary>публичный метод: берет <see cref="MouseDirection"/>, и если оно не нулевое, выполняет атаку с замахом через performWeaponAttackWithWindup, по срабатыванию регистрируя атаку в <see cref="BossVisualState.tryRegisterAttack"/>.</summary>
		public void requestAttack()
		{
			var direction = MouseDirection;
			// A zero direction means the mouse gave no usable point, so neither the attack nor the
			// visual registration happens.
			if ( direction.IsNearlyZero() )
			{
				return;
			}

			// The local direction is captured by the callback, so the registered direction is the
			// one aimed at request time.
			performWeaponAttackWithWindup( direction, () => BossVisualState.tryRegisterAttack( GameObject, direction ) );
		}
		/// <summary>приватное свойство: переводит позицию мыши в луч камеры сцены, пересекает его с горизонтальной плоскостью на высоте босса и возвращает нормализованное горизонтальное направление от босса к точке пересечения, либо ноль.</summary>
		private Vector3 MouseDirection
		{
			get
			{
				var camera = Scene.Camera;
				if ( camera is null )
				{
					return Vector3.Zero;
				}

				var ray = camera.ScreenPixelToRay( Mouse.Position );
				var rayDirectionZ = ray.Forward.z;
				// A ray almost parallel to the ground never meets the boss's plane, and dividing
				// by a near-zero z would blow the distance up.
				if ( MathF.Abs( rayDirectionZ ) < 0.0001f )
				{
					return Vector3.Zero;
				}

				// This is the ray distance at which the ray reaches the boss height. Camera at z
				// 500, forward.z -0.5 and boss at z 100 give (100 - 500) / -0.5 = 800.
				var distanceToPlane = (WorldPosition.z - ray.Position.z) / rayDirectionZ;
				// A negative distance means the plane lies behind the camera.
				if ( distanceToPlane < 0f )
				{
					return Vector3.Zero;
				}

				var targetPoint = ray.Position + ray.Forward * distanceToPlane;
				var direction = targetPoint - WorldPosition;
				direction.z = 0f;

				// A mouse point straight above or below the boss gives no horizontal direction.
				if ( direction.IsNearlyZero() )
				{
					return Vector3.Zero;
				}

				return direction.Normal;
			}
		}
	}
}

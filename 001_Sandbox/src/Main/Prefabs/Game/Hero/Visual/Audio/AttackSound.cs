/*
 * Plays the hit sound at this object's position each time a WeaponHitAttribute event arrives for
 * this GameObject, scaled by the Sounds channel volume, and only while the component is enabled.
 */
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic.Events;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;

namespace Sandbox.Main.Prefabs.Game.Hero.Visual.Audio;

public sealed class AttackSound : Component
{
	[Property, Title( "Hit Sound" )]
	public SoundEvent HitSound { get; set; }

	protected override void OnEnabled()
	{
		EventSystem.subscribe<WeaponHitAttribute>( GameObject, onWeaponHitPerformed );
	}

	protected override void OnDisabled()
	{
		EventSystem.unsubscribe<WeaponHitAttribute>( GameObject, onWeaponHitPerformed );
	}

	private void onWeaponHitPerformed( object[] args )
	{
		// With no sound assigned the event is ignored; the event args are never read.
		if ( HitSound is null )
		{
			return;
		}

		var sound = Sound.Play( HitSound, WorldPosition );
		if ( sound is not null )
		{
			sound.Volume *= SoundSettings.getVolume( AudioChannel.Sounds );
		}
	}
}

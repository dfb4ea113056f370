/*
 * Plays the assigned sound at this object's position whenever a BossSummonAttribute event is
 * raised for this GameObject, with its volume scaled by the Sounds channel setting while the
 * component stays enabled.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events.EventAttributes;

namespace Sandbox.Main.Prefabs.Game.Hero.Visual.Audio;

public class BossSummonSound : Component
{
	[Property, Title( "Boss Summon Sound" )]
	public SoundEvent DamageSoundValue { get; set; }

	protected override void OnEnabled()
	{
		EventSystem.subscribe<BossSummonAttribute>( GameObject, playDamage );
	}

	protected override void OnDisabled()
	{
		EventSystem.unsubscribe<BossSummonAttribute>( GameObject, playDamage );
	}

	private void playDamage( object[] args )
	{
		if ( DamageSoundValue is null )
		{
			return;
		}

		var sound = Sound.Play( DamageSoundValue, WorldPosition );
		// Sound.Play can return null, so the volume is scaled only on a handle that exists.
		if ( sound is not null )
		{
			sound.Volume *= SoundSettings.getVolume( AudioChannel.Sounds );
		}
	}
}

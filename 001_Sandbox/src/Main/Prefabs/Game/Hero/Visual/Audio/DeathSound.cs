/*
 * Plays the assigned sound at this object's position when a DeathAttribute event is raised for
 * this GameObject, scaled by the Sounds channel volume, while the component is enabled.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events.EventAttributes;

namespace Sandbox.Main.Prefabs.Game.Hero.Visual.Audio;

public class DeathSound : Component
{
	[Property, Title( "Death Sound" )]
	public SoundEvent DamageSoundValue { get; set; }

	protected override void OnEnabled()
	{
		EventSystem.subscribe<DeathAttribute>( GameObject, playDamage );
	}

	protected override void OnDisabled()
	{
		EventSystem.unsubscribe<DeathAttribute>( GameObject, playDamage );
	}

	private void playDamage( object[] args )
	{
		// With no sound assigned the event is skipped; its args are never read.
		if ( DamageSoundValue is null )
		{
			return;
		}

		var sound = Sound.Play( DamageSoundValue, WorldPosition );
		if ( sound is not null )
		{
			sound.Volume *= SoundSettings.getVolume( AudioChannel.Sounds );
		}
	}
}

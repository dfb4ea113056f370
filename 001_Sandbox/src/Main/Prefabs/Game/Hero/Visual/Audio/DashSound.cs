/*
 * Plays the assigned sound at this object's position when a DashAttribute event is raised for this
 * GameObject, scaled by the Sounds channel volume; the handler is registered only while enabled.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events.EventAttributes;

namespace Sandbox.Main.Prefabs.Game.Hero.Visual.Audio;

public class DashSound : Component
{
	[Property, Title( "Dash Sound" )]
	public SoundEvent DamageSoundValue { get; set; }

	protected override void OnEnabled()
	{
		EventSystem.subscribe<DashAttribute>( GameObject, playDamage );
	}

	protected override void OnDisabled()
	{
		EventSystem.unsubscribe<DashAttribute>( GameObject, playDamage );
	}

	private void playDamage( object[] args )
	{
		if ( DamageSoundValue is null )
		{
			return;
		}

		var sound = Sound.Play( DamageSoundValue, WorldPosition );
		// Sound.Play can return null, so the volume is changed only on a returned handle.
		if ( sound is not null )
		{
			sound.Volume *= SoundSettings.getVolume( AudioChannel.Sounds );
		}
	}
}

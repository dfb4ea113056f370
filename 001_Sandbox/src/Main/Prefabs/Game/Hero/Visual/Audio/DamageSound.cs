/*
 * Plays the assigned sound at this object's position whenever a DamageAttribute event is raised
 * for this GameObject, with its volume multiplied by the Sounds channel setting; it listens only
 * while enabled.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events.EventAttributes;

namespace Sandbox.Main.Prefabs.Game.Hero.Visual.Audio;

public class DamageSound : Component
{
	[Property, Title( "Damage Sound" )]
	public SoundEvent DamageSoundValue { get; set; }

	protected override void OnEnabled()
	{
		EventSystem.subscribe<DamageAttribute>( GameObject, playDamage );
	}

	protected override void OnDisabled()
	{
		EventSystem.unsubscribe<DamageAttribute>( GameObject, playDamage );
	}

	private void playDamage( object[] args )
	{
		// Nothing plays while no sound is assigned; the event args are not used.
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

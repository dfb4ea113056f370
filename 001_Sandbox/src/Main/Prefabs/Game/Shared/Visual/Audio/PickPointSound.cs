using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic.Events;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;

namespace Sandbox.Main.Prefabs.Game.Shared.Visual.Audio;

public class PickPointSound : Component
{
	[Property, Title( "Pick Point Sound" )] public SoundEvent DamageSoundValue { get; set; }

	/// <summary> Registers the component with the event system. </summary>
	protected override void OnEnabled()
	{
		// Subscribed on this GameObject only, so only pick point events raised on it play the
		// sound.
		EventSystem.subscribe<PickPointAttribute>( GameObject, playDamage );
	}

	/// <summary> Unregisters the component from the event system. </summary>
	protected override void OnDisabled()
	{
		// The same handler is removed here so re-enabling never registers it twice.
		EventSystem.unsubscribe<PickPointAttribute>( GameObject, playDamage );
	}


	/// <summary> Handles the pick point event by playing the configured sound if available. </summary>
	private void playDamage( params object[] args )
	{
		if ( DamageSoundValue == null )
			return;

		var sound = Sound.Play( DamageSoundValue, WorldPosition );
		if ( sound != null )
			sound.Volume *= SoundSettings.getVolume( AudioChannel.Sounds );
	}
}

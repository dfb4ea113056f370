/*
 * Passes slider reads and changes for each audio channel straight to SoundSettings, and saves the
 * settings only when a drag ends rather than on every change.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

public sealed class MenuSpriteSliderController : Component
{
	public float getValue( AudioChannel channel )
	{
		return SoundSettings.getVolume( channel );
	}

	public void onValueChanged( AudioChannel channel, float value )
	{
		SoundSettings.setVolume( channel, value );
	}

	public void onDragEnded()
	{
		SoundSettings.save();
	}
}

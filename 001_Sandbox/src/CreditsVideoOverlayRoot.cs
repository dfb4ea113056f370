/*
 * Shows and hides a video panel on a screen panel host for the credits controller. show finds or
 * creates the panel component on the host, sets its path and mute flag, and enables both the panel
 * and the host. hide only disables the panel. The state properties read the panel and report false
 * or zero when no valid panel exists.
 */
using System.Linq;
using Sandbox.Main.Prefabs.UI.Menu.Visual;

public sealed class CreditsVideoOverlayRoot : Component
{
	[Property, Group( "COMPONENTS" ), Title( "Screen Panel Host" )]
	public ScreenPanel ScreenPanelHost { get; set; }

	private CreditsVideoOverlayPanel panel;

	public void show( string videoPath, bool muted )
	{
		GameObject host = resolveHost();
		if ( host == null )
		{
			Log.Warning( "CreditsVideoOverlayRoot: Screen Panel Host is not assigned." );
			return;
		}

		panel = host.Components.Get<CreditsVideoOverlayPanel>( FindMode.InSelf )
			?? host.Components.Create<CreditsVideoOverlayPanel>();

		panel.VideoPath = videoPath;
		panel.Muted = muted;
		panel.Enabled = true;

		if ( host != null && host.IsValid() && !host.Enabled )
			host.Enabled = true;
	}

	public void hide()
	{
		if ( panel == null || !panel.IsValid() )
			return;

		panel.Enabled = false;
	}

	private GameObject resolveHost()
	{
		if ( ScreenPanelHost != null && ScreenPanelHost.IsValid() )
			return ScreenPanelHost.GameObject;

		// Falls back to a ScreenPanel on this object, then to the first one in the scene, and
		// keeps the result in the property for later calls.
		ScreenPanelHost ??= Components.Get<ScreenPanel>();
		ScreenPanelHost ??= Scene.GetAllComponents<ScreenPanel>().FirstOrDefault();
		return ScreenPanelHost?.GameObject;
	}

	public bool IsVisible => panel != null && panel.IsValid() && panel.Enabled;

	/// <summary>
	/// Only true while the panel is enabled, so a hidden panel never reports that playback has
	/// finished.
	/// </summary>
	public bool HasPlaybackFinished => panel != null && panel.IsValid() && panel.Enabled && panel.HasPlaybackFinished;

	public float PlaybackDuration => panel == null || !panel.IsValid() ? 0f : panel.PlaybackDuration;
}

/*
 * A pause menu that the P key opens and closes, drawn as one panel with a main view (resume,
 * options, return to main menu) and a settings view split into four tabs. OnUpdate polls input
 * each frame. Button handlers change private state and call StateHasChanged, BuildRenderTree
 * redraws from that state, and BuildHash combines the same state. The Controls tab lists binds
 * read from Sandbox.Input. Clicking a row sets _rebindingAction, which switches OnUpdate from
 * toggling the menu to capturing a key, and ApplyBindChoice saves that key through IGameInstance.
 * HUDHelper.IsEscapeMenuOpen mirrors the open state for code elsewhere.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Sandbox.UI;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Sandbox.UI;

/// <summary>
/// Menu pause in-world — Reprendre, Options, Retour au menu.
/// Volumes musique & VoIP : Sandbox.Preferences (lecture seule).
/// </summary>
public class HUDEscapeMenu : Sandbox.PanelComponent
{
	/// <summary>
	/// True while the menu is shown. When false, the root element is still emitted but hidden with
	/// display none, and its inner content is skipped.
	/// </summary>
	private bool _open;
	/// <summary>
	/// OpenMenu and CloseMenu both reset this to Main, so the menu always reopens on the pause
	/// buttons.
	/// </summary>
	private EscapeView _view = EscapeView.Main;
	/// <summary>
	/// Selected settings tab. OpenSettings resets it to Audio each time the settings view is
	/// entered.
	/// </summary>
	private SettingsCategory _category = SettingsCategory.Audio;

	/// <summary>
	/// Cached copies of Preferences.MusicVolume and VoipVolume, shown through Pct. They hold 1f
	/// until OnStart first calls SyncAudioFromPreferences.
	/// </summary>
	private float _musicVol = 1f;
	private float _voipVol = 1f;
	/// <summary>
	/// Tab order of the category buttons in the settings header.
	/// </summary>
	private static readonly SettingsCategory[] _categories = new[]
	{
		SettingsCategory.Audio,
		SettingsCategory.Controls,
		SettingsCategory.Gameplay,
		SettingsCategory.Accessibility
	};

	/// <summary>
	/// Snapshot of the Controls list, one row per ControlActionOrder entry, rebuilt by
	/// RefreshBindRows. It is empty until OnStart.
	/// </summary>
	private BindRow[] _bindRows = Array.Empty<BindRow>();
	/// <summary>
	/// Fingerprint of the row contents. It feeds BuildHash so that a changed bind changes the hash.
	/// </summary>
	private int _bindRowsHash;
	/// <summary>
	/// Action currently waiting for a key. While it is non-empty and the Controls tab is visible,
	/// OnUpdate captures keys instead of toggling the menu. Null or empty means no capture.
	/// </summary>
	private string _rebindingAction;
	/// <summary>
	/// Result or error text from the last bind operation, shown above the Controls list when
	/// non-empty.
	/// </summary>
	private string _bindStatus;

	/// <summary>
	/// The only key names a rebind can capture. TryCaptureRebindKey scans them in this order, so
	/// earlier entries win when several are pressed together.
	/// </summary>
	private static readonly string[] KeyChoices = new[]
	{
		"A","B","C","D","E","F","G","H","I","J","K","L","M","N","O","P","Q","R","S","T","U","V","W","X","Y","Z",
		"1","2","3","4","5","6","7","8","9","0",
		"space","shift","ctrl","alt","tab","enter","backspace",
		"up","down","left","right",
		"f1","f2","f3","f4","f5","f6","f7","f8","f9","f10","f11","f12",
		"mouse1","mouse2","mouse3","mouse4","mouse5"
	};

	/// <summary>Ordre des touches configurables.</summary>
	private static readonly string[] ControlActionOrder = new[]
	{
		"Attack1",
		"Attack2",
		"Reload",
		"Use",
		"Inventory",
		"WagonBuild",
		"WagonDestroyMode",
		"Forward",
		"Backward",
		"Left",
		"Right",
		"Run",
		"Walk",
		"Duck",
		"Vault",
		"CameraRotateLeft",
		"CameraRotateRight",
		"Slot1",
		"Slot2",
		"SlotPrev",
		"SlotNext",
		"Drop",
		"Flashlight",
		"Encyclopedia"
	};

	/// <summary>
	/// Bind is the display text from Input.GetButtonOrigin, or "—" when none was found.
	/// </summary>
	private sealed record BindRow( string ActionName, string Label, string Bind );

	private enum EscapeView
	{
		Main,
		Settings
	}

	private enum SettingsCategory
	{
		Audio,
		Controls,
		Gameplay,
		Accessibility
	}

	/// <summary>Scène menu principal. Optionnel dans l'éditeur ; fallback scenes/mainmenu.scene.</summary>
	[Property]
	public SceneFile MainMenuScene { get; set; }

	/// <summary>
	/// Adds the high-contrast class from the shared client setting, so toggling it restyles the
	/// whole menu.
	/// </summary>
	private string RootClass =>
		"hud-escape-root" + (ClientLocalSettings.HighContrastUi ? " high-contrast" : "");

	/// <summary>
	/// The integer arguments are fixed render-tree sequence numbers. Every OpenElement is matched
	/// by a CloseElement in the same branch, so the nesting stays balanced whichever view and tab
	/// are drawn.
	/// </summary>
	protected override void BuildRenderTree( RenderTreeBuilder builder )
	{
		builder.OpenElement( 0, "root", null );
		RazorExtensions.AddAttribute( builder, 1, "class", RootClass );
		// pointer-events none keeps the hidden root from intercepting clicks meant for the rest of
		// the HUD.
		RazorExtensions.AddAttribute( builder, 2, "style", "display: " + (_open ? "flex" : "none") + "; pointer-events: " + (_open ? "all" : "none") );

		if ( _open )
		{
			builder.AddMarkupContent( 3, "<div class=\"hud-escape-dim\"></div>" );
			builder.OpenElement( 4, "div", null );
			RazorExtensions.AddAttribute( builder, 5, "class", "hud-escape-panel" );

			if ( _view == EscapeView.Main )
			{
				builder.AddMarkupContent( 6, "<div class=\"hud-escape-title\">Pause</div>" );
				builder.OpenElement( 7, "div", null );
				RazorExtensions.AddAttribute( builder, 8, "class", "hud-escape-buttons" );

				builder.OpenElement( 9, "button", null );
				RazorExtensions.AddAttribute( builder, 10, "class", "hud-escape-btn" );
				RazorExtensions.AddAttribute( builder, 11, "onclick", new Action( Resume ) );
				builder.AddContent( 12, "Reprendre" );
				builder.CloseElement();

				builder.OpenElement( 14, "button", null );
				RazorExtensions.AddAttribute( builder, 15, "class", "hud-escape-btn" );
				RazorExtensions.AddAttribute( builder, 16, "onclick", new Action( OpenSettings ) );
				builder.AddContent( 17, "Options" );
				builder.CloseElement();

				builder.OpenElement( 19, "button", null );
				RazorExtensions.AddAttribute( builder, 20, "class", "hud-escape-btn danger" );
				RazorExtensions.AddAttribute( builder, 21, "onclick", new Action( ReturnToMainMenu ) );
				builder.AddContent( 22, "Retour au menu" );
				builder.CloseElement();

				builder.CloseElement();
			}
			else
			{
				builder.OpenElement( 23, "div", null );
				RazorExtensions.AddAttribute( builder, 24, "class", "hud-escape-settings" );

				builder.OpenElement( 25, "div", null );
				RazorExtensions.AddAttribute( builder, 26, "class", "hud-escape-settings-header" );
				builder.OpenElement( 27, "button", null );
				RazorExtensions.AddAttribute( builder, 28, "class", "hud-escape-back" );
				RazorExtensions.AddAttribute( builder, 29, "onclick", new Action( BackToMain ) );
				builder.AddMarkupContent( 30, "‹ Retour" );
				builder.CloseElement();
				builder.AddMarkupContent( 32, "<div class=\"hud-escape-title small\">Options</div>" );
				builder.CloseElement();

				builder.OpenElement( 34, "div", null );
				RazorExtensions.AddAttribute( builder, 35, "class", "hud-escape-cat-row" );
				foreach ( var category in _categories )
				{
					// The lambda captures this per-iteration copy. Selecting a tab also refreshes
					// the bind rows, so the Controls tab shows current binds.
					var c = category;
					builder.OpenElement( 36, "button", null );
					RazorExtensions.AddAttribute( builder, 37, "class", "hud-escape-cat " + (_category == c ? "active" : "") );
					RazorExtensions.AddAttribute( builder, 38, "onclick", new Action( () =>
					{
						_category = c;
						RefreshBindRows();
					} ) );
					builder.AddContent( 39, GetCategoryLabel( c ) );
					builder.CloseElement();
				}
				builder.CloseElement();

				builder.OpenElement( 41, "div", null );
				RazorExtensions.AddAttribute( builder, 42, "class", "hud-escape-cat-body" );

				if ( _category == SettingsCategory.Audio )
				{
					builder.OpenElement( 43, "div", null );
					RazorExtensions.AddAttribute( builder, 44, "class", "hud-escape-row" );
					builder.AddMarkupContent( 45, "<label>Volume musique</label>" );
					builder.OpenElement( 46, "span", null );
					RazorExtensions.AddAttribute( builder, 47, "class", "hud-escape-val" );
					builder.AddContent( 48, Pct( _musicVol ) );
					builder.CloseElement();
					builder.CloseElement();

					builder.OpenElement( 50, "div", null );
					RazorExtensions.AddAttribute( builder, 51, "class", "hud-escape-row" );
					builder.AddMarkupContent( 52, "<label>Volume voix (VOIP)</label>" );
					builder.OpenElement( 53, "span", null );
					RazorExtensions.AddAttribute( builder, 54, "class", "hud-escape-val" );
					builder.AddContent( 55, Pct( _voipVol ) );
					builder.CloseElement();
					builder.CloseElement();

					builder.OpenElement( 57, "button", null );
					RazorExtensions.AddAttribute( builder, 58, "class", "hud-escape-btn wide secondary" );
					RazorExtensions.AddAttribute( builder, 59, "onclick", new Action( OpenAudioSettings ) );
					builder.AddMarkupContent( 60, "Ouvrir les réglages audio…" );
					builder.CloseElement();

					// The values above are read only here. Changing them goes through the platform
					// settings modal opened by the button.
					builder.AddMarkupContent( 62, "<div class=\"hud-escape-hint\">Les volumes sont pilotés par le profil s&box (lecture seule ici).</div>" );
				}
				else if ( _category == SettingsCategory.Controls )
				{
					builder.AddMarkupContent( 63, "<div class=\"hud-escape-hint\">Clique sur une action, puis appuie sur la touche à assigner.</div>" );

					if ( !string.IsNullOrEmpty( _bindStatus ) )
					{
						builder.OpenElement( 64, "div", null );
						RazorExtensions.AddAttribute( builder, 65, "class", "hud-escape-status" );
						builder.AddContent( 66, _bindStatus );
						builder.CloseElement();
					}

					// The capture box, with its Cancel and Default buttons, is drawn only while an
					// action is awaiting a key. TryCaptureRebindKey hit-tests its
					// hud-escape-rebind-actions class.
					if ( !string.IsNullOrEmpty( _rebindingAction ) )
					{
						builder.OpenElement( 67, "div", null );
						RazorExtensions.AddAttribute( builder, 68, "class", "hud-escape-rebind-box" );

						builder.OpenElement( 69, "div", null );
						RazorExtensions.AddAttribute( builder, 70, "class", "hud-escape-rebind-title" );
						builder.AddContent( 71, "Appuie sur une touche pour " );
						builder.AddContent( 72, GetControlLabel( _rebindingAction ) );
						builder.CloseElement();

						builder.AddMarkupContent( 74, "<div class=\"hud-escape-hint\">La prochaine touche reconnue sera sauvegardée automatiquement.</div>" );

						builder.OpenElement( 75, "div", null );
						RazorExtensions.AddAttribute( builder, 76, "class", "hud-escape-rebind-actions" );
						builder.OpenElement( 77, "button", null );
						RazorExtensions.AddAttribute( builder, 78, "class", "hud-escape-btn secondary" );
						RazorExtensions.AddAttribute( builder, 79, "onclick", new Action( CancelRebind ) );
						builder.AddContent( 80, "Annuler" );
						builder.CloseElement();
						builder.OpenElement( 82, "button", null );
						RazorExtensions.AddAttribute( builder, 83, "class", "hud-escape-btn secondary" );
						RazorExtensions.AddAttribute( builder, 84, "onclick", new Action( ResetSelectedBind ) );
						builder.AddMarkupContent( 85, "Défaut" );
						builder.CloseElement();
						builder.CloseElement();

						builder.CloseElement();
					}

					builder.OpenElement( 86, "button", null );
					RazorExtensions.AddAttribute( builder, 87, "class", "hud-escape-btn wide secondary" );
					RazorExtensions.AddAttribute( builder, 88, "onclick", new Action( ResetAllBinds ) );
					builder.AddMarkupContent( 89, "Réinitialiser tous les contrôles aux valeurs par défaut" );
					builder.CloseElement();

					builder.OpenElement( 91, "div", null );
					RazorExtensions.AddAttribute( builder, 92, "class", "hud-escape-bind-list" );
					// Clicking anywhere on a row starts capture for that row's action. The action
					// local fixes which name each lambda passes.
					foreach ( var row in _bindRows )
					{
						var action = row.ActionName;
						builder.OpenElement( 93, "div", null );
						RazorExtensions.AddAttribute( builder, 94, "class", "hud-escape-bind-row" );
						RazorExtensions.AddAttribute( builder, 95, "onclick", new Action( () => BeginRebind( action ) ) );
						builder.OpenElement( 96, "div", null );
						RazorExtensions.AddAttribute( builder, 97, "class", "hud-escape-bind-name" );
						builder.AddContent( 98, row.Label );
						builder.CloseElement();
						builder.OpenElement( 100, "div", null );
						RazorExtensions.AddAttribute( builder, 101, "class", "hud-escape-bind-key" );
						builder.AddContent( 102, row.Bind );
						builder.CloseElement();
						builder.CloseElement();
					}
					builder.CloseElement();
				}
				else if ( _category == SettingsCategory.Gameplay )
				{
					builder.OpenElement( 103, "button", null );
					// Both toggles read ClientLocalSettings directly, not a cached field, so the
					// label always reflects the stored value.
					RazorExtensions.AddAttribute( builder, 104, "class", "hud-escape-btn wide " + (ClientLocalSettings.ReduceCameraMotion ? "active" : "") );
					RazorExtensions.AddAttribute( builder, 105, "onclick", new Action( ToggleReduceMotion ) );
					builder.AddContent( 106, ClientLocalSettings.ReduceCameraMotion ? "Mouvement caméra réduit : Oui" : "Mouvement caméra réduit : Non" );
					builder.CloseElement();
				}
				else if ( _category == SettingsCategory.Accessibility )
				{
					builder.OpenElement( 107, "button", null );
					RazorExtensions.AddAttribute( builder, 108, "class", "hud-escape-btn wide " + (ClientLocalSettings.HighContrastUi ? "active" : "") );
					RazorExtensions.AddAttribute( builder, 109, "onclick", new Action( ToggleHighContrast ) );
					builder.AddContent( 110, ClientLocalSettings.HighContrastUi ? "Contraste élevé : Oui" : "Contraste élevé : Non" );
					builder.CloseElement();
				}

				builder.CloseElement();
				builder.CloseElement();
			}

			builder.CloseElement();
		}

		builder.CloseElement();
	}

	protected override void OnStart()
	{
		// Settings are loaded before RootClass or the toggles read them during the first render.
		ClientLocalSettings.EnsureLoaded();
		ResetHudScale();
		SyncAudioFromPreferences();
		RefreshBindRows();
	}

	/// <summary>
	/// Order matters here. While capture is active, the method returns before the P check, so
	/// pressing P binds P instead of closing the menu.
	/// </summary>
	protected override void OnUpdate()
	{
		ClientLocalSettings.EnsureLoaded();
		// Volumes are re-read every frame while the Audio tab is visible, so changes made in the
		// platform modal appear without reopening.
		if ( _open && _view == EscapeView.Settings && _category == SettingsCategory.Audio )
			SyncAudioFromPreferences();

		if ( _open && _view == EscapeView.Settings && _category == SettingsCategory.Controls && !string.IsNullOrEmpty( _rebindingAction ) )
		{
			TryCaptureRebindKey();
			return;
		}

		// Non-local players, meaning proxies, do not toggle the menu.
		if ( !ShouldProcessInput() )
			return;

		// Another UI's Escape only cancels a toggle of that same frame: the suppression is consumed
		// every frame, so it never swallows a later P press.
		if ( HUDHelper.ConsumeEscapeMenuSuppression() )
			return;

		if ( !IsMenuPressed() )
			return;

		// Each P press flips the menu: open becomes closed and closed becomes open.
		if ( _open )
			CloseMenu();
		else
			OpenMenu();
	}

	/// <summary>
	/// Returns true when no local player is found, when it is invalid, or when it is not a proxy.
	/// The menu therefore still works in scenes without a player.
	/// </summary>
	private bool ShouldProcessInput()
	{
		var pc = HUDHelper.GetLocalPlayer( Scene );
		return pc == null || !pc.IsValid || !pc.IsProxy;
	}

	private static bool IsMenuPressed()
	{
		// Checks both letter cases of the name passed to Keyboard.Pressed.
		return Sandbox.Input.Keyboard.Pressed( "P" ) || Sandbox.Input.Keyboard.Pressed( "p" );
	}

	/// <summary>
	/// Refreshes volumes and bind rows on every open, so the menu never shows values from a
	/// previous session of the menu.
	/// </summary>
	private void OpenMenu()
	{
		_open = true;
		_view = EscapeView.Main;
		HUDHelper.IsEscapeMenuOpen = true;
		SyncAudioFromPreferences();
		RefreshBindRows();
		StateHasChanged();
	}

	private void CloseMenu()
	{
		_open = false;
		_view = EscapeView.Main;
		HUDHelper.IsEscapeMenuOpen = false;
		StateHasChanged();
	}

	private void Resume()
	{
		CloseMenu();
	}

	/// <summary>
	/// Clears any old status message so a result from an earlier visit is not shown again.
	/// </summary>
	private void OpenSettings()
	{
		_view = EscapeView.Settings;
		_category = SettingsCategory.Audio;
		_bindStatus = null;
		SyncAudioFromPreferences();
		RefreshBindRows();
		StateHasChanged();
	}

	/// <summary>
	/// Clearing _rebindingAction stops OnUpdate from capturing keys once the settings view is left.
	/// </summary>
	private void BackToMain()
	{
		_view = EscapeView.Main;
		_rebindingAction = null;
		StateHasChanged();
	}

	/// <summary>
	/// Disconnects first if networking is active. It then loads MainMenuScene, falling back to
	/// scenes/mainmenu.scene. If neither resolves, it logs a warning and closes the menu without
	/// leaving the current scene.
	/// </summary>
	private void ReturnToMainMenu()
	{
		if ( Sandbox.Networking.IsActive )
			Sandbox.Networking.Disconnect();

		var target = MainMenuScene;
		if ( target == null && ResourceLibrary.TryGet<SceneFile>( "scenes/mainmenu.scene", out var fb ) )
			target = fb;

		if ( target == null )
		{
			Sandbox.Internal.GlobalGameNamespace.Log.Warning( "[HUDEscapeMenu] MainMenuScene introuvable (assigner la scène ou vérifier scenes/mainmenu.scene)." );
			CloseMenu();
			return;
		}

		// The shared flag is cleared before the scene changes.
		HUDHelper.IsEscapeMenuOpen = false;
		GameOverlayAccess.LoadScene( target );
	}

	private static string GetCategoryLabel( SettingsCategory c ) => c switch
	{
		SettingsCategory.Audio => "Audio",
		SettingsCategory.Controls => "Contrôles",
		SettingsCategory.Gameplay => "Gameplay",
		SettingsCategory.Accessibility => "Accessibilité",
		_ => c.ToString()
	};

	/// <summary>
	/// Converts a 0–1 volume to a whole percentage. For example, 0.456 gives 45.6, which rounds to
	/// 46 and displays "46%". A value of 1.3 gives 130, which the clamp turns into "100%".
	/// </summary>
	private static string Pct( float v )
	{
		var p = (int)Math.Round( v * 100f );
		return $"{Math.Clamp( p, 0, 100 )}%";
	}

	private void SyncAudioFromPreferences()
	{
		_musicVol = Preferences.MusicVolume;
		_voipVol = Preferences.VoipVolume;
	}

	/// <summary>
	/// A failure to open the modal is logged and swallowed, so the menu stays usable.
	/// </summary>
	private void OpenAudioSettings()
	{
		try
		{
			GameOverlayAccess.ShowSettingsModal( "audio" );
		}
		catch ( Exception e )
		{
			Sandbox.Internal.GlobalGameNamespace.Log.Warning( $"[HUDEscapeMenu] ShowSettingsModal(audio) failed: {e.Message}" );
		}
	}

	private void ToggleReduceMotion()
	{
		ClientLocalSettings.ReduceCameraMotion = !ClientLocalSettings.ReduceCameraMotion;
		StateHasChanged();
	}

	private void ToggleHighContrast()
	{
		ClientLocalSettings.HighContrastUi = !ClientLocalSettings.HighContrastUi;
		StateHasChanged();
	}

	/// <summary>
	/// Forces the ScreenPanel on this GameObject back to scale 1. It returns quietly if there is
	/// none.
	/// </summary>
	private void ResetHudScale()
	{
		var sp = GameObject?.Components?.Get<Sandbox.ScreenPanel>( false );
		if ( sp == null || !sp.IsValid )
			return;
		sp.Scale = 1f;
	}

	/// <summary>
	/// For each action, it queries the current binding in ControlActionOrder order. An exception
	/// for one action is swallowed and shows "—", so the remaining rows are still built. The hash
	/// combines the row count with a joined string such as "Attack1:mouse1|Attack2:mouse2|…".
	/// </summary>
	private void RefreshBindRows()
	{
		var rows = new System.Collections.Generic.List<BindRow>();
		foreach ( var action in ControlActionOrder )
		{
			var key = "—";
			try
			{
				var origin = Sandbox.Input.GetButtonOrigin( action, false );
				if ( !string.IsNullOrEmpty( origin ) )
					key = origin;
			}
			catch
			{
				// ignore
			}

			rows.Add( new BindRow( action, GetControlLabel( action ), key ) );
		}

		_bindRows = rows.ToArray();
		_bindRowsHash = HashCode.Combine(
			_bindRows.Length,
			string.Join( "|", _bindRows.Select( r => $"{r.ActionName}:{r.Bind}" ) ) );
	}

	/// <summary>
	/// Unknown action names fall through unchanged, so a missing label shows the raw action name.
	/// </summary>
	private static string GetControlLabel( string actionName ) => actionName switch
	{
		"Attack1" => "Attaquer / tirer",
		"Attack2" => "Viser / action secondaire",
		"Reload" => "Recharger / tourner objet construction",
		"Use" => "Interagir",
		"Inventory" => "Inventaire",
		"WagonBuild" => "Mode construction",
		"WagonDestroyMode" => "Mode destruction wagon",
		"Forward" => "Avancer",
		"Backward" => "Reculer",
		"Left" => "Aller à gauche",
		"Right" => "Aller à droite",
		"Run" => "Courir",
		"Walk" => "Marcher lentement",
		"Duck" => "S’accroupir",
		"Vault" => "Sauter / franchir / quitter siège",
		"CameraRotateLeft" => "Tourner caméra à gauche",
		"CameraRotateRight" => "Tourner caméra à droite",
		"Slot1" => "Arme 1",
		"Slot2" => "Arme 2",
		"SlotPrev" => "Arme précédente",
		"SlotNext" => "Arme suivante",
		"Drop" => "Jeter",
		"Flashlight" => "Lampe",
		"Encyclopedia" => "Encyclopédie",
		_ => actionName
	};

	/// <summary>
	/// Starting a new capture clears the previous status line.
	/// </summary>
	private void BeginRebind( string actionName )
	{
		_rebindingAction = actionName;
		_bindStatus = null;
		StateHasChanged();
	}

	/// <summary>
	/// The first pressed key in KeyChoices order wins if several are pressed on the same frame.
	/// Keys not in the list are ignored, so they can never become binds here. A left click on the
	/// Cancel or Default button is left to the UI.
	/// </summary>
	private void TryCaptureRebindKey()
	{
		foreach ( var keyName in KeyChoices )
		{
			// This rectangle test is inclusive on all four edges. It uses the panel-space mouse
			// position against each matching descendant's box.
			if ( keyName == "mouse1" && Panel.Descendants.Any( p => p.HasClass( "hud-escape-rebind-actions" )
				&& Panel.MousePosition.x >= p.Box.Rect.Left && Panel.MousePosition.x <= p.Box.Rect.Right
				&& Panel.MousePosition.y >= p.Box.Rect.Top && Panel.MousePosition.y <= p.Box.Rect.Bottom ) )
				continue;

			if ( Sandbox.Input.Keyboard.Pressed( keyName ) )
			{
				// Only one key is applied per frame. ApplyBindChoice clears _rebindingAction, so
				// the next OnUpdate stops capturing.
				ApplyBindChoice( keyName );
				break;
			}
		}
	}

	private void CancelRebind()
	{
		_rebindingAction = null;
		_bindStatus = null;
		StateHasChanged();
	}

	/// <summary>
	/// The key is written with SetBind and then persisted with SaveBinds. If IGameInstance.Current
	/// is null, the method returns with the action still selected, so capture continues on later
	/// frames.
	/// </summary>
	private void ApplyBindChoice( string keyName )
	{
		if ( string.IsNullOrEmpty( _rebindingAction ) ) return;

		try
		{
			var game = Sandbox.IGameInstance.Current;
			if ( game == null )
			{
				_bindStatus = "Impossible de modifier les touches : IGameInstance.Current est null.";
				return;
			}

			game.SetBind( _rebindingAction, keyName );
			game.SaveBinds();
			_bindStatus = $"{GetControlLabel( _rebindingAction )} -> {keyName}";
		}
		catch (Exception ex)
		{
			_bindStatus = "Erreur changement touche : " + ex.Message;
			Sandbox.Internal.GlobalGameNamespace.Log.Warning( $"[HUDEscapeMenu] SetBind({_rebindingAction}, {keyName}) failed: {ex.Message}" );
		}

		// Reached after success or a caught exception. Both end capture and re-read the rows so
		// the list shows the binding actually in effect.
		_rebindingAction = null;
		RefreshBindRows();
		StateHasChanged();
	}

	/// <summary>
	/// Applies the hard-coded default for the selected action. If GetDefaultKeyboardBind returns
	/// null, nothing is written and no status is set, but capture still ends and the rows refresh.
	/// </summary>
	private void ResetSelectedBind()
	{
		if ( string.IsNullOrEmpty( _rebindingAction ) ) return;

		try
		{
			var key = GetDefaultKeyboardBind( _rebindingAction );
			if ( !string.IsNullOrEmpty( key ) )
			{
				var game = Sandbox.IGameInstance.Current;
				if ( game == null )
				{
					_bindStatus = "Impossible de modifier les touches : IGameInstance.Current est null.";
					return;
				}

				game.SetBind( _rebindingAction, key );
				game.SaveBinds();
				_bindStatus = $"{GetControlLabel( _rebindingAction )} remis sur {key}";
			}
		}
		catch (Exception ex)
		{
			_bindStatus = "Erreur reset touche : " + ex.Message;
			Sandbox.Internal.GlobalGameNamespace.Log.Warning( $"[HUDEscapeMenu] Reset bind {_rebindingAction} failed: {ex.Message}" );
		}

		_rebindingAction = null;
		RefreshBindRows();
		StateHasChanged();
	}

	/// <summary>
	/// Restores every bind through the game instance and saves. It also ends any capture in
	/// progress and refreshes the rows.
	/// </summary>
	private void ResetAllBinds()
	{
		try
		{
			var game = Sandbox.IGameInstance.Current;
			if ( game == null )
			{
				_bindStatus = "Impossible de réinitialiser : IGameInstance.Current est null.";
				return;
			}

			game.ResetBinds();
			game.SaveBinds();
			_bindStatus = "Tous les contrôles ont été remis aux valeurs par défaut.";
		}
		catch (Exception ex)
		{
			_bindStatus = "Erreur reset complet : " + ex.Message;
			Sandbox.Internal.GlobalGameNamespace.Log.Warning( $"[HUDEscapeMenu] ResetBinds() failed: {ex.Message}" );
		}

		_rebindingAction = null;
		RefreshBindRows();
		StateHasChanged();
	}

	/// <summary>
	/// Covers more actions than ControlActionOrder lists. The fallback handles five-character names
	/// starting with "Slot": for example, "Slot1" yields "1" and "Slot2" yields "2". Any other
	/// unknown name yields null.
	/// </summary>
	private static string GetDefaultKeyboardBind( string actionName ) => actionName switch
	{
		"Attack1" => "mouse1",
		"Attack2" => "mouse2",
		"Reload" => "r",
		"Use" => "f",
		"Inventory" => "i",
		"WagonBuild" => "b",
		"WagonDestroyMode" => "x",
		"Forward" => "Z",
		"Backward" => "S",
		"Left" => "Q",
		"Right" => "D",
		"Run" => "shift",
		"Walk" => "alt",
		"Duck" => "ctrl",
		"Vault" => "space",
		"CameraRotateLeft" => "left",
		"CameraRotateRight" => "right",
		"SlotPrev" => "mouse4",
		"SlotNext" => "mouse5",
		"Drop" => "g",
		"Flashlight" => "l",
		"Encyclopedia" => "O",
		"Menu" => "P",
		"Score" => "tab",
		"View" => "C",
		"Chat" => "enter",
		"Voice" => "v",
		_ => actionName.StartsWith( "Slot", StringComparison.OrdinalIgnoreCase ) && actionName.Length == 5
			? actionName[^1].ToString()
			: null
	};

	/// <summary>
	/// HashCode.Combine accepts at most eight values, so seven of them are combined first and that
	/// result is folded in with the other three.
	/// </summary>
	protected override int BuildHash() => HashCode.Combine(
		HashCode.Combine(
			_open,
			_view,
			_category,
			_musicVol,
			_voipVol,
			ClientLocalSettings.HighContrastUi,
			ClientLocalSettings.ReduceCameraMotion ),
		_bindRowsHash,
		_rebindingAction,
		_bindStatus );
}

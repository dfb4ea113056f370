/*
 * Turns raw keyboard polling into console actions on a DebugConsoleState each frame, skipping
 * proxies. OnStart caches the required state component. OnUpdate finds keys that went down this
 * frame by comparing against a shared wasDown map, then applies at most one of close, open, submit
 * or a history step, and otherwise backspace followed by typed characters. Open and close are
 * checked before the console's open flag, so they work while it is closed; every other action
 * needs it open.
 */
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic;
using System.Collections.Generic;

namespace Sandbox.Main.Prefabs.Game.Console.Controller
{
	/// <summary>
	/// Polls keyboard and drives <see cref="DebugConsoleState"/> (open/close/buffer).
	/// No UI — only reads Input.Keyboard.
	/// Input uses <c>wasDown</c> rising edges so each press fires once.
	/// </summary>
	[Title( "Debug Console Controller" )]
	[Category( "Console" )]
	public sealed class DebugConsoleController : Component
	{
		[RequireComponent] public DebugConsoleState DebugConsoleState { get; set; }

		[Property, Group( "INPUT" ), Title("Клавиша открытия"), DefaultValue( "]" )]                   public string OpenKey { get; set; } = "]";
		[Property, Group( "INPUT" ), Title("Открытие только с Shift (})"), DefaultValue( true )]              public bool RequireShiftForOpen { get; set; } = true;
		[Property, Group( "INPUT" ), Title("Клавиша закрытия"), DefaultValue( "[" )]                  public string CloseKey { get; set; } = "[";
		[Property, Group( "INPUT" ), Title("Закрытие только с Shift ({)"), DefaultValue( true )]             public bool RequireShiftForClose { get; set; } = true;

		private DebugConsoleState state;

		/// <summary>
		/// Last-seen down state per key name, shared by OnUpdate's loop and pollAnyFront; a key
		/// counts as pressed only on the frame it goes from false or absent to true.
		/// </summary>
		private readonly Dictionary<string, bool> wasDown = new();

		/// <summary>Arrow keys used for history navigation.</summary>
		private static readonly string[] UpKeys = new[] { "uparrow", "up" };
		private static readonly string[] DownKeys = new[] { "downarrow", "down" };

		/// <summary>
		/// Keys polled for edge detection each frame; toChar turns only the letters, digits and
		/// space here into text, and the rest feed the action flags.
		/// </summary>
		private static readonly string[] AllKeys =
		{
			"a", "b", "c", "d", "e", "f", "g", "h", "i", "j", "k", "l", "m",
			"n", "o", "p", "q", "r", "s", "t", "u", "v", "w", "x", "y", "z",
			"0", "1", "2", "3", "4", "5", "6", "7", "8", "9",
			"space", "enter", "tab", "backspace",
			"]", "[", "-", "=", "\\", ";", "'", ",", ".", "/", "`",
		};

	protected override void OnStart()
	{
		state = DebugConsoleState;
	}

	protected override void OnUpdate()
	{
		if ( IsProxy || state is null )
		{
			return;
		}

		bool shift = Input.Keyboard.Down( "shift" ) || Input.Keyboard.Down( "lshift" ) || Input.Keyboard.Down( "rshift" );

			// Build key list
			var keys = new HashSet<string>( AllKeys );
			// The bracket keys are already in AllKeys, so the set drops these duplicates; custom
			// open and close keys join it only when non-empty.
			keys.Add( "]" );
			keys.Add( "[" );
			if ( !string.IsNullOrEmpty( OpenKey ) ) keys.Add( OpenKey );
			if ( !string.IsNullOrEmpty( CloseKey ) ) keys.Add( CloseKey );

			bool wantOpen = false;
			bool wantClose = false;
			bool wantBackspace = false;
			bool wantEnter = false;
			var chars = new System.Collections.Generic.List<char>();

			foreach ( var k in keys )
			{
				bool down = Input.Keyboard.Down( k );
				wasDown.TryGetValue( k, out bool was );
				wasDown[k] = down;
				// The map is written before this check, so a held key is recorded and fires only
				// on its first frame.
				if ( !down || was ) continue;

				// Buttons we always honour
				if ( k == "]" || k == OpenKey ) wantOpen = true;
				if ( k == "[" || k == CloseKey ) wantClose = true;
				if ( k == "backspace" ) wantBackspace = true;
				if ( k == "enter" ) wantEnter = true;

				if ( toChar( k ) is char c ) chars.Add( c );
			}

		// Close is tested before open, so a frame that wants both only closes; with the defaults
		// Shift must be held, and returning here keeps that frame's other keys from acting.
		if ( wantClose && (!RequireShiftForClose || shift ))
		{
			if ( state.IsOpen ) state.close();
			return;
		}
		if ( wantOpen && (!RequireShiftForOpen || shift ))
		{
			state.open();
			return;
		}

		// Enter and the arrow keys are tried in that order and each ends the frame; backspace runs
		// before the frame's characters, so backspace plus a in one frame removes a character and
		// then appends 'a'.
		if ( !state.IsOpen ) return;

		if ( wantEnter )      { state.submitCommand(); return; }
		if ( pollAnyFront( UpKeys ) )   { state.browseHistoryOlder(); return; }
		if ( pollAnyFront( DownKeys ) ) { state.browseHistoryNewer(); return; }
		if ( wantBackspace )  state.backspace();
		foreach ( var c in chars ) state.appendChar( c );
	}

	/// <summary>
	/// True if one of the keys first went down this frame; stores the current state in <c>wasDown</c>.
	/// </summary>
	private bool pollAnyFront( string[] keys )
	{
			foreach ( var k in keys )
		{
			bool down = Input.Keyboard.Down( k );
			wasDown.TryGetValue( k, out var was );
			wasDown[k] = down;
			if ( down && !was ) return true;
			}
			return false;
		}

	/// <summary>Maps space, letters and digits to their character; other keys give null.</summary>
	private static char? toChar( string key )
	{
		if ( key == "space" ) return ' ';
		if ( key.Length != 1 ) return null;
		char c = key[0];
		if ( c >= 'a' && c <= 'z' ) return c;
		if ( c >= '0' && c <= '9' ) return c;
		return null;
	}
}
}

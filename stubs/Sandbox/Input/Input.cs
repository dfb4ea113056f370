// Stand-in for the game engine: input actions and keyboard keys, fed by the console host.
// Pressed/Released are edges against the state at the end of the previous frame.
using System;
using System.Collections.Generic;

namespace Sandbox;

public static class Input
{
	// Every action the host supports, with the key shown for it.
	private static readonly Dictionary<string, string> origins = new( StringComparer.OrdinalIgnoreCase )
	{
		["Attack1"] = "mouse1",
		["Attack2"] = "mouse2",
		["Forward"] = "W",
		["Backward"] = "S",
		["Left"] = "A",
		["Right"] = "D",
		["Jump"] = "space",
		["Run"] = "shift",
		["Walk"] = "alt",
		["Duck"] = "ctrl",
		["Use"] = "E",
		["Reload"] = "R",
		["Inventory"] = "I",
		["Encyclopedia"] = "O",
		["WagonBuild"] = "B",
		["WagonDestroyMode"] = "X",
		["Vault"] = "space",
		["CameraRotateLeft"] = "left",
		["CameraRotateRight"] = "right",
		["Slot1"] = "1",
		["Slot2"] = "2",
		["Slot3"] = "3",
		["Slot4"] = "4",
		["Slot5"] = "5",
		["Slot6"] = "6",
		["Slot7"] = "7",
		["Slot8"] = "8",
		["Slot9"] = "9",
		["SlotPrev"] = "mouse4",
		["SlotNext"] = "mouse5",
		["Drop"] = "G",
		["Flashlight"] = "L",
		["Menu"] = "P",
		["Score"] = "tab",
		["View"] = "C",
		["Chat"] = "enter",
		["Voice"] = "V",
	};

	private static readonly ButtonStates actions = new();
	private static bool actionsCleared;

	public static IEnumerable<string> ActionNames => origins.Keys;

	public static Vector3 AnalogMove { get; set; }
	public static Angles AnalogLook { get; set; }
	public static bool EscapePressed { get; set; }

	/// <summary>
	/// complainOnMissing is ignored here: an unknown action name just reads as not held, whereas
	/// the engine logs a warning for an action it does not know.
	/// </summary>
	public static bool Down( string action, bool complainOnMissing = true ) => !actionsCleared && actions.Down( action );

	public static bool Down( string action, bool strict, bool complainOnMissing = true ) => Down( action, complainOnMissing );

	public static bool Pressed( string action, bool complainOnMissing = true ) => !actionsCleared && actions.Pressed( action );

	public static bool Released( string action, bool complainOnMissing = true ) => !actionsCleared && actions.Released( action );

	/// <summary>Actions read as not held for the rest of this frame.</summary>
	public static void ClearActions() => actionsCleared = true;

	public static string GetButtonOrigin( string action, bool ignoreKeyboard = false ) =>
		IGameInstance.Current is GameInstance game && game.TryGetBind( action, out var bound ) ? bound
		: origins.TryGetValue( action, out var key ) ? key : null;

	internal static void SetAction( string action, bool down )
	{
		actions.Set( action, down );
		AnalogMove = ReadAnalogMove();
	}

	internal static void SetKey( string key, bool down ) => Keyboard.keys.Set( key, down );

	/// <summary>Called once at the end of each frame by the frame loop.</summary>
	internal static void EndFrame()
	{
		actions.EndFrame();
		Keyboard.keys.EndFrame();
		actionsCleared = false;
		EscapePressed = false;
		// In this stub AnalogMove comes only from the four movement actions, giving -1, 0 or 1 on
		// each axis, with no gamepad stick input as in the engine.
		AnalogMove = ReadAnalogMove();
		Mouse.EndFrame();
	}

	// x forward, y left.
	private static Vector3 ReadAnalogMove() => new(
		(actions.Down( "Forward" ) ? 1 : 0) - (actions.Down( "Backward" ) ? 1 : 0),
		(actions.Down( "Left" ) ? 1 : 0) - (actions.Down( "Right" ) ? 1 : 0),
		0 );

	public static class Keyboard
	{
		internal static readonly ButtonStates keys = new();

		public static bool Down( string key ) => keys.Down( key );
		public static bool Pressed( string key ) => keys.Pressed( key );
	}

	internal sealed class ButtonStates
	{
		private readonly HashSet<string> held = new( StringComparer.OrdinalIgnoreCase );
		private readonly HashSet<string> previous = new( StringComparer.OrdinalIgnoreCase );

		public bool Down( string name ) => name != null && held.Contains( name );
		public bool Pressed( string name ) => Down( name ) && !previous.Contains( name );
		public bool Released( string name ) => name != null && !held.Contains( name ) && previous.Contains( name );

		public void Set( string name, bool down )
		{
			if ( down )
				held.Add( name );
			else
				held.Remove( name );
		}

		public void EndFrame()
		{
			previous.Clear();
			previous.UnionWith( held );
		}
	}
}

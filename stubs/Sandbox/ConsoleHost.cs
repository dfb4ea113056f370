// Stand-in for the game engine: the console host, the engine loop of the game examples. It reads one command
// a line, runs frames of the active scene and feeds Input and Mouse; what the game logs goes to stdout.
using System.Globalization;

namespace Sandbox;

public partial class ConsoleHost
{
	// Shifted characters and the key that types them with shift held.
	private const string Shifted = "~!@#$%^&*()_+{}|:\"<>?";
	private const string Unshifted = "`1234567890-=[]\\;',./";

	/// <summary>True after `quit` or Game.Close.</summary>
	public bool Finished => quit || Game.IsClosing;

	private bool quit;

	/// <summary>Runs every line of <paramref name="input"/> (stdin when null) until its end, `quit` or Game.Close.</summary>
	public void Run( TextReader input = null )
	{
		input ??= Console.In;
		while ( !Finished && input.ReadLine() is { } line )
		{
			try
			{
				Execute( line );
			}
			catch ( Exception e )
			{
				Console.WriteLine( $"[error] {e}" );
			}
		}
	}

	/// <summary>Runs one command: tick [N], hold|release|press ACTION, key NAME, type TEXT, escape, mouse X Y, objects, quit (and the UI commands of ConsoleHost.Ui.cs).</summary>
	public void Execute( string commandLine )
	{
		var parts = commandLine.Trim().Split( ' ', 2, StringSplitOptions.RemoveEmptyEntries );
		if ( parts.Length == 0 )
			return;
		var argument = parts.Length > 1 ? parts[1].Trim() : "";

		switch ( parts[0].ToLowerInvariant() )
		{
			case "tick":
				Tick( argument == "" ? 1 : int.Parse( argument, CultureInfo.InvariantCulture ) );
				break;
			case "hold":
				Input.SetAction( argument, true );
				break;
			case "release":
				Input.SetAction( argument, false );
				break;
			case "press":
				Input.SetAction( argument, true );
				Tick( 1 );
				Input.SetAction( argument, false );
				break;
			case "key":
				PressKey( argument, false );
				break;
			case "type":
				TypeText( argument );
				break;
			case "escape":
				Input.EscapePressed = true;
				Tick( 1 );
				break;
			case "mouse":
				var xy = argument.Split( ' ', StringSplitOptions.RemoveEmptyEntries );
				Mouse.Position = new Vector2( float.Parse( xy[0], CultureInfo.InvariantCulture ), float.Parse( xy[1], CultureInfo.InvariantCulture ) );
				break;
			case "objects":
				foreach ( var child in Game.ActiveScene.Children )
					PrintObject( child, 0 );
				break;
			case "quit":
				quit = true;
				break;
			default:
				var handled = false;
				ExecuteUiCommand( parts[0].ToLowerInvariant(), argument, ref handled );
				if ( !handled )
					Console.WriteLine( $"unknown command: {parts[0]}" );
				break;
		}
	}

	/// <summary>The UI commands (click, down, up, ui), written with the UI stand-in: sets <paramref name="handled"/> for its commands.</summary>
	partial void ExecuteUiCommand( string verb, string argument, ref bool handled );

	/// <summary>Runs <paramref name="frames"/> frames of 1/60 s of the active scene (stops early once the game closes).</summary>
	public void Tick( int frames )
	{
		for ( var i = 0; i < frames && !Game.IsClosing; i++ )
			Game.ActiveScene.Tick();
	}

	private void PressKey( string key, bool shift )
	{
		if ( shift )
			Input.SetKey( "shift", true );
		Input.SetKey( key, true );
		Tick( 1 );
		Input.SetKey( key, false );
		if ( shift )
			Input.SetKey( "shift", false );
	}

	/// <summary>One frame per character; a frame with the key up between two presses of the same key.</summary>
	private void TypeText( string text )
	{
		string previous = null;
		foreach ( var c in text )
		{
			var shifted = Shifted.IndexOf( c );
			var key = c == ' ' ? "space" : shifted >= 0 ? Unshifted[shifted].ToString() : char.ToLowerInvariant( c ).ToString();
			if ( key == previous )
				Tick( 1 );
			PressKey( key, shifted >= 0 || char.IsUpper( c ) );
			previous = key;
		}
	}

	private static void PrintObject( GameObject go, int depth )
	{
		var components = go.Components.list.Select( c => c.GetType().Name + Tint( c ) + (c.Enabled ? "" : " (disabled)") );
		Console.WriteLine( $"{new string( ' ', depth * 2 )}{go.Name}{(go.Enabled ? "" : " (disabled)")} @ {go.WorldPosition}: {string.Join( ", ", components )}" );
		foreach ( var child in go.Children )
			PrintObject( child, depth + 1 );
	}

	/// <summary>A model renderer's tint when it is not white, e.g. " (tint 1,0,0,1)".</summary>
	private static string Tint( Component c ) =>
		c is ModelRenderer { Tint: var t } && !t.Equals( Color.White ) ? FormattableString.Invariant( $" (tint {t.r},{t.g},{t.b},{t.a})" ) : "";
}

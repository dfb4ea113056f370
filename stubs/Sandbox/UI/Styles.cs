// Stand-in for the game engine: a panel's style. It only holds values (nothing is drawn); of a "style"
// attribute only `display` (a panel with display: none can't be clicked) and left, top, width and height (the
// panel's place, see Panel.Layout) are read.
namespace Sandbox.UI;

public class Styles
{
	public DisplayMode? Display { get; set; }
	public PositionMode? Position { get; set; }
	public Length? Left { get; set; }
	public Length? Top { get; set; }
	public Length? Right { get; set; }
	public Length? Bottom { get; set; }
	public Length? Width { get; set; }
	public Length? Height { get; set; }
	public Length? FontSize { get; set; }
	public int? FontWeight { get; set; }
	public Color? FontColor { get; set; }
	public Color? BackgroundColor { get; set; }
	public Texture BackgroundImage { get; set; }
	public TextAlign? TextAlign { get; set; }
	public WhiteSpace? WhiteSpace { get; set; }
	public FlexDirection? FlexDirection { get; set; }
	public Justify? JustifyContent { get; set; }
	public Align? AlignItems { get; set; }
	public PointerEvents? PointerEvents { get; set; }

	public void SetBackgroundImage( Texture texture ) => BackgroundImage = texture;

	/// <summary>Reads the declarations of a "style" attribute ("display: none; left: 4px"): display, and left, top, width and height in px or %.</summary>
	internal void Parse( string css )
	{
		foreach ( var declaration in css.Split( ';', StringSplitOptions.RemoveEmptyEntries ) )
		{
			var parts = declaration.Split( ':', 2 );
			if ( parts.Length != 2 )
				continue;
			var value = parts[1].Trim();
			switch ( parts[0].Trim().ToLowerInvariant() )
			{
				case "display" when Enum.TryParse<DisplayMode>( value, true, out var display ):
					Display = display;
					break;
				case "left":
					Left = Length.Parse( value ) ?? Left;
					break;
				case "top":
					Top = Length.Parse( value ) ?? Top;
					break;
				case "width":
					Width = Length.Parse( value ) ?? Width;
					break;
				case "height":
					Height = Length.Parse( value ) ?? Height;
					break;
			}
		}
	}
}

/// <summary>A size in pixels or as a fraction of the parent.</summary>
public readonly struct Length
{
	private readonly float value;
	private readonly bool fraction;

	private Length( float value, bool fraction )
	{
		this.value = value;
		this.fraction = fraction;
	}

	public static Length? Pixels( float pixels ) => new Length( pixels, false );
	public static Length? Fraction( float fraction ) => new Length( fraction, true );

	/// <summary>"12px", "12" or "50%"; null for anything else (auto, calc...).</summary>
	internal static Length? Parse( string text )
	{
		var percent = text.EndsWith( '%' );
		var number = percent ? text[..^1] : text.EndsWith( "px" ) ? text[..^2] : text;
		if ( !float.TryParse( number.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value ) )
			return null;
		return percent ? Fraction( value / 100f ) : Pixels( value );
	}

	/// <summary>In pixels, against a parent of <paramref name="parentSize"/> pixels.</summary>
	internal float Resolve( float parentSize ) => fraction ? value * parentSize : value;

	public override string ToString() => fraction ? $"{value * 100f}%" : $"{value}px";
}

public enum DisplayMode
{
	Flex,
	None
}

public enum PositionMode
{
	Absolute
}

public enum TextAlign
{
	Center
}

public enum WhiteSpace
{
	Normal
}

public enum FlexDirection
{
	Column
}

public enum Justify
{
	Center
}

public enum Align
{
	Center
}

public enum PointerEvents
{
	None
}

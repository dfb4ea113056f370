// Stand-in for the game engine: a panel's style. It only holds values (nothing is drawn); of a "style"
// attribute only `display` (a panel with display: none can't be clicked) and a `width` in % (bars) are read.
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

	/// <summary>Reads the declarations of a "style" attribute ("display: none; left: 4px").</summary>
	internal void Parse( string css )
	{
		foreach ( var declaration in css.Split( ';', StringSplitOptions.RemoveEmptyEntries ) )
		{
			var parts = declaration.Split( ':', 2 );
			if ( parts.Length == 2 && parts[0].Trim().Equals( "display", StringComparison.OrdinalIgnoreCase )
				&& Enum.TryParse<DisplayMode>( parts[1].Trim(), true, out var display ) )
				Display = display;
			else if ( parts.Length == 2 && parts[0].Trim().Equals( "width", StringComparison.OrdinalIgnoreCase )
				&& parts[1].Trim().EndsWith( '%' ) && float.TryParse( parts[1].Trim().TrimEnd( '%' ), System.Globalization.CultureInfo.InvariantCulture, out var percent ) )
				Width = Length.Fraction( percent / 100f );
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

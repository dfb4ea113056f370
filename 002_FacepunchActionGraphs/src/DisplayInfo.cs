using System.Reflection;
using System.Text.RegularExpressions;

namespace Facepunch.ActionGraphs;

/// <summary>
/// How a node or parameter is presented to the user.
/// </summary>
/// <param name="Title">Name shown to the user.</param>
/// <param name="Description">Longer description, for example in a tooltip.</param>
/// <param name="Group">Category path, separated by "/".</param>
/// <param name="Icon">Icon name, or a short text.</param>
/// <param name="Hidden">Hidden from lists of nodes the user can pick.</param>
/// <param name="Tags">Search keywords.</param>
/// <param name="IsStateful">The node keeps state between runs.</param>
/// <param name="Featured">Listed prominently.</param>
/// <param name="IsPinned">Kept at the top of its group.</param>
public record DisplayInfo( string? Title, string? Description = null, string? Group = null, string? Icon = null,
	bool Hidden = false, IReadOnlyList<string>? Tags = null, bool IsStateful = false,
	bool Featured = false, bool IsPinned = false )
{
	/// <summary>
	/// Display of something that couldn't be resolved.
	/// </summary>
	public static DisplayInfo Unknown { get; } = new( "Unknown" );

	private static Regex PlaceholderPattern { get; } = new( @"\{(?<name>\w+)\}" );

	/// <summary>
	/// Reads the title, description, group, icon, tags and hidden attributes of <paramref name="member"/>.
	/// </summary>
	/// <param name="member">Member to describe.</param>
	/// <param name="title">Title to use if the member has no title attribute.</param>
	public static DisplayInfo FromAttributes( MemberInfo member, string? title = null )
	{
		return FromAttributes( member.GetCustomAttributes( true ), title );
	}

	/// <inheritdoc cref="FromAttributes(MemberInfo,string?)"/>
	public static DisplayInfo FromAttributes( ParameterInfo parameter, string? title = null )
	{
		return FromAttributes( parameter.GetCustomAttributes( true ), title );
	}

	private static DisplayInfo FromAttributes( object[] attributes, string? title )
	{
		var tags = attributes.OfType<ITagsAttribute>().SelectMany( x => x.Value ).ToArray();

		return new DisplayInfo(
			attributes.OfType<ITitleAttribute>().FirstOrDefault()?.Value ?? title,
			attributes.OfType<IDescriptionAttribute>().FirstOrDefault()?.Value,
			attributes.OfType<IGroupAttribute>().FirstOrDefault()?.Value,
			attributes.OfType<IIconAttribute>().FirstOrDefault()?.Value,
			attributes.OfType<IHiddenAttribute>().Any(),
			tags.Length > 0 ? tags : null );
	}

	/// <summary>
	/// Copy of this display, with every value that <paramref name="other"/> sets taking its place.
	/// </summary>
	public DisplayInfo Replace( DisplayInfo? other )
	{
		if ( other is null ) return this;

		return new DisplayInfo(
			other.Title ?? Title,
			other.Description ?? Description,
			other.Group ?? Group,
			other.Icon ?? Icon,
			other.Hidden || Hidden,
			other.Tags ?? Tags,
			other.IsStateful || IsStateful,
			other.Featured || Featured,
			other.IsPinned || IsPinned );
	}

	/// <summary>
	/// Fills placeholders like <c>{_name}</c> in the title and description with the value of the node
	/// property of that name. <c>{_target}</c> becomes the name of <paramref name="targetType"/>.
	/// Placeholders without a value are kept.
	/// </summary>
	public DisplayInfo Format( Func<string, object?> getProperty, Type? targetType )
	{
		string? FormatString( string? value )
		{
			if ( value is null || !value.Contains( '{' ) ) return value;

			return PlaceholderPattern.Replace( value, match =>
			{
				var name = match.Groups["name"].Value;
				var replacement = name == "_target" ? targetType : getProperty( name );

				return replacement switch
				{
					null => match.Value,
					Type type => type.Name,
					_ => replacement.ToString() ?? match.Value
				};
			} );
		}

		return this with { Title = FormatString( Title ), Description = FormatString( Description ) };
	}
}

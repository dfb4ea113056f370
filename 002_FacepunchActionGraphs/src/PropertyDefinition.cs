namespace Facepunch.ActionGraphs;

/// <summary>
/// Data for defining a node property: a value set on the node itself, rather than linked.
/// </summary>
/// <param name="Name">The name of the property.</param>
/// <param name="Type">The value type of the property.</param>
/// <param name="Flags">Additional metadata about the property.</param>
/// <param name="Display">Display meta for the property in the editor.</param>
/// <param name="Default">The value used when the property isn't set, unless it's required.</param>
/// <param name="ConstraintType">For type properties, the generic parameter that the chosen type must satisfy.</param>
/// <param name="Attributes">Custom .NET attributes for the property, useful for .NET interop.</param>
public record PropertyDefinition( string Name, Type Type,
	PropertyFlags Flags, DisplayInfo Display,
	object? Default = null, Type? ConstraintType = null,
	IReadOnlyCollection<Attribute>? Attributes = null ) : IParameterDefinition
{
	/// <summary>
	/// Must this property be set?
	/// </summary>
	public bool IsRequired => Flags.HasFlag( PropertyFlags.Required );

	/// <summary>
	/// Signals that the property was missing and may have unexpected behaviour.
	/// </summary>
	public bool IsMissing => Flags.HasFlag( PropertyFlags.Missing );

	/// <summary>
	/// Should the default value be serialized when the property isn't set?
	/// </summary>
	public bool AlwaysSerialize => Flags.HasFlag( PropertyFlags.AlwaysSerialize );

	/// <summary>
	/// Creates a property definition showing that the property is missing and may have unexpected behaviour.
	/// </summary>
	/// <param name="name">The name of the property.</param>
	public static PropertyDefinition Missing( string name )
	{
		return new PropertyDefinition( name, typeof( object ), PropertyFlags.Missing, new DisplayInfo( "Missing" ) );
	}

	/// <summary>
	/// Gets the value of this property from a node's <paramref name="properties"/>. A value that isn't set
	/// (or is <see langword="null"/>) falls back to <see cref="Default"/>, unless the property is required.
	/// </summary>
	/// <returns><see langword="false"/> if a required value is missing, or the value isn't a <typeparamref name="T"/>.</returns>
	public bool TryGetValue<T>( IReadOnlyDictionary<string, object?> properties, out T value )
	{
		var obj = properties.GetValueOrDefault( Name );

		if ( obj is null && !IsRequired )
			obj = Default;

		if ( obj is T typed )
		{
			value = typed;
			return true;
		}

		value = default!;
		return obj is null && !IsRequired;
	}

	/// <inheritdoc cref="TryGetValue{T}"/>
	/// <exception cref="Exception">A required value is missing, or the value isn't a <typeparamref name="T"/>.</exception>
	public T GetValue<T>( IReadOnlyDictionary<string, object?> properties )
	{
		return TryGetValue<T>( properties, out var value ) ? value : throw new Exception( $"Missing value for property '{Name}'." );
	}

	/// <inheritdoc cref="TryGetValue{T}"/>
	public T? GetValueOrDefault<T>( IReadOnlyDictionary<string, object?> properties )
	{
		return TryGetValue<T>( properties, out var value ) ? value : default;
	}
}

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Facepunch.ActionGraphs;

/// <summary>
/// Data for defining a graph action input.
/// </summary>
/// <param name="Name">The name of the input. This input can also refer to resources.</param>
/// <param name="Type">The expected value type of the input.</param>
/// <param name="Display">Display meta for the input in the editor.</param>
/// <param name="Flags">Additional metadata about the input.</param>
/// <param name="Default">The default value of the input. If set, the input is no longer required.</param>
/// <param name="Attributes">Custom .NET attributes for the input, useful for .NET interop.</param>
[JsonConverter( typeof( InputDefinitionConverter ) )]
public record InputDefinition( string Name, Type Type,
	InputFlags Flags, DisplayInfo Display,
	IReadOnlySet<string>? UsedBy = null, object? Default = null,
	IReadOnlyCollection<Attribute>? Attributes = null ) : IParameterDefinition
{
	/// <summary>
	/// Is this input definition a signal input?
	/// </summary>
	public bool IsSignal => Type == typeof( Signal );

	/// <summary>
	/// Is this input definition the primary signal input?
	/// </summary>
	public bool IsPrimarySignal => IsSignal && Flags.HasFlag( InputFlags.Primary );

	/// <summary>
	/// Is this input type an array?
	/// </summary>
	public bool IsArray => Type.IsArray;

	/// <summary>
	/// The value type of the input, taking arrays into account.
	/// If the type is an array, this is the element type instead.
	/// </summary>
	public Type ElementType => Type.IsArray ? Type.GetElementType()! : Type;

	/// <summary>
	/// Is this input required to be linked to an output or resource?
	/// </summary>
	public bool IsRequired => Flags.HasFlag( InputFlags.Required );

	/// <summary>
	/// Signals that the input was missing and may have unexpected behaviour.
	/// </summary>
	public bool IsMissing => Flags.HasFlag( InputFlags.Missing );

	/// <summary>
	/// Signals that the input is not accessed in the execution triggered by a signal connection.
	/// </summary>
	public bool IsNotAlwaysAccessed => Flags.HasFlag( InputFlags.NotAlwaysAccessed );

	/// <summary>
	/// Signals that the input should be named "Target", which is typically done to make it the primary input.
	/// </summary>
	public bool IsTarget => Flags.HasFlag( InputFlags.Target );

	/// <summary>
	/// Signals that the input value should retain caching behaviour, preventing it from being hot loaded.
	/// </summary>
	public bool AllowCaching => !Flags.HasFlag( InputFlags.NoCaching );

	/// <summary>
	/// Constructs an action graph input definition for a primary signal input.
	/// </summary>
	/// <param name="title">The name of the input that the user sees.</param>
	/// <param name="description">The description of the input that the user sees.</param>
	/// <returns>A new primary signal input definition.</returns>
	public static InputDefinition PrimarySignal( string title = "Run",
		string description = "Triggers the execution of this node." )
	{
		// Primary with no Required flag, so Serialize stores neither a type nor a default for it.
		return new InputDefinition( "_signal", typeof( Signal ), InputFlags.Primary,
			new DisplayInfo( title, description ) );
	}

	/// <summary>
	/// Constructs an action graph input definition for a typical signal input.
	/// </summary>
	/// <param name="name">The name of the input pin.</param>
	/// <param name="title">The user-facing name of the pin. If not set, this will be the same as the name.</param>
	/// <param name="description">The description of the input that the user sees.</param>
	/// <returns>A new signal input definition.</returns>
	public static InputDefinition SecondarySignal( string name, string? title = null,
		string description = "Triggers the execution of this node." )
	{
		// A signal without Primary; title falls back to the pin name.
		return new InputDefinition( name, typeof( Signal ), InputFlags.None,
			new DisplayInfo( title ?? name, description ) );
	}
	
	/// <summary>
	/// Constructs an action graph input definition for the target object used by instance methods.
	/// </summary>
	/// <param name="type">The type of object to call the method on.</param>
	/// <param name="defaultValue">The default value for the target object input pin.</param>
	/// <param name="title">The name of the input that the user sees.</param>
	/// <param name="description">The description of the input that the user sees.</param>
	/// <returns>A new target input definition.</returns>
	public static InputDefinition Target( Type type, object? defaultValue = null, string title = "Target",
		string description = "Object to call the method on." )
	{
		// A null default cannot be told apart from no default, so passing null makes the target
		// Required.
		var flags = InputFlags.Target | (defaultValue is null ? InputFlags.Required : InputFlags.None);
		return new InputDefinition( "_target", type, flags, new DisplayInfo( title, description ), Default: defaultValue );
	}

	/// <summary>
	/// Creates an input definition showing that the input is missing and may have unexpected behaviour.
	/// <remarks>
	/// Prefer <see cref="InputFlags.Missing"/> instead.
	/// </remarks>
	/// </summary>
	/// <param name="name">The name of the input.</param>
	/// <returns>A new missing input definition.</returns>
	public static InputDefinition Missing(string name)
	{
		// Not Required, so Serialize stores it as optional with a null default of type object.
		return new InputDefinition( name, typeof(object), InputFlags.Missing, new DisplayInfo( "Missing" ) );
	}

	internal ActionGraphInputModel Serialize( JsonSerializerOptions options )
	{
		// Signal inputs store no type; Deserialize reads a null type back as Signal, so the two
		// must stay in step.
		var type = IsSignal ? null : JsonSerializer.SerializeToNode( Type, options );
		// Written as true even when Default is null, so Deserialize does not treat the input as
		// Required. Left out for required and signal inputs.
		bool? hasDefault = IsRequired || IsSignal ? null : true;
		bool? isTarget = IsTarget ? true : null;
		// An empty set is written as null, so it reads back as null rather than empty.
		var usedBy = UsedBy?.Count > 0 ? UsedBy.ToArray() : null;

		// Serialized against the declared Type rather than the runtime type of Default. A null
		// Default gives a null node, so hasDefault can be true with no stored value.
		var defaultValue = IsRequired || IsSignal ? null : JsonSerializer.SerializeToNode( Default, Type, options );

		return new ActionGraphInputModel( Name, type, hasDefault, isTarget, Display, defaultValue, usedBy );
	}

	/// <summary>
	/// Rebuilds the flags from what Serialize stored. Only Required, Target and Primary come back;
	/// Missing, NotAlwaysAccessed, NoCaching and Attributes are not stored, so they are lost on a
	/// round trip.
	/// </summary>
	internal static InputDefinition Deserialize( ActionGraphInputModel model, JsonSerializerOptions options )
	{
		var type = model.Type is null ? null : JsonSerializer.Deserialize<Type>( model.Type, options );
		// When HasDefault is absent, a stored default value alone marks the input as optional.
		bool hasDefault = model.HasDefault ?? model.DefaultValue is not null;
		bool isTarget = model.IsTarget ?? false;
		var flags = InputFlags.None;

		// A null type means a signal, and signals are never Required, whatever HasDefault says.
		if ( type is not null && !hasDefault )
			flags |= InputFlags.Required;

		if ( isTarget )
			flags |= InputFlags.Target;

		if ( model.IsPrimarySignal )
			flags |= InputFlags.Primary;

		// A missing display falls back to the name as title. A default is only read for optional
		// non-signal inputs, using the declared type.
		return new InputDefinition( model.Name, type ?? typeof( Signal ), flags, model.Display ?? new DisplayInfo( model.Name ),
			model.UsedBy?.ToImmutableHashSet(),
			hasDefault && type is not null ? model.DefaultValue is not null ? JsonSerializer.Deserialize( model.DefaultValue, type, options ) : null : null );
	}
}

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Facepunch.ActionGraphs;

/// <summary>
/// Data for defining a graph action output.
/// </summary>
/// <param name="Name">The name of the output.</param>
/// <param name="Type">The value type of the output.</param>
/// <param name="Display">Display meta for the output in the editor.</param>
/// <param name="Flags">Additional metadata about the output.</param>
/// <param name="ProvidedBy">What outputs does this output override?</param>
/// <param name="Attributes">Custom .NET attributes for the output, useful for .NET interop.</param>
[JsonConverter( typeof( OutputDefinitionConverter ) )]
public record OutputDefinition( string Name, Type Type,
	OutputFlags Flags, DisplayInfo Display,
	IReadOnlySet<string>? ProvidedBy = null,
	IReadOnlyCollection<Attribute>? Attributes = null ) : IParameterDefinition
{
	/// <summary>
	/// Signals that this output is always invoked.
	/// </summary>
	public bool IsAlwaysInvoked => Flags.HasFlag( OutputFlags.AlwaysInvoked );

	/// <summary>
	/// Is this output definition a signal output?
	/// </summary>
	public bool IsSignal => Type == typeof( Signal );

	/// <summary>
	/// Is this output definition the primary signal output?
	/// </summary>
	public bool IsPrimarySignal => IsSignal && Flags.HasFlag( OutputFlags.Primary );

	/// <summary>
	/// Is the output just for editor purposes, and should not be awaited?
	/// </summary>
	public bool IsNotAwaited => IsSignal && Flags.HasFlag( OutputFlags.NotAwaited );

	/// <summary>
	/// Signals that the output is missing and may have unexpected behaviour.
	/// </summary>
	public bool IsMissing => Flags.HasFlag( OutputFlags.Missing );

	/// <summary>
	/// Outputs are never required.
	/// </summary>
	public bool IsRequired => false;

	/// <summary>
	/// Constructs an action graph output definition for a primary signal output.
	/// </summary>
	/// <param name="title">The name of the output that the user sees.</param>
	/// <param name="description">The description of the output that the user sees.</param>
	/// <returns>A new primary signal output definition.</returns>
	public static OutputDefinition PrimarySignal( string title = "Done",
		string description = "Fires when this node has finished executing." )
	{
		// Primary so that IsProvidedBy can fall back to it for outputs without ProvidedBy.
		return new OutputDefinition( "_signal", typeof( Signal ), OutputFlags.Primary,
			new DisplayInfo( title, description ) );
	}

	/// <summary>
	/// Constructs an action graph output definition for a typical signal output.
	/// </summary>
	/// <param name="name">The name of the output pin.</param>
	/// <param name="title">The user-facing name of the pin. If not set, this will be the same as the name.</param>
	/// <param name="description">The description of the output that the user sees.</param>
	/// <returns>A new signal output definition.</returns>
	public static OutputDefinition SecondarySignal( string name, string? title = null,
		string description = "Fires when this node has finished executing.", bool isNotAwaited = false )
	{
		// NotAwaited only has an effect on signals, which this always is.
		return new OutputDefinition( name, typeof( Signal ),
			isNotAwaited ? OutputFlags.NotAwaited : OutputFlags.None, new DisplayInfo( title ?? name, description ) );
	}
	
	/// <summary>
	/// Creates an output definition showing that the output is missing and may have unexpected behaviour.
	/// <remarks>
	/// Prefer <see cref="OutputFlags.Missing"/> instead.
	/// </remarks>
	/// </summary>
	/// <param name="name">The name of the output.</param>
	/// <returns>A new missing output definition.</returns>
	public static OutputDefinition Missing(string name)
	{
		// Typed as object rather than Signal, so it is not a signal and Serialize stores its type.
		return new OutputDefinition( name, typeof(object), OutputFlags.Missing, new DisplayInfo("Missing") );
	}

	/// <summary>
	/// Only name, type, display and providers are stored. AlwaysInvoked, NotAwaited, Missing and
	/// Attributes do not survive a round trip.
	/// </summary>
	internal ActionGraphOutputModel Serialize( JsonSerializerOptions options )
	{
		// Signal outputs store no type; Deserialize reads a null type back as Signal.
		var type = IsSignal ? null : JsonSerializer.SerializeToNode( Type, options );
		var providedBy = ProvidedBy?.Count > 0 ? ProvidedBy.ToArray() : null;

		return new ActionGraphOutputModel( Name, type, Display, providedBy );
	}

	internal static OutputDefinition Deserialize( ActionGraphOutputModel model, JsonSerializerOptions options )
	{
		var type = model.Type is null ? null : JsonSerializer.Deserialize<Type>( model.Type, options );
		// Primary is the only flag rebuilt, taken from the model's IsPrimarySignal.
		var flags = model.IsPrimarySignal ? OutputFlags.Primary : OutputFlags.None;

		return new OutputDefinition( model.Name, type ?? typeof( Signal ), flags,
			model.Display ?? new DisplayInfo( model.Name ), model.ProvidedBy?.ToImmutableHashSet() );
	}

	/// <summary>
	/// Determines if this output is provided by another output.
	/// </summary>
	/// <param name="outputDef">The other output definition.</param>
	public bool IsProvidedBy( OutputDefinition outputDef )
	{
		// An output is never provided by itself, and only signal outputs can provide it. With
		// ProvidedBy null, any primary signal output does. For example, "Value" with no ProvidedBy
		// is provided by "_signal" marked Primary. A non-null empty set matches nothing, but
		// Serialize writes it as null, so after a round trip it falls back to the primary signal.
		return outputDef.Name != Name && outputDef.IsSignal && (ProvidedBy?.Contains( outputDef.Name ) ?? outputDef.IsPrimarySignal);
	}
}

using System.Collections.Immutable;

namespace Facepunch.ActionGraphs;

/// <summary>
/// What a node definition knows about a node when binding it: its property values, and the
/// types linked to its inputs and outputs.
/// </summary>
/// <param name="ActionGraph">The graph containing the node, if any.</param>
/// <param name="Properties">Every property of the node, by name, with its value (which may be <see langword="null"/>).</param>
/// <param name="InputTypes">Linked inputs, by name, with the type of the linked value. <see cref="Null"/> for a constant <see langword="null"/>.</param>
/// <param name="OutputTypes">Linked outputs, by name, with the type of the input they're linked to.</param>
/// <param name="IsNested">Does the node have a parent node?</param>
public record struct BindingSurface( ActionGraph? ActionGraph,
	IReadOnlyDictionary<string, object?> Properties,
	IReadOnlyDictionary<string, Type?> InputTypes,
	IReadOnlyDictionary<string, Type?> OutputTypes,
	bool IsNested = false )
{
	/// <summary>
	/// A surface with nothing known, which gives a definition's default binding.
	/// </summary>
	public static BindingSurface Empty { get; } = new( null, ImmutableDictionary<string, object?>.Empty,
		ImmutableDictionary<string, Type?>.Empty, ImmutableDictionary<string, Type?>.Empty );

	/// <summary>
	/// The surface of <paramref name="node"/> as it's currently linked.
	/// </summary>
	public static BindingSurface FromNode( Node node )
	{
		return FromNodeDeserializationSafe( node ) with
		{
			InputTypes = node.Inputs.Values
				.Where( x => x.IsLinked )
				.ToDictionary( x => x.Name, x => IsNullConstant( x ) ? typeof( Null ) : x.SourceType ),
			OutputTypes = node.Outputs.Values
				.Where( x => x.IsLinked )
				.ToDictionary( x => x.Name, x => x.Links.First() is var link && link.IsArrayElement
					? link.Target.ElementType
					: link.Target.Type )
		};
	}

	/// <summary>
	/// The surface of <paramref name="node"/> from its properties only, which are known before any link
	/// is loaded. Property values are serialized with the types this surface binds to.
	/// </summary>
	public static BindingSurface FromNodeDeserializationSafe( Node node )
	{
		return Empty with
		{
			ActionGraph = node.ActionGraph,
			Properties = node.Properties.ToDictionary( x => x.Key, x => x.Value.Value ),
			IsNested = node.Parent is not null
		};
	}

	private static bool IsNullConstant( Node.Input input )
	{
		return input.Link?.Source.Node is { } source
			&& source.Definition == source.NodeLibrary.Constant
			&& source.Properties.Value.Value is null;
	}
}

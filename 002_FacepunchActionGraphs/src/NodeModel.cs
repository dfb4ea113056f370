using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Facepunch.ActionGraphs;

/// <summary>
/// JSON representation of a node in an <see cref="ActionGraph"/>.
/// </summary>
/// <param name="Id">Unique ID for this node.</param>
/// <param name="Type">Type identifier of the node.</param>
/// <param name="ParentId">If parented, the ID of the parent node.</param>
/// <param name="Properties">Serializable properties for the node.</param>
/// <param name="UserData">Arbitrary user data for the node.</param>
internal record NodeModel( int Id, string Type, int? ParentId = null, JsonObject Properties = null, JsonObject UserData = null )
{
	/// <summary>
	/// Create a copy of this node with an updated Id and ParentId.
	/// </summary>
	/// <param name="idMap">A mapping of old Id to new Id.</param>
	public NodeModel Remapped( IReadOnlyDictionary<int, int> idMap )
	{
		// Id must be a key in idMap. The copy shares this node's Properties and UserData objects.
		var copy = this with { Id = idMap[Id] };
		// A null ParentId stays null; otherwise the parent must also be in idMap, or the indexer
		// throws KeyNotFoundException.
		copy = copy with { ParentId = ParentId == null ? null : idMap[ParentId.Value] };
		return copy;
	}
}

/*
 * Record of a graph input's name, JSON type node, default and display data; an untyped input named
 * "_signal" counts as the primary signal.
 */
using System.Text.Json.Nodes;

namespace Facepunch.ActionGraphs;

internal record ActionGraphInputModel( string Name, JsonNode Type, bool? HasDefault = null, bool? IsTarget = null, DisplayInfo Display = null, JsonNode DefaultValue = null, IReadOnlyCollection<string> UsedBy = null )
{
	public bool IsPrimarySignal => Type is null && Name == "_signal";
}

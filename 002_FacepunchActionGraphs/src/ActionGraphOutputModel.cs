/*
 * Record of a graph output's name, JSON type node and providers; an untyped output named "_signal"
 * counts as the primary signal.
 */
using System.Text.Json.Nodes;

namespace Facepunch.ActionGraphs;

internal record ActionGraphOutputModel( string Name, JsonNode Type, DisplayInfo Display = null, IReadOnlyCollection<string> ProvidedBy = null )
{
	public bool IsPrimarySignal => Type is null && Name == "_signal";
}

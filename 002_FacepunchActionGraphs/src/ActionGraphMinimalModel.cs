/*
 * Binds JSON metadata keys prefixed with two underscores to typed properties of a positional
 * record.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Facepunch.ActionGraphs;

/// <summary>
/// Only Version is required; Defaults holds raw JsonNode values and has no renamed key.
/// </summary>
internal record ActionGraphMinimalModel(
	[property: JsonPropertyName( "__version" )] int Version,
	[property: JsonPropertyName( "__guid" )] Guid? Guid = null,
	[property: JsonPropertyName( "__ref" )] Guid? RefGuid = null,
	[property: JsonPropertyName( "__changeId" )] int? ChangeId = null,
	IReadOnlyDictionary<string, JsonNode>? Defaults = null );

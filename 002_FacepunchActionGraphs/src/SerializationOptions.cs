/*
 * Bundles optional serialization settings into an immutable record whose parameters default to
 * null or false.
 */
namespace Facepunch.ActionGraphs;

public record SerializationOptions(
	InputDefinition? ImpliedTarget = null,
	IActionGraphCache? Cache = null,
	ISourceLocation? SourceLocation = null,
	IReadOnlyDictionary<Guid, Guid>? GuidMap = null,
	bool WriteCacheReferences = false,
	bool ForceUpdateCached = false,
	bool MakeGuidsUnique = false
)
{
	/// <summary>
	/// A single shared instance with every setting left at its default.
	/// </summary>
	public static SerializationOptions Empty { get; } = new();
}

namespace Facepunch.ActionGraphs;

/// <summary>
/// JSON representation of a link to a node input, see <see cref="LinkModelConverter"/>.
/// </summary>
internal abstract record LinkModel( int DstId, string DstName, int? DstIndex );

/// <summary>
/// A link from the output <paramref name="SrcName"/> of node <paramref name="SrcId"/>.
/// </summary>
internal record OutputLinkModel( int SrcId, string SrcName, int DstId, string DstName, int? DstIndex = null )
	: LinkModel( DstId, DstName, DstIndex );

/// <summary>
/// A link from the graph variable named <paramref name="Variable"/>.
/// </summary>
internal record VariableLinkModel( string Variable, int DstId, string DstName, int? DstIndex = null )
	: LinkModel( DstId, DstName, DstIndex );

/// <summary>
/// A link from a constant <paramref name="Value"/>, held by the child constant node <paramref name="Id"/>.
/// </summary>
internal record ConstantLinkModel( int? Id, JsonNode? Value, int DstId, string DstName, int? DstIndex = null )
	: LinkModel( DstId, DstName, DstIndex );

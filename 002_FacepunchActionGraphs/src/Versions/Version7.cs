namespace Facepunch.ActionGraphs.Versions;
#region Version 7 to 8

internal static class Version7
{
	[VersionUpgrader( 7 )]
	public static JsonObject Upgrade( JsonObject model, NodeLibrary nodeLibrary, JsonSerializerOptions options )
	{
		// We need to initialize in order to Add because we'll get a null since all are Optional<> sets now
		// Also even if one does exist but the other does not, so we need to initialize them anyway

		model["Links"] ??= new JsonArray();
		model["Nodes"] ??= new JsonArray();

		var links = model["Links"]!.AsArray();
		var linkList = links.Deserialize<IReadOnlyList<LinkModel>>( options )!;

		if ( linkList.Any( x => x.SrcName == "_signal" || x.DstName == "_signal" ) )
		{
			return model;
		}

		var nodes = model["Nodes"]!.AsArray();
		var nodeList = nodes.Deserialize<IReadOnlyList<NodeModel>>( options )!;

		var input = nodeList.FirstOrDefault( x => x.Type == "input" );
		var output = nodeList.FirstOrDefault( x => x.Type == "output" && x.Properties?["_name"] is null );

		var nextId = nodeList.Select( x => x.Id ).DefaultIfEmpty( -1 ).Max();

		// Create the Input and Output node if it doesn't exist

		if ( input is null )
		{
			input = new NodeModel( ++nextId, "input", null );
			nodes.Add( JsonSerializer.SerializeToNode( input, options ) );
		}

		if ( output is null )
		{
			output = new NodeModel( ++nextId, "output", null );
			nodes.Add( JsonSerializer.SerializeToNode( output, options ) );
		}

		// Adding _signal link

		var link = new LinkModel( input.Id, "_signal", output.Id, "_signal", default );
		links.Add( JsonSerializer.SerializeToNode( link ) );

		return model;
	}

	private record NodeModel( int Id, string Type, JsonObject Properties );
	private record LinkModel( int? SrcId, string SrcName, int DstId, string DstName, int? DstIndex );
}
#endregion

/*
 * Upgrades a graph model to version 3. Node types field.get and field.set are renamed to
 * property.get and property.set. Links that read a dotted output such as "pos.x" are then rerouted
 * through new property.get child nodes, which read the part after the dot from the output before
 * it. Links that share a source node and a dotted name share one leaf. New nodes and links are
 * appended to the existing JSON arrays, and the original links are rewritten by index.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Facepunch.ActionGraphs.Versions;

/// <summary>
/// This version replaces 
/// * `field.set`/`field.get` with `property.set`, `property.get`
/// * expanded outputs with leaf nodes.
/// </summary>
internal static class Version3
{
	[VersionUpgrader(3)]
	public static JsonObject Upgrade( JsonObject model, NodeLibrary nodeLibrary, JsonSerializerOptions options )
	{
		model = Helpers.ReplaceNodeTypes( model, options, new Dictionary<string, string>
		{
			["field.get"] = "property.get",
			["field.set"] = "property.set",
		} );

		model = ReplaceExpandedOutputsWithChildNodes( model, nodeLibrary, options );

		return model;
	}

	static JsonObject ReplaceExpandedOutputsWithChildNodes( JsonObject model, NodeLibrary nodeLibrary, JsonSerializerOptions options )
	{
		if ( model["Nodes"] is not JsonArray nodes )
		{
			return model;
		}

		if ( model["Links"] is not JsonArray links )
		{
			return model;
		}

		if ( JsonSerializer.Deserialize<List<Version2.NodeModel>>( nodes, options ) is not { } nodeModels )
		{
			return model;
		}

		// Duplicate node Ids make ToDictionary throw.
		if ( nodeModels.ToDictionary( x => x.Id, x => x ) is not { } nodesById )
		{
			return model;
		}

		if ( JsonSerializer.Deserialize<List<Version2.LinkModel>>( links, options ) is not { } linkModels )
		{
			return model;
		}

		// it's probably not great to assume we live here.
		// furthermore, this really doesn't seem extensibile.
		{
			// New ids start one past the largest existing id, or at 1 when there are no nodes.
			int nextId = nodesById.Select( x => x.Key ).DefaultIfEmpty().Max() + 1;
			Dictionary<(int TargetId, string OutputName), int> nodeIdsByTargetOutput = [];

			// The bound is the deserialized count, so links appended below are never revisited and
			// indices still match the original entries.
			for ( int index = 0; index < linkModels.Count; index++ )
			{
				Version2.LinkModel link = linkModels[index];

				if ( link.SrcId is not { } srcId || link.SrcName is null )
				{
					continue;
				}

				if ( link.SrcName.IndexOf( '.' ) == -1 )
				{
					continue;
				}

				if ( !nodesById.TryGetValue( srcId, out var srcNode ) )
				{
					continue;
				}

				// A dotted name that the source type really declares as an output is kept. An
				// unknown type gives no definition, so its link is expanded.
				var def = nodeLibrary.Get( srcNode.Type );
				var output = def
					?.Bind( BindingSurface.Empty )
					.Outputs
					.FirstOrDefault( x => x.Name == link.SrcName );

				if ( output is not null )
				{
					continue;
				}

				var fromNode = link.SrcName.Substring( 0, link.SrcName.IndexOf( '.' ) );
				// Splits at the first dot, so "a.b.c" gives "a" and "b.c".
				var fromOutput = link.SrcName.Substring( link.SrcName.IndexOf( '.' ) + 1, link.SrcName.Length - link.SrcName.IndexOf( '.' ) - 1 );

				if ( !nodeIdsByTargetOutput.TryGetValue( (srcId, link.SrcName), out var leafSrcId ) )
				{
					leafSrcId = nextId++;

					nodes.Add( new JsonObject
					{
						["Id"] = leafSrcId,
						["Type"] = "property.get",
						["ParentId"] = srcId,
						["Properties"] = new JsonObject
						{
							["_name"] = fromOutput
						}
					} );

					links.Add( new JsonObject
					{
						["SrcId"] = srcId,
						["SrcName"] = fromNode,
						["DstId"] = leafSrcId,
						["DstName"] = "target"
					} );

					nodeIdsByTargetOutput.Add( (srcId, link.SrcName), leafSrcId );
				}

				// Example: node 7's output "pos.x" with max id 12 creates leaf 13 and links 7.pos
				// to 13.target. This link then becomes 13._result to the same destination.
				links[index] = new JsonObject
				{
					["SrcId"] = leafSrcId,
					["SrcName"] = "_result",
					["DstId"] = link.DstId,
					["DstName"] = link.DstName,
					["DstIndex"] = link.DstIndex
				};
			}

			return model;
		}
	}
}

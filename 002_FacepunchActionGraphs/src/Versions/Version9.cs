/*
 * Rewrites a version-9 graph model so that each "any" or "all" node gets one numbered body output
 * per target instead of a single shared "body" output. Node and link lookups are built once up
 * front. FindOutput follows body links through "nop" pass-through nodes. The dispatch loop then
 * deletes those nops and re-sources the links beyond them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Facepunch.ActionGraphs.Versions;

internal static class Version9
{
	private record LinkModel( int? SrcId, string SrcName, int DstId, string DstName );

	[VersionUpgrader( 9 )]
	public static JsonObject Upgrade( JsonObject model, NodeLibrary nodeLibrary, JsonSerializerOptions options )
	{
		return UpgradeDispatchNodes( model, nodeLibrary, options );
	}

	private static JsonObject UpgradeDispatchNodes( JsonObject model, NodeLibrary nodeLibrary, JsonSerializerOptions options )
	{
		model["Links"] ??= new JsonArray();
		model["Nodes"] ??= new JsonArray();

		var links = model["Links"].AsArray();
		var nodes = model["Nodes"].AsArray();
		// Nodes without an "Id" are left out, so links pointing at them resolve to null and are
		// skipped below.
		var nodesFromId = nodes.Select( x => (Id: x?["Id"]?.GetValue<int>(), Obj: x) )
			.Where( x => x.Id.HasValue )
			.ToDictionary( x => x.Id.Value, x => x.Obj.AsObject() );
		// Links lacking a source id or source name are dropped here, because only complete sources
		// can be grouped by output.
		var linksFromOutput = links.Select( x => (Obj: x, Link: x.Deserialize<LinkModel>( options )) )
			.Where( x => x.Link?.SrcId is not null && x.Link.SrcName is not null )
			.GroupBy( x => (x.Link.SrcId.Value, x.Link.SrcName), x => x )
			.ToDictionary( x => x.Key, x => x.Select( y => (Obj: y.Obj.AsObject(), Link: y.Link) ).ToList() );

		IEnumerable<(JsonObject Obj, LinkModel Link)> FindOutput( int srcId, string srcName )
		{
			if ( !linksFromOutput.TryGetValue( (srcId, srcName), out var links ) )
			{
				return [];
			}

			// A link into a nop's "in" is returned together with everything reachable from that
			// nop's "out", so chains of nops flatten into one sequence.
			return links.SelectMany<(JsonObject Obj, LinkModel Link), (JsonObject Obj, LinkModel Link)>( x =>
			{
				// Remove nops
				if ( x.Link.DstName == "in" && nodesFromId.GetValueOrDefault( x.Link.DstId )?["Type"]?.GetValue<string>() == "nop" )
				{
					var results = new List<(JsonObject Obj, LinkModel Link)> { x };
					results.AddRange( FindOutput( x.Link.DstId, "out" ) );
					return results;
				}

				return [x];
			} );
		}

		IEnumerable<JsonObject> GetDispatchNodes( JsonArray nodesArray )
		{
			return nodesArray.Where( x => x?["Type"]?.GetValue<string>() is "any" or "all" )
				.Select( x => x.AsObject() );
		}

		// The array is materialised first because the loop removes entries from the same nodes
		// array.
		var dispatchNodes = GetDispatchNodes( nodes ).ToArray();

		foreach ( var node in dispatchNodes )
		{
			var nodeId = node["Id"].GetValue<int>();
			var bodyLinks = FindOutput( nodeId, "body" ).ToArray();

			var count = 0;

			foreach ( var (obj, link) in bodyLinks )
			{
				var dstNode = nodesFromId.GetValueOrDefault( link.DstId );

				if ( dstNode is null )
				{
					continue;
				}

				// Inline nops on the other side
				if ( dstNode["Type"]?.GetValue<string>() is "nop" )
				{
					links.Remove( obj );
					nodes.Remove( dstNode );
					nodesFromId.Remove( link.DstId );
					continue;
				}

				// Example: body→nop, nop.out→A and nop.out→B; the nop link is removed, A's link
				// becomes "body.0", B's becomes "body.1", and count ends at 2.
				obj["SrcId"] = nodeId;
				obj["SrcName"] = $"body.{count++}";
			}

			(node["Properties"] ??= new JsonObject())["count"] = count;
		}

		return model;
	}
}

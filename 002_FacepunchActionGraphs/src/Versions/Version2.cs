/*
 * Upgrades a version-1 graph model to the link format. Compact array links become link objects,
 * and each node's Inputs map becomes variable or constant links in the Links array. Integer
 * variable references in node Properties are then replaced by variable names. The property pass
 * runs last because it strips the variable Ids that both passes use to look up names.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Facepunch.ActionGraphs.Nodes;

namespace Facepunch.ActionGraphs.Versions;

/// <summary>
/// Implements the "link format" change.
/// Basically, explicit Link entries are now used in place of embedded object references / variable indices.
/// </summary>
internal static class Version2
{
	[VersionUpgrader( 2 )]
	public static JsonObject Upgrade( JsonObject model, NodeLibrary nodeLibrary, JsonSerializerOptions options )
	{
		model = UpgradeLinkFormat( model, nodeLibrary, options );
		model = UpgradePropertyVariableReferences( model, nodeLibrary, options );

		return model;
	}

	private static JsonObject UpgradeLinkFormat( JsonObject model, NodeLibrary nodeLibrary, JsonSerializerOptions options )
	{
		// A model without a Nodes array is returned unchanged, and no Links array is created for
		// it.
		if ( model["Nodes"]?.AsArray() is not { } nodes )
		{
			return model;
		}

		var links = model["Links"]?.AsArray();

		if ( links is null )
		{
			model["Links"] = links = new JsonArray();
		}

		for ( var i = 0; i < links.Count; ++i )
		{
			if ( links[i] is not JsonArray array )
			{
				continue;
			}

			// An array-form link holds four positional entries plus an optional fifth integer;
			// links that are already objects fail the check above and are left as they are.
			links[i] = JsonSerializer.SerializeToNode( new OutputLinkModel( array[0].GetValue<int>(),
				array[1].GetValue<string>(), array[2].GetValue<int>(), array[3].GetValue<string>(),
				array.Count >= 5 ? array[4].GetValue<int>() : null ), options );
		}

		var variables = JsonSerializer.Deserialize<Version1.VariableModel[]>( model["Variables"] ) ?? [];
		var variableNames = variables.ToDictionary( x => x.Id, x => x.Name );

		foreach ( var it in nodes )
		{
			if ( it?["Inputs"] is not JsonObject inputs )
			{
				continue;
			}

			// A node without an Id gets links whose destination id is 0.
			var dstId = it["Id"]?.GetValue<int>() ?? 0;

			foreach ( var (name, node) in inputs )
			{
				// An input such as {"$var": 5} becomes a link from the variable with Id 5, by
				// name, and an id missing from Variables throws. Any other value is kept verbatim
				// as a constant link.
				if ( node is JsonObject varObject && varObject["$var"]?.GetValue<int>() is { } variableId )
				{
					links.Add( JsonSerializer.SerializeToNode( new VariableLinkModel( variableNames[variableId], dstId, name ), options ) );
				}
				else
				{
					links.Add( JsonSerializer.SerializeToNode( new ConstantLinkModel( null, node, dstId, name ), options ) );
				}
			}

			// Inputs is dropped once its entries live in Links.
			it.AsObject().Remove( "Inputs" );
		}


		return model;
	}

	private static JsonObject UpgradePropertyVariableReferences( JsonObject model, NodeLibrary nodeLibrary, JsonSerializerOptions options )
	{
		if ( model["Nodes"]?.AsArray() is not { } nodes )
		{
			return model;
		}

		if ( model["Variables"]?.AsArray() is not { } variables )
		{
			return model;
		}

		var variableNames = (
			JsonSerializer
				.Deserialize<Version1.VariableModel[]>( variables ) ?? []
		).ToDictionary( x => x.Id, x => x.Name );

		foreach ( var it in nodes )
		{
			if ( it?["Properties"] is not JsonObject properties )
			{
				continue;
			}

			// Only an integer var property is rewritten.
			if ( properties["var"]?.GetValue<int>() is not { } variableId )
			{
				continue;
			}

			properties["var"] = variableNames[variableId];
		}

		// Ids are removed only after every reference has been mapped to a name.
		foreach ( var variable in variables.OfType<JsonObject>() )
		{
			variable.Remove( "Id" );
		}

		return model;
	}

	public record NodeModel( int Id, string Type );

	public record LinkModel( int DstId, string DstName, int? SrcId = null, string? SrcName = null, int? DstIndex = null );
}

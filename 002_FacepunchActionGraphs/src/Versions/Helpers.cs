using System.Text.Json;
using System.Text.Json.Nodes;

namespace Facepunch.ActionGraphs.Versions;

internal static class Helpers
{
	/// <summary>
	/// Replaces node types in the action graph model based on a dictionary of type replacements.
	/// </summary>
	public static JsonObject ReplaceNodeTypes( JsonObject model,
		JsonSerializerOptions options,
		IReadOnlyDictionary<string, string> typeReplacements )
	{
		if ( model["Nodes"] is not JsonArray nodes )
		{
			return model;
		}

		foreach ( var node in nodes.OfType<JsonObject>() )
		{
			var type = node["Type"]?.GetValue<string>();
			if ( type is null )
				continue;

			// Perform replacements

			if ( typeReplacements.TryGetValue( type, out var newType ) )
			{
				node["Type"] = newType;
			}
		}

		return model;
	}

	/// <summary>
	/// Replace property names in the action graph model.
	/// </summary>
	public static JsonObject ReplacePropertyName( JsonObject model,
		JsonSerializerOptions options,
		string oldName,
		string newName,
		params string[] nodeTypes )
	{
		if ( model["Nodes"] is not JsonArray nodes )
		{
			return model;
		}

		foreach ( var node in nodes.OfType<JsonObject>() )
		{
			// Check node type
			if ( nodeTypes.Length == 0 || nodeTypes.Contains( node["Type"]?.GetValue<string>() ) )
			{
				// Swap property name

				if ( node["Properties"] is not JsonObject { } properties )
				{
					continue;
				}

				if ( properties[oldName] is not { } value )
				{
					continue;
				}

				properties.Remove( oldName );
				properties[newName] = value;
			}
		}

		return model;
	}

	/// <summary>
	/// Replace input connection names in the action graph model.
	/// </summary>
	public static JsonObject ReplaceInputName( JsonObject model,
		JsonSerializerOptions options,
		string oldName,
		string newName,
		params string[] nodeTypes )
	{
		// Find nodes that match types
		var allNodes = model["Nodes"]?.Deserialize<NodeModel[]>( options );
		if ( allNodes is null )
		{
			return model;
		}

		var matchedIds = allNodes
			.Where( x => nodeTypes.Length == 0 || nodeTypes.Contains( x.Type ) )
			.Select( x => x.Id )
			.ToHashSet();

		// Find links for matched nodes

		if ( model["Links"] is not JsonArray links )
		{
			return model;
		}
		
		foreach ( var link in links.OfType<JsonObject>() )
		{
			if ( link["DstName"]?.GetValue<string>() != oldName )
			{
				continue;
			}

			if ( link["DstId"]?.GetValue<int>() is not { } dstId )
			{
				continue;
			}

			// Check for node match

			if ( !matchedIds.Contains( dstId ) ) continue;

			// Swap input name

			link["DstName"] = newName;
		}

		return model;
	}

	/// <summary>
	/// Replace output connection names in the action graph model.
	/// </summary>
	public static JsonObject ReplaceOutputName( JsonObject model,
		JsonSerializerOptions options,
		string oldName,
		string newName,
		params string[] nodeTypes )
	{
		// Find nodes that match types
		var allNodes = model["Nodes"]?.Deserialize<NodeModel[]>( options );
		if ( allNodes is null )
		{
			return model;
		}

		var matchedIds = allNodes
			.Where( x => nodeTypes.Length == 0 || nodeTypes.Contains( x.Type ) )
			.Select( x => x.Id )
			.ToHashSet();

		// Find links for matched nodes

		if ( model["Links"] is not JsonArray links )
		{
			return model;
		}
		
		foreach ( var link in links.OfType<JsonObject>() )
		{
			if ( link["SrcName"]?.GetValue<string>() != oldName )
			{
				continue;
			}

			if ( link["SrcId"]?.GetValue<int>() is not { } srcId )
			{
				continue;
			}

			// Check for node match

			if ( !matchedIds.Contains( srcId ) ) continue;

			// Swap output name

			link["SrcName"] = newName;
		}

		return model;
	}

	private record NodeModel( int Id, string Type );
}

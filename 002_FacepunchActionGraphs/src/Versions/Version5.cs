namespace Facepunch.ActionGraphs.Versions;
#region Version 5 to 6

internal static class Version5
{
	[VersionUpgrader( 5 )]
	public static JsonObject Upgrade( JsonObject model, NodeLibrary nodeLibrary, JsonSerializerOptions options )
	{
		if ( model["Nodes"] is not JsonArray nodes )
		{
			return model;
		}

		var kind = model["Kind"]?.Deserialize<NodeKind>( options ) ?? NodeKind.Function;

		// Create default Inputs/Outputs for Actions

		var inputs = new List<ActionGraphInputModel>();
		var outputs = new List<ActionGraphOutputModel>();

		var upgraded = false;

		IReadOnlyCollection<string> execInput = default;
		IReadOnlyCollection<string> execOutput = default;

		if ( kind == NodeKind.Action )
		{
			// The default input would be `_signal` (true)
			inputs.Add( new ActionGraphInputModel( "_signal", default, true, default, default, default, default ) );
			outputs.Add( new ActionGraphOutputModel( "_signal", default, default, default ) );

			execInput = ["_signal"];
			execOutput = ["_signal"];
		}

		// Serialize and replace Nodes "In" to "Inputs"

		var firstIn = nodes
			.FirstOrDefault( x => x?["Type"]?.GetValue<string>() == "input" ) as JsonObject;

		if ( firstIn is not null && firstIn["Properties"] is JsonObject properties )
		{
			var parameters = properties["parameters"]?.Deserialize<InputParameterModel[]>( options );

			if ( parameters is not null )
			{
				upgraded = true;
				properties.Remove( "parameters" );

				foreach ( var parameter in parameters )
				{
					// Signal should always be at the start.
					// They'll get deduplicated later since it's only one model and config.

					inputs.Add( new ActionGraphInputModel(
						parameter.Name,
						JsonSerializer.SerializeToNode( parameter.Type, options ),
						!parameter.IsRequired,
						parameter.Name == "_this",
						parameter.Display,
						parameter.Default,
						execInput
					) );
				}
			}
		}

		var firstOut = nodes
			.FirstOrDefault( x => x?["Type"]?.GetValue<string>() == "output" ) as JsonObject;

		if ( firstOut is not null && firstOut["Properties"] is JsonObject parentProp )
		{
			var parameters = parentProp["parameters"]?.Deserialize<OutputParameterModel[]>( options );

			if ( parameters is not null )
			{
				upgraded = true;
				parentProp.Remove( "parameters" );

				foreach ( var parameter in parameters )
				{
					// Signal should always be at the start.
					// They'll get deduplicated later since it's only one model and config.

					outputs.Add( new ActionGraphOutputModel(
						parameter.Name,
						JsonSerializer.SerializeToNode( parameter.Type, options ),
						parameter.Display,
						execOutput
					) );
				}
			}
		}

		if ( upgraded )
		{
			// The first Input will be the first displayed
			model["Parameters"] = JsonSerializer.SerializeToNode( new ActionGraphParametersModel( inputs, outputs ), options );
		}

		return model;
	}

	#region Nodes Parameters

	// Used to model it as how it was before

	private record InputParameterModel( string Name, Type Type, bool IsRequired, JsonNode Default, DisplayInfo Display );
	private record OutputParameterModel( string Name, Type Type, DisplayInfo Display );

	#endregion
}
#endregion

namespace Facepunch.ActionGraphs.Versions;

#region Version 6 to 7

internal static class Version6
{
	/// <summary>
	/// Handles "property" and "var" with the replacement of output naming convention change
	/// </summary>
	[VersionUpgrader( 6 )]
	public static JsonObject Upgrade( JsonObject model, NodeLibrary nodeLibrary, JsonSerializerOptions options )
	{
		model = Helpers.ReplaceOutputName( model, options, "_result", "_target", ["property.set", "var.set"] );
		model = Helpers.ReplaceNodeTypes( model, options, new Dictionary<string, string>
		{
			{ "property.get", "property" },
			{ "property.set", "property" },
			{ "var.get", "var" },
			{ "var.set", "var" }
		} );

		return model;
	}
}

#endregion

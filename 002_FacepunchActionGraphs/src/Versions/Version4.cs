using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Facepunch.ActionGraphs.Versions;

/// <summary>
/// This version adds the "_" prefix to "system" property and input names.
/// This is in preparation to assuage any possible collisions between node system properties and serialized properties.
/// </summary>
internal static class Version4
{
	[VersionUpgrader( 4 )]
	public static JsonObject Upgrade( JsonObject model, NodeLibrary nodeLibrary, JsonSerializerOptions options )
	{
		model = Helpers.ReplaceInputName( model, options, "target", "_target", ["property.get", "property.set"] );
		model = Helpers.ReplaceInputName( model, options, "value", "_value", ["property.set", "var.set"] ); // may collide with value-type `value` nodes
		model = Helpers.ReplacePropertyName( model, options, "var", "_var", ["var.get", "var.set"] );
		model = Helpers.ReplacePropertyName( model, options, "isPrimary", "_isPrimary", ["output"] );
		model = Helpers.ReplacePropertyName( model, options, "name", "_name", ["output"] );

		return model;
	}
}

/*
 * Finds every public static method in the assembly that carries a version-upgrader attribute and
 * sorts them by version. It then brings action graph JSON up to version 9, first moving the ID
 * into "__guid" and the version into "__version", then running each upgrader whose version is
 * higher than the model's. The static constructor builds this list once, before Upgrade is first
 * used. Upgrade changes the model in place and returns the same object.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Facepunch.ActionGraphs.Versions;

namespace Facepunch.ActionGraphs;

[AttributeUsage( AttributeTargets.Method )]
internal sealed class VersionUpgraderAttribute : Attribute
{
	public VersionUpgraderAttribute( int version )
	{
		Version = version;
	}

	public int Version { get; }
}

/// <summary>
/// Upgrades and normalizes action graph JSON models.
/// </summary>
internal static class ActionGraphUpgrader
{
	private static List<(int Version, VersionUpgraderDelegate Upgrader)> Upgraders { get; }

	static ActionGraphUpgrader()
	{
		Upgraders = [];

		var type = typeof( ActionGraphUpgrader );
		var types = type.Assembly.GetTypes();
		
		foreach ( var t in types )
		{
			var methods = t.GetMethods( BindingFlags.Public | BindingFlags.Static );
			
			foreach ( var method in methods )
			{
				var attribute = method.GetCustomAttribute<VersionUpgraderAttribute>();

				if ( attribute is null )
				{
					continue;
				}

				// If a marked method's signature does not match the delegate, this throws and type
				// initialization fails.
				var del = method.CreateDelegate<VersionUpgraderDelegate>();
				Upgraders.Add( ( attribute.Version, del ) );
			}
		}

		// Sorting ascending makes older upgrades run first. List.Sort is unstable, so upgraders
		// that share a version have no set order.
		Upgraders.Sort( (a, b) => a.Version - b.Version );
	}

	/// <summary>
	/// Upgrades an action graph model to the latest version.
	/// </summary>
	public static JsonObject Upgrade( JsonObject model, NodeLibrary nodeLibrary, JsonSerializerOptions options )
	{
		// Normalize the ID

		if ( model["__guid"] is null )
		{
			// The ID is taken from the first present source: UserData.__guid, then UserData.Id,
			// otherwise a new GUID.
			model["__guid"] =
				model["UserData"]?["__guid"]?.GetValue<string>()
				?? model["UserData"]?["Id"]?.GetValue<string>()
				?? Guid.NewGuid().ToString();
		}

		model["UserData"]?.AsObject().Remove( "__guid" );
		model["UserData"]?.AsObject().Remove( "Id" );

		// Normalize the version

		var version = model["__version"]?.GetValue<int>() ?? model["Version"]?.GetValue<int>() ?? 0;

		// A model at version 9 or above still gets its ID normalized, but it keeps any legacy
		// "Version" key.
		if ( version >= 9 )
		{
			return model;
		}

		foreach ( var upgrader in Upgraders )
		{
			// For example, a model at version 3 skips upgraders tagged 1 to 3 and runs those
			// tagged 4 and above.
			if ( version < upgrader.Version )
			{
				upgrader.Upgrader.Invoke( model, nodeLibrary, options );
			}
		}
		
		model.Remove( "Version" );
		model["__version"] = 9;

		return model;
	}
}

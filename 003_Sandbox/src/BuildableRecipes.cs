/*
 * Serves the material list each buildable type needs, starting from built-in defaults and
 * overriding entries from a JSON file on the mounted file system. Every query goes through
 * EnsureLoaded. It re-reads the file's CRC at most every 0.35 seconds and rebuilds the whole table
 * only when that CRC differs from the one recorded at the last build. A rebuild copies the
 * defaults, then replaces each entry whose type name parses. Resource ids are normalized and
 * duplicates summed, so lookups compare normalized ids ordinally.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;

/// <summary>
/// Ressources nécessaires pour terminer un <see cref="BuildableType"/> sur chantier.
/// </summary>
public static class BuildableRecipes {
	public readonly record struct MaterialNeed( string ResourceId, int Count );

	/// <summary>Chemin relatif à <c>Assets/</c>.</summary>
	public const string ConfigVirtualPath = "config/buildable_recipes.json";

	/// <summary>CRC du JSON : vérifié au plus souvent qu'à cette fréquence (sinon coûteux chaque frame).</summary>
	private const float HotReloadCrcIntervalSeconds = 0.35f;

	private static Dictionary<BuildableType, MaterialNeed[]> s_byType;

	private static float s_lastCrcProbeTime = float.MinValue;

	private static ulong s_probedCrc;

	/// <summary>
	/// Sentinel before the first build; afterwards it holds the CRC the current table was built
	/// from, with 0 when the file was absent.
	/// </summary>
	private static ulong s_catalogCrcAtLastBuild = ulong.MaxValue;

	private static bool s_builtOnce;

	private static void EnsureLoaded() {
		float now = Time.Now;
		// The first call always probes because s_builtOnce is false. After a probe at 1.0 s, calls
		// until 1.35 s reuse the cached s_probedCrc.
		if ( !s_builtOnce || ( now - s_lastCrcProbeTime ) >= HotReloadCrcIntervalSeconds ) {
			s_lastCrcProbeTime = now;
			var fs = FileSystem.Mounted;
			s_probedCrc = fs.FileExists( ConfigVirtualPath ) ? fs.GetCrc( ConfigVirtualPath ) : 0UL;
		}

		// A missing file probes as 0, so the table stays on defaults until the file appears with a
		// different CRC.
		if ( s_builtOnce && s_probedCrc == s_catalogCrcAtLastBuild )
			return;

		RebuildFromDiskOrDefaults( s_probedCrc );
	}

	private static void RebuildFromDiskOrDefaults( ulong crcUsed ) {
		// Each rebuild starts from a fresh copy of the defaults, so a type dropped from the file
		// falls back to its default recipe.
		s_byType = EmbeddedDefaults.ToDictionary( x => x.Key, x => x.Value );

		var fs = FileSystem.Mounted;
		var file = fs.FileExists( ConfigVirtualPath ) ? fs.ReadJsonOrDefault<BuildableRecipeFileDto>( ConfigVirtualPath, null ) : null;
		if ( file?.Buildables is { Count: > 0 } list ) {
			foreach ( var row in file.Buildables ) {
				// Rows whose type is null, blank or unknown are skipped silently.
				if ( !TryParseBuildableType( row?.Type, out var bt ) )
					continue;
				var mats = BuildMaterialsFromDto( row.Materials );
				if ( mats != null )
					s_byType[ bt ] = mats;
			}
		}

		s_catalogCrcAtLastBuild = crcUsed;
		s_builtOnce = true;
	}

	/// <summary>
	/// A null list yields an empty array, which makes that type need nothing.
	/// </summary>
	private static MaterialNeed[] BuildMaterialsFromDto( List<BuildableRecipeMaterialDto> rows ) {
		if ( rows == null )
			return Array.Empty<MaterialNeed>();

		// Rows plank 2, stick 1, plank 3 become [plank 5, stick 1], ordered by first appearance.
		var merged = new Dictionary<string, int>( StringComparer.Ordinal );
		var order = new List<string>();

		foreach ( var m in rows ) {
			// Counts of zero or less are dropped; a row without "count" keeps 1 from the property
			// initializer.
			if ( m == null || string.IsNullOrWhiteSpace( m.ResourceId ) || m.Count <= 0 )
				continue;
			var id = GameItemCatalog.NormalizeResourceId( m.ResourceId.Trim() );
			if ( string.IsNullOrEmpty( id ) )
				continue;
			if ( !merged.ContainsKey( id ) )
				order.Add( id );
			merged[ id ] = merged.TryGetValue( id, out var prev ) ? prev + m.Count : m.Count;
		}

		return order.Select( id => new MaterialNeed( id, merged[ id ] ) ).ToArray();
	}

	private static bool TryParseBuildableType( string raw, out BuildableType type ) {
		// Cube is only a placeholder output when parsing fails.
		type = BuildableType.Cube;
		if ( string.IsNullOrWhiteSpace( raw ) )
			return false;
		var trimmed = raw.Trim();
		// "metal_furnace" or "metal-furnace" becomes "metalfurnace", which matches MetalFurnace
		// case-insensitively.
		var noUnderscore = trimmed.Replace( "_", "", StringComparison.Ordinal ).Replace( "-", "", StringComparison.Ordinal );

		foreach ( var t in Enum.GetValues<BuildableType>() ) {
			var name = t.ToString();
			if ( string.Equals( name, trimmed, StringComparison.OrdinalIgnoreCase )
				|| string.Equals( name, noUnderscore, StringComparison.OrdinalIgnoreCase ) ) {
				type = t;
				return true;
			}
		}

		return false;
	}

	public static IReadOnlyList<MaterialNeed> GetMaterials( BuildableType t ) {
		EnsureLoaded();
		// A type with neither a default nor a file entry gets an empty list.
		return s_byType.TryGetValue( t, out var arr ) ? arr : Array.Empty<MaterialNeed>();
	}

	public static bool RecipeUsesResource( BuildableType t, string resourceId ) {
		var id = GameItemCatalog.NormalizeResourceId( resourceId?.Trim() ?? "" );
		if ( string.IsNullOrEmpty( id ) )
			return false;
		foreach ( var need in GetMaterials( t ) ) {
			if ( string.Equals( need.ResourceId, id, StringComparison.Ordinal ) )
				return true;
		}

		return false;
	}

	public static int GetRequiredCount( BuildableType t, string resourceId ) {
		// An empty or null id matches no stored entry, so the result is 0.
		var id = GameItemCatalog.NormalizeResourceId( resourceId?.Trim() ?? "" );
		foreach ( var need in GetMaterials( t ) ) {
			if ( string.Equals( need.ResourceId, id, StringComparison.Ordinal ) )
				return need.Count;
		}

		return 0;
	}

	private static readonly MaterialNeed[] SawmillNeeds = {
		new( "plank", 2 ),
		new( "stick", 4 ),
		new( "pierre", 2 ),
	};

	private static readonly MaterialNeed[] WoodenChestNeeds = {
		new( "plank", 1 ),
		new( "stick", 2 ),
		new( "pierre", 1 ),
	};

	private static readonly MaterialNeed[] WorkbenchNeeds = {
		new( "plank", 1 ),
		new( "stick", 4 ),
		new( "fiber", 8 ),
	};

	private static readonly MaterialNeed[] CampfireNeeds = {
		new( "pierre", 10 ),
		new( "stick", 10 ),
		new( "fiber", 2 ),
	};

	private static readonly MaterialNeed[] MetalFurnaceNeeds = {
		new( "pierre", 20 ),
		new( "thread", 5 ),
		new( "stick", 5 ),
		new( "metal_piece", 3 ),
	};

	/// <summary>
	/// Fallback recipes used whenever the file is missing, unreadable or has no valid row for a
	/// type.
	/// </summary>
	private static readonly Dictionary<BuildableType, MaterialNeed[]> EmbeddedDefaults = new() {
		[ BuildableType.Sawmill ] = SawmillNeeds,
		[ BuildableType.WoodenChest ] = WoodenChestNeeds,
		[ BuildableType.Workbench ] = WorkbenchNeeds,
		[ BuildableType.Campfire ] = CampfireNeeds,
		[ BuildableType.MetalFurnace ] = MetalFurnaceNeeds,
	};
}

// ─────────────────────────── configuration disque ───────────────────────────

internal sealed class BuildableRecipeFileDto {
	[ JsonPropertyName( "buildables" ) ]
	public List<BuildableRecipeDto> Buildables { get; set; }
}

internal sealed class BuildableRecipeDto {
	[ JsonPropertyName( "type" ) ]
	public string Type { get; set; }

	[ JsonPropertyName( "materials" ) ]
	public List<BuildableRecipeMaterialDto> Materials { get; set; }
}

internal sealed class BuildableRecipeMaterialDto {
	[ JsonPropertyName( "resourceId" ) ]
	public string ResourceId { get; set; }

	[ JsonPropertyName( "count" ), DefaultValue( 1 ) ]
	public int Count { get; set; } = 1;
}

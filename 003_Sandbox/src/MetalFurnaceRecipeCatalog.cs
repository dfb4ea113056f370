/*
 * Keeps a static cache of furnace recipes read as JSON from the mounted filesystem, and rebuilds
 * it whenever the file's CRC changes. After the first build, the CRC is checked at most once per
 * HotReloadCrcIntervalSeconds of Time.Now. Each public query calls EnsureLoaded first.
 * GetRecipesOrdered filters and sorts the cached recipes, and GetAllIngredientResourceIds builds
 * on it.
 */
using System.Linq;
using System.Text.Json.Serialization;

[Description( "Recettes four à métaux : <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">config/metal_furnace_recipes.json</code>. Relu quand le CRC change (même modèle que <span style=\"color: #4EC9B0;\">WorkbenchRecipeCatalog</span>)." )]
public static class MetalFurnaceRecipeCatalog
{
	public const string ConfigVirtualPath = "config/metal_furnace_recipes.json";

	const float HotReloadCrcIntervalSeconds = 0.35f;

	static MetalFurnaceRecipeFileDto s_file;
	/// <summary>
	/// Starts far in the past, so the elapsed-time check can never hold back the first probe.
	/// </summary>
	static float s_lastCrcProbeTime = -3.4e38f;
	static ulong s_probedCrc;
	static ulong s_catalogCrcAtLastBuild = ulong.MaxValue;
	static bool s_builtOnce;

	static void EnsureLoaded()
	{
		float thenRealtime = Time.Now;
		// Example: a probe at 10.0 followed by a call at 10.2 reuses the cached CRC (0.2 < 0.35),
		// while a call at 10.4 probes again.
		bool needProbeCrc = !s_builtOnce || (thenRealtime - s_lastCrcProbeTime) >= HotReloadCrcIntervalSeconds;
		if ( needProbeCrc )
		{
			s_lastCrcProbeTime = thenRealtime;
			var filesystem = FileSystem.Mounted;
			// A missing file counts as CRC 0, so deleting the file after a build triggers a
			// rebuild to an empty recipe list.
			s_probedCrc = filesystem.FileExists( ConfigVirtualPath ) ? filesystem.GetCrc( ConfigVirtualPath ) : 0;
		}

		bool catalogUpToDate = s_builtOnce && s_probedCrc == s_catalogCrcAtLastBuild;
		if ( catalogUpToDate )
			return;

		RebuildFromDisk( s_probedCrc );
	}

	static void RebuildFromDisk( ulong crcUsed )
	{
		var filesystem = FileSystem.Mounted;
		s_file = filesystem.FileExists( ConfigVirtualPath )
			? filesystem.ReadJsonOrDefault<MetalFurnaceRecipeFileDto>( ConfigVirtualPath )
			: null;
		// These two steps keep s_file and Recipes non-null even when the file is absent or reads
		// as null, so callers can enumerate without checks.
		s_file ??= new MetalFurnaceRecipeFileDto();
		s_file.Recipes ??= new List<MetalFurnaceRecipeDto>();
		// Stores the CRC probed in EnsureLoaded rather than re-reading it, so the next call
		// compares against the same value.
		s_catalogCrcAtLastBuild = crcUsed;
		s_builtOnce = true;
	}

	public static IReadOnlyList<MetalFurnaceRecipeDto> GetRecipesOrdered()
	{
		EnsureLoaded();
		// Returns a new list on each call. Ties on Priority sort by trimmed, lowercased id, so
		// "bronze" comes before "Iron".
		return s_file.Recipes
			.Where( IsValidRecipe )
			.OrderByDescending( recipe => recipe.Priority )
			.ThenBy( recipe => NormalizeRecipeId( recipe.Id ), StringComparer.Ordinal )
			.ToList();
	}

	public static HashSet<string> GetAllIngredientResourceIds()
	{
		var set = new HashSet<string>( StringComparer.Ordinal );
		foreach ( var recipe in GetRecipesOrdered() )
		{
			var inputs = recipe.Inputs;
			if ( inputs == null )
				continue;

			foreach ( var inputEntry in inputs )
			{
				if ( inputEntry == null )
					continue;
				var resourceId = inputEntry.ResourceId;
				if ( string.IsNullOrWhiteSpace( resourceId ) )
					continue;
				// Trimming and normalizing let differently written ids collapse into one entry of
				// the set.
				set.Add( GameItemCatalog.NormalizeResourceId( resourceId.Trim() ) );
			}
		}

		return set;
	}

	static bool IsValidRecipe( MetalFurnaceRecipeDto recipe )
	{
		// Input entries are not checked individually, so null or blank entries can pass here.
		if ( recipe == null || recipe.Inputs == null || recipe.Inputs.Count == 0 )
			return false;
		if ( recipe.Output == null || string.IsNullOrWhiteSpace( recipe.Id ) )
			return false;
		return !string.IsNullOrWhiteSpace( recipe.Output.ResourceId );
	}

	static string NormalizeRecipeId( string id )
	{
		return string.IsNullOrWhiteSpace( id ) ? "" : id.Trim().ToLowerInvariant();
	}
}

internal sealed class MetalFurnaceRecipeFileDto
{
	[JsonPropertyName( "recipes" )]
	public List<MetalFurnaceRecipeDto> Recipes { get; set; }
}

public sealed class MetalFurnaceRecipeDto
{
	[JsonPropertyName( "id" )]
	public string Id { get; set; }

	[JsonPropertyName( "priority" )]
	public int Priority { get; set; }

	/// <summary>
	/// Stays at 60 when the JSON omits cookSeconds, because of the property initializer.
	/// </summary>
	[JsonPropertyName( "cookSeconds" )]
	[DefaultValue( 60f )]
	public float CookSeconds { get; set; } = 60f;

	[JsonPropertyName( "inputs" )]
	public List<MetalFurnaceRecipeInputDto> Inputs { get; set; }

	[JsonPropertyName( "output" )]
	public MetalFurnaceRecipeOutputDto Output { get; set; }
}

public sealed class MetalFurnaceRecipeInputDto
{
	[JsonPropertyName( "resourceId" )]
	public string ResourceId { get; set; }

	[JsonPropertyName( "count" )]
	[DefaultValue( 1 )]
	public int Count { get; set; } = 1;
}

public sealed class MetalFurnaceRecipeOutputDto
{
	[JsonPropertyName( "resourceId" )]
	public string ResourceId { get; set; }

	[JsonPropertyName( "count" )]
	[DefaultValue( 1 )]
	public int Count { get; set; } = 1;
}

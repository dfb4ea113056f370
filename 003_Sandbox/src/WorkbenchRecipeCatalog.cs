/*
 * Loads workbench recipes from a JSON config on the mounted file system and answers lookups,
 * craftability checks and output construction for them. Every public read goes through
 * EnsureLoaded. It samples the file's CRC at most every 0.35 seconds and rebuilds the cached DTO
 * only when that CRC differs from the one used at the last build. Recipes that fail IsValidRecipe
 * are dropped at query time, and the rest are ordered by descending priority, then by normalized
 * id. Ids are compared after trimming and lowercasing, and the network enum maps to its lowercase
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Sandbox;

/// <summary>
/// Recettes data-driven de l'établi : <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">Assets/config/workbench_recipes.json</code>
/// monté en <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">config/workbench_recipes.json</code>.
/// Le fichier est relu quand son CRC change pour itérer en jeu sans recompiler.
/// </summary>
[Description( "Recettes data-driven de l'établi : <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">Assets/config/workbench_recipes.json</code> monté en <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">config/workbench_recipes.json</code>. Le fichier est relu quand son CRC change pour itérer en jeu sans recompiler." )]
public static class WorkbenchRecipeCatalog
{
	public const string ConfigVirtualPath = "config/workbench_recipes.json";

	/// <summary>Throttle du polling CRC hot-reload (évite des objets éphémères à chaque frame).</summary>
	private const float HotReloadCrcIntervalSeconds = 0.35f;

	private static WorkbenchRecipeFileDto s_file;
	/// <summary>
	/// MinValue here and MaxValue below make the first call probe and rebuild whatever the real CRC
	/// is.
	/// </summary>
	private static float s_lastCrcProbeTime = float.MinValue;
	private static ulong s_probedCrc;
	private static ulong s_catalogCrcAtLastBuild = ulong.MaxValue;
	private static bool s_builtOnce;

	private static void EnsureLoaded()
	{
		var now = Time.Now;
		if ( !s_builtOnce || now - s_lastCrcProbeTime >= HotReloadCrcIntervalSeconds )
		{
			s_lastCrcProbeTime = now;
			var fs = FileSystem.Mounted;
			// A missing file probes as 0, so deleting it triggers a rebuild to an empty list.
			s_probedCrc = fs.FileExists( ConfigVirtualPath ) ? fs.GetCrc( ConfigVirtualPath ) : 0UL;
		}

		// Between probes the cached CRC is reused, so a file edit is picked up within about 0.35
		// seconds.
		if ( s_builtOnce && s_probedCrc == s_catalogCrcAtLastBuild )
			return;

		RebuildFromDisk( s_probedCrc );
	}

	private static void RebuildFromDisk( ulong crcUsed )
	{
		var fs = FileSystem.Mounted;
		s_file = fs.FileExists( ConfigVirtualPath )
			? fs.ReadJsonOrDefault<WorkbenchRecipeFileDto>( ConfigVirtualPath, null ) ?? new WorkbenchRecipeFileDto()
			: new WorkbenchRecipeFileDto();

		// Keeps the list non-null even when the JSON omits recipes or fails to read.
		s_file.Recipes ??= [];
		s_catalogCrcAtLastBuild = crcUsed;
		s_builtOnce = true;
	}

	/// <summary>Recettes valides triées par priorité décroissante (ex. trame avant plan).</summary>
	public static IReadOnlyList<WorkbenchRecipeDto> GetRecipesOrdered()
	{
		EnsureLoaded();
		// Builds a new list on every call; equal priorities fall back to ordinal id order, so the
		// result is deterministic.
		return s_file.Recipes
			.Where( IsValidRecipe )
			.OrderByDescending( r => r.Priority )
			.ThenBy( r => NormalizeRecipeId( r.Id ), StringComparer.Ordinal )
			.ToList();
	}

	public static bool TryGetRecipe( string id, out WorkbenchRecipeDto recipe )
	{
		recipe = null;
		var key = NormalizeRecipeId( id );
		if ( string.IsNullOrEmpty( key ) )
			return false;

		// Linear scan in priority order; when ids are duplicated, the first valid match in that
		// order wins.
		foreach ( var r in GetRecipesOrdered() )
		{
			if ( string.Equals( NormalizeRecipeId( r.Id ), key, StringComparison.Ordinal ) )
			{
				recipe = r;
				return true;
			}
		}

		return false;
	}

	/// <summary>Id canonique associé à l'enum piloté par le réseau (RPC {0,1,2}).</summary>
	public static string GetRecipeId( WorkbenchBuildable.CraftRecipeId recipe ) => recipe.ToString().Trim().ToLowerInvariant();

	public static bool TryGetRecipe( WorkbenchBuildable.CraftRecipeId id, out WorkbenchRecipeDto recipe )
		=> TryGetRecipe( GetRecipeId( id ), out recipe );

	public static bool CanCraft( InventoryItem[] slots, WorkbenchRecipeDto recipe )
	{
		if ( slots is null || !IsValidRecipe( recipe ) )
			return false;

		foreach ( var input in recipe.Inputs )
		{
			// One malformed input makes the whole recipe uncraftable rather than being skipped.
			if ( input is null || input.Count <= 0 || string.IsNullOrWhiteSpace( input.ResourceId ) )
				return false;

			var rid = GameItemCatalog.NormalizeResourceId( input.ResourceId! );
			if ( CountResourceAcross( slots, rid ) < input.Count )
				return false;
		}

		return true;
	}

	public static int CountResourceAcross( InventoryItem[] slots, string resourceId )
	{
		if ( slots is null || string.IsNullOrWhiteSpace( resourceId ) )
			return 0;

		var rid = GameItemCatalog.NormalizeResourceId( resourceId );
		var sum = 0;
		// Sums ResourceCount over resource slots whose normalized id matches; e.g. stacks of 3 and
		// 5 of the same resource give 8, while null slots and non-resources are ignored.
		foreach ( var item in slots )
		{
			if ( item?.IsResource != true )
				continue;
			if ( string.Equals( GameItemCatalog.NormalizeResourceId( item.ResourceId ), rid, StringComparison.Ordinal ) )
				sum += item.ResourceCount;
		}

		return sum;
	}

	public static InventoryItem BuildOutputItem( WorkbenchRecipeDto recipe )
	{
		if ( recipe?.Output is null )
			return null;

		var kind = recipe.Output.Kind?.Trim().ToLowerInvariant();
		if ( kind == "weapon" )
		{
			var wid = recipe.Output.WeaponId?.Trim() ?? "";
			return InventoryItem.FromWeapon( WeaponData.GetById( wid ) );
		}

		if ( kind == "ammo" )
		{
			var ammoName = recipe.Output.AmmoType?.Trim() ?? "";
			// Parsing ignores case; an unknown ammo name yields no item.
			if ( !Enum.TryParse<AmmoType>( ammoName, true, out var ammo ) )
				return null;

			var ac = recipe.Output.Count > 0 ? recipe.Output.Count : 1;
			return InventoryItem.FromAmmo( ammo, ac );
		}

		// Any other kind, including a missing one, builds a resource; a count of 0 or less becomes
		// 1.
		var rid = GameItemCatalog.NormalizeResourceId( recipe.Output.ResourceId ?? "" );
		var c = recipe.Output.Count > 0 ? recipe.Output.Count : 1;
		return InventoryItem.FromResource( rid, c );
	}

	private static bool IsValidRecipe( WorkbenchRecipeDto recipe )
	{
		if ( recipe is null )
			return false;
		if ( recipe.Inputs is null || recipe.Inputs.Count == 0 )
			return false;
		if ( recipe.Output is null )
			return false;
		// A recipe needs a non-blank id, at least one input and an output; the input entries
		// themselves are checked in CanCraft.
		return !string.IsNullOrWhiteSpace( recipe.Id );
	}

	private static string NormalizeRecipeId( string id )
		=> string.IsNullOrWhiteSpace( id ) ? "" : id.Trim().ToLowerInvariant();
}

internal sealed class WorkbenchRecipeFileDto
{
	[JsonPropertyName( "recipes" )]
	public List<WorkbenchRecipeDto> Recipes { get; set; }
}

public sealed class WorkbenchRecipeDto
{
	[JsonPropertyName( "id" )]
	public string Id { get; set; }

	[JsonPropertyName( "displayName" )]
	public string DisplayName { get; set; }

	[JsonPropertyName( "buttonLabel" )]
	public string ButtonLabel { get; set; }

	/// <summary>Plus élevé = priorité affichée / vérifiée en premier (ex. tout le bois pour la trame).</summary>
	[JsonPropertyName( "priority" )]
	public int Priority { get; set; }

	[JsonPropertyName( "inputs" )]
	public List<WorkbenchRecipeInputDto> Inputs { get; set; }

	[JsonPropertyName( "output" )]
	public WorkbenchRecipeOutputDto Output { get; set; }
}

public sealed class WorkbenchRecipeInputDto
{
	[JsonPropertyName( "resourceId" )]
	public string ResourceId { get; set; }

	/// <summary>
	/// Defaults to 1 when the JSON omits count.
	/// </summary>
	[JsonPropertyName( "count" )]
	[DefaultValue( 1 )]
	public int Count { get; set; } = 1;
}

public sealed class WorkbenchRecipeOutputDto
{
	/// <summary>
	/// An omitted kind means resource.
	/// </summary>
	[JsonPropertyName( "kind" )]
	[DefaultValue( "resource" )]
	public string Kind { get; set; } = "resource";

	[JsonPropertyName( "resourceId" )]
	public string ResourceId { get; set; }

	[JsonPropertyName( "weaponId" )]
	public string WeaponId { get; set; }

	[JsonPropertyName( "ammoType" )]
	public string AmmoType { get; set; }

	[JsonPropertyName( "count" )]
	[DefaultValue( 1 )]
	public int Count { get; set; } = 1;
}

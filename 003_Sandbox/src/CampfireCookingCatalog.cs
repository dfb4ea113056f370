/*
 * Lazily reads the campfire cooking config from the mounted file system and serves recipes and
 * resource ids from it. Every public getter calls EnsureLoaded first, and the parsed DTO stays in
 * static state for the rest of the process, so the file is not read again. When the file is
 * missing or reading yields null, an empty DTO takes its place, and the getters return fallback
 * ids and empty lists. GetAllIngredientIdsForLevel combines the ordered recipe list and the extra
 * accepted ids into a single set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

/// <summary>Données cuisson feu de camp : <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">config/campfire_cooking.json</code>.</summary>
public static class CampfireCookingCatalog
{
	public const string ConfigVirtualPath = "config/campfire_cooking.json";

	static CampfireCookingFileDto s_file;
	static bool s_loaded;

	static void EnsureLoaded()
	{
		if ( s_loaded ) return;
		// The flag is set before reading, so the load is attempted at most once, even when it
		// produces nothing.
		s_loaded = true;

		var fs = Sandbox.FileSystem.Mounted;
		s_file = fs.FileExists( ConfigVirtualPath )
			? fs.ReadJsonOrDefault<CampfireCookingFileDto>( ConfigVirtualPath, null )
			: null;

		// The defaults filled in here let every getter dereference s_file and its lists without
		// further null checks.
		s_file ??= new CampfireCookingFileDto();
		s_file.Recipes ??= new List<CampfireRecipeDto>();
		s_file.ExtraAcceptedResourceIds ??= new List<string>();
	}

	public static string GetUpgradePotResourceId()
	{
		EnsureLoaded();
		var id = s_file?.UpgradePotResourceId?.Trim();
		// A blank or whitespace-only value trims to empty and falls back to "pot". For example, "
		// " gives "pot".
		return string.IsNullOrEmpty( id ) ? "pot" : GameItemCatalog.NormalizeResourceId( id );
	}

	public static string GetBadOutputResourceId()
	{
		EnsureLoaded();
		var id = s_file?.BadOutputResourceId?.Trim();
		return string.IsNullOrEmpty( id ) ? "mauvais_plat" : GameItemCatalog.NormalizeResourceId( id );
	}

	public static IReadOnlyList<string> GetExtraAcceptedResourceIds()
	{
		EnsureLoaded();
		var list = s_file?.ExtraAcceptedResourceIds;
		// This matches both a null list and an empty one.
		if ( list is not { Count: > 0 } )
			return Array.Empty<string>();
		return s_file.ExtraAcceptedResourceIds
			.Where( s => !string.IsNullOrWhiteSpace( s ) )
			.Select( s => GameItemCatalog.NormalizeResourceId( s.Trim() ) )
			.Distinct( StringComparer.Ordinal )
			.ToList();
	}

	/// <summary>Recettes triées par <see cref="CampfireRecipeDto.Priority"/> décroissante.</summary>
	public static IReadOnlyList<CampfireRecipeDto> GetRecipesOrdered()
	{
		EnsureLoaded();
		if ( s_file.Recipes == null || s_file.Recipes.Count == 0 )
			return Array.Empty<CampfireRecipeDto>();
		// Recipes with no inputs are dropped. Equal priorities are ordered by the higher
		// MinCampfireLevel first, so two priority-5 recipes at levels 1 and 3 come out as level 3,
		// then level 1.
		return s_file.Recipes
			.Where( r => r != null && r.Inputs is { Count: > 0 } )
			.OrderByDescending( r => r.Priority )
			.ThenByDescending( r => r.MinCampfireLevel )
			.ToList();
	}

	public static HashSet<string> GetAllIngredientIdsForLevel( int campfireLevel )
	{
		var h = new HashSet<string>( StringComparer.Ordinal );
		foreach ( var r in GetRecipesOrdered() )
		{
			// Recipes that need a higher level are skipped. For example, a level-2 campfire
			// ignores a recipe with MinCampfireLevel 3.
			if ( r.MinCampfireLevel > campfireLevel )
				continue;
			if ( r.Inputs == null )
				continue;
			foreach ( var inp in r.Inputs )
			{
				if ( inp == null || string.IsNullOrWhiteSpace( inp.ResourceId ) )
					continue;
				h.Add( GameItemCatalog.NormalizeResourceId( inp.ResourceId.Trim() ) );
			}
		}

		// Extra ids are added whatever the level. They come from GetExtraAcceptedResourceIds
		// already trimmed and normalized.
		foreach ( var extra in GetExtraAcceptedResourceIds() )
			h.Add( extra );
		return h;
	}
}

internal sealed class CampfireCookingFileDto
{
	[JsonPropertyName( "upgradePotResourceId" )]
	public string UpgradePotResourceId { get; set; }

	[JsonPropertyName( "badOutputResourceId" )]
	public string BadOutputResourceId { get; set; }

	[JsonPropertyName( "extraAcceptedResourceIds" )]
	public List<string> ExtraAcceptedResourceIds { get; set; }

	[JsonPropertyName( "recipes" )]
	public List<CampfireRecipeDto> Recipes { get; set; }
}

public sealed class CampfireRecipeDto
{
	[JsonPropertyName( "id" )]
	public string Id { get; set; }

	[JsonPropertyName( "priority" )]
	public int Priority { get; set; }

	/// <summary>
	/// System.Text.Json keeps this initializer value when the JSON omits the field.
	/// </summary>
	[JsonPropertyName( "minCampfireLevel" )]
	public int MinCampfireLevel { get; set; } = 1;

	[JsonPropertyName( "cookSeconds" )]
	public float CookSeconds { get; set; } = 60f;

	[JsonPropertyName( "inputs" )]
	public List<CampfireRecipeInputDto> Inputs { get; set; }

	[JsonPropertyName( "output" )]
	public CampfireRecipeOutputDto Output { get; set; }
}

public sealed class CampfireRecipeInputDto
{
	[JsonPropertyName( "resourceId" )]
	public string ResourceId { get; set; }

	[JsonPropertyName( "count" )]
	public int Count { get; set; } = 1;
}

public sealed class CampfireRecipeOutputDto
{
	[JsonPropertyName( "resourceId" )]
	public string ResourceId { get; set; }

	[JsonPropertyName( "count" )]
	public int Count { get; set; } = 1;
}

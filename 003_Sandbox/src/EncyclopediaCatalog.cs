/*
 * Builds the HUD encyclopedia from a JSON config file. Each entry is resolved against the
 * buildable, workbench, metal furnace, campfire cooking or resource catalogs and becomes an
 * immutable view. GetChapters calls EnsureLoaded first. EnsureLoaded probes the mounted file's CRC
 * at most every 0.35 s and calls Rebuild only when that CRC differs from the one stored at the
 * last build. Rebuild falls back to an embedded chapter list when reading yields nothing or no
 * chapters. Every GetChapters call builds fresh views and drops entries that fail to resolve.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sandbox;
using Package.Bravarel.TheFirstSpark;

/// <summary>Contenu de l’encyclopédie HUD : <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">config/encyclopedia.json</code>. Les recettes affichées sont croisées avec les autres fichiers config (buildable, workbench, four, cuisson).</summary>
public static class EncyclopediaCatalog
{
	public const string ConfigVirtualPath = "config/encyclopedia.json";

	/// <summary>
	/// Starts at the lowest float, so the elapsed-time test passes on the first call whatever
	/// Time.Now is.
	/// </summary>
	private static float s_lastCrcProbeTime = -3.4028235E+38f;

	/// <summary>
	/// Between probes EnsureLoaded reuses s_probedCrc, so an edited file is noticed on the first
	/// call at least 0.35 s after the previous probe.
	/// </summary>
	private const float HotReloadCrcIntervalSeconds = 0.35f;

	private static EncyclopediaFileDto s_file;
	private static ulong s_probedCrc;
	/// <summary>
	/// A missing file probes as 0, so a stored 0 means the last build ran without the file and used
	/// the fallback.
	/// </summary>
	private static ulong s_catalogCrcAtLastBuild = ulong.MaxValue;
	private static bool s_builtOnce;

	private static void EnsureLoaded()
	{
		var now = Time.Now;
		// The first call always probes, because s_builtOnce is still false.
		if ( !s_builtOnce || now - s_lastCrcProbeTime >= HotReloadCrcIntervalSeconds )
		{
			s_lastCrcProbeTime = now;
			var fs0 = FileSystem.Mounted;
			s_probedCrc = fs0.FileExists( ConfigVirtualPath ) ? fs0.GetCrc( ConfigVirtualPath ) : 0ul;
		}

		// Also rebuilds when the file disappears: its probe drops to 0, which differs from a
		// stored real CRC.
		if ( s_builtOnce && s_probedCrc == s_catalogCrcAtLastBuild )
			return;

		// Passes the probed CRC rather than reading it again, so the stored value matches what
		// triggered this build.
		Rebuild( s_probedCrc );
	}

	private static void Rebuild( ulong crcUsed )
	{
		var fs = FileSystem.Mounted;
		s_file = fs.FileExists( ConfigVirtualPath )
			? fs.ReadJsonOrDefault<EncyclopediaFileDto>( ConfigVirtualPath, null )
			: null;
		// Normalizing null here lets GetChapters iterate s_file.Chapters without null checks.
		s_file ??= new EncyclopediaFileDto();
		s_file.Chapters ??= new List<EncyclopediaChapterDto>();
		// An empty "chapters" array is treated like a missing file and replaced by the embedded
		// list.
		if ( s_file.Chapters.Count == 0 )
			s_file.Chapters = GetEmbeddedChapters();

		s_catalogCrcAtLastBuild = crcUsed;
		s_builtOnce = true;
	}

	/// <summary>Secours si le JSON est absent ou échoue au montage — même forme que le fichier config.</summary>
	private static List<EncyclopediaChapterDto> GetEmbeddedChapters()
	{
		// Uses the same property names as the DTO attributes, so it goes through the same
		// deserialization path as the config file.
		const string fallback = """
			{"chapters":[{"id":"construction","title":"Construction","colorRgba":"rgba(45,111,191,1)","entries":[{"kind":"buildable","id":"Campfire","title":"Feu de camp","description":"Cuisson et progression du feu."}]}]}
			""";
		// Any parse failure yields an empty list, so Rebuild never throws from the fallback.
		try
		{
			var d = JsonSerializer.Deserialize<EncyclopediaFileDto>( fallback );
			return d?.Chapters ?? new List<EncyclopediaChapterDto>();
		}
		catch
		{
			return new List<EncyclopediaChapterDto>();
		}
	}

	public static IReadOnlyList<EncyclopediaChapterView> GetChapters()
	{
		EnsureLoaded();
		var result = new List<EncyclopediaChapterView>();
		foreach ( var ch in s_file.Chapters )
		{
			// A chapter with a blank id is skipped along with all its entries.
			if ( ch == null || string.IsNullOrWhiteSpace( ch.Id ) )
				continue;
			// Blank colors become opaque light grey. A blank title falls back to the id as
			// written, which is not trimmed here, unlike the id at construction.
			var color = string.IsNullOrWhiteSpace( ch.ColorRgba ) ? "rgba(200,200,200,1)" : ch.ColorRgba.Trim();
			var title = string.IsNullOrWhiteSpace( ch.Title ) ? ch.Id : ch.Title.Trim();
			var entries = new List<EncyclopediaEntryView>();
			if ( ch.Entries is { Count: > 0 } )
			{
				foreach ( var e in ch.Entries )
				{
					var view = TryResolveEntry( e );
					if ( view != null )
						entries.Add( view );
				}
			}

			// A chapter whose entries all fail to resolve is still added, with an empty entry
			// list.
			result.Add( new EncyclopediaChapterView( ch.Id.Trim(), title, color, entries ) );
		}

		return result;
	}

	private static EncyclopediaEntryView TryResolveEntry( EncyclopediaJsonEntryDto e )
	{
		// Null is the "drop this entry" signal that GetChapters checks for.
		if ( e == null || string.IsNullOrWhiteSpace( e.Kind ) || string.IsNullOrWhiteSpace( e.Id ) )
			return null;
		// Lower-casing makes "Buildable" match "buildable", and the view stores this lower-case
		// kind.
		var kind = e.Kind.Trim().ToLowerInvariant();
		var title = string.IsNullOrWhiteSpace( e.Title ) ? e.Id.Trim() : e.Title.Trim();
		var desc = e.Description?.Trim() ?? "";

		switch ( kind )
		{
			case "buildable":
			{
				// The parse ignores case, so the fallback's "Campfire" resolves in any casing.
				// Unknown names drop the entry.
				if ( !Enum.TryParse<BuildableType>( e.Id.Trim(), true, out var type ) )
					return null;
				// Buildable materials are not filtered; ToIngredient clamps their counts to at
				// least 1.
				var ings = BuildableRecipes.GetMaterials( type ).Select( m => ToIngredient( m.ResourceId, m.Count ) ).ToList();
				return new EncyclopediaEntryView( kind, e.Id.Trim(), title, desc, ings, null, null );
			}
			case "workbench":
			{
				if ( !WorkbenchRecipeCatalog.TryGetRecipe( e.Id.Trim(), out var wr ) )
					return null;
				// Inputs that are null, have a count of 0 or less, or have a blank resource id are
				// left out of the ingredient list.
				var ings = (wr.Inputs ?? new List<WorkbenchRecipeInputDto>())
					.Where( x => x != null && x.Count > 0 && !string.IsNullOrWhiteSpace( x.ResourceId ) )
					.Select( x => ToIngredient( x.ResourceId, x.Count ) )
					.ToList();
				var outLine = BuildWorkbenchOutputLine( wr );
				return new EncyclopediaEntryView( kind, e.Id.Trim(), title, desc, ings, null, outLine );
			}
			case "metal_furnace":
			{
				// Linear search on trimmed, lower-cased ids, for example " Foo " matches "foo".
				// The first match in catalog order wins.
				var recipe = MetalFurnaceRecipeCatalog.GetRecipesOrdered()
					.FirstOrDefault( r => r != null && string.Equals( MetalFurnaceNormalizeId( r.Id ), MetalFurnaceNormalizeId( e.Id ), StringComparison.Ordinal ) );
				if ( recipe == null )
					return null;
				var ings = (recipe.Inputs ?? new List<MetalFurnaceRecipeInputDto>())
					.Where( x => x != null && x.Count > 0 && !string.IsNullOrWhiteSpace( x.ResourceId ) )
					.Select( x => ToIngredient( x.ResourceId, x.Count ) )
					.ToList();
				// The output line has the form "2x <display name>" and is omitted when the output
				// resource id is empty.
				var outId = recipe.Output?.ResourceId is { Length: > 0 } r ? r : null;
				var outLine = outId != null
					? $"{recipe.Output.Count}x {GameItemCatalog.GetDisplayName( outId )}"
					: null;
				// Times of 0.05 s or less show no extra line. The "0.#" format renders 12.34 as
				// "12.3".
				var extra = recipe.CookSeconds > 0.05f ? $"Cuisson : {recipe.CookSeconds:0.#} s" : null;
				return new EncyclopediaEntryView( kind, e.Id.Trim(), title, desc, ings, extra, outLine );
			}
			case "cooking":
			{
				var recipe = CampfireCookingCatalog.GetRecipesOrdered()
					.FirstOrDefault( r => r != null && string.Equals( CampfireNormalizeId( r.Id ), CampfireNormalizeId( e.Id ), StringComparison.Ordinal ) );
				if ( recipe == null )
					return null;
				var ings = (recipe.Inputs ?? new List<CampfireRecipeInputDto>())
					.Where( x => x != null && x.Count > 0 && !string.IsNullOrWhiteSpace( x.ResourceId ) )
					.Select( x => ToIngredient( x.ResourceId, x.Count ) )
					.ToList();
				var outId = recipe.Output?.ResourceId is { Length: > 0 } r ? r : null;
				var outLine = outId != null
					? $"{recipe.Output.Count}x {GameItemCatalog.GetDisplayName( outId )}"
					: null;
				// Unlike the furnace case, this extra line is always present, even for a zero cook
				// time.
				var extra = $"Feu niveau {recipe.MinCampfireLevel} · {recipe.CookSeconds:0.#} s";
				return new EncyclopediaEntryView( kind, e.Id.Trim(), title, desc, ings, extra, outLine );
			}
			case "resource":
			{
				// The view keeps the normalized id, not the id as written in the JSON.
				var id = GameItemCatalog.NormalizeResourceId( e.Id.Trim() );
				if ( string.IsNullOrEmpty( id ) || !GameItemCatalog.TryGetResource( id, out _ ) )
					return null;
				return new EncyclopediaEntryView( kind, id, title, desc, Array.Empty<EncyclopediaIngredientView>(),
					null,
					null );
			}
			default:
				return null;
		}
	}

	/// <summary>
	/// A blank id maps to "". A blank entry id was already rejected earlier, so blank recipe ids
	/// never match.
	/// </summary>
	private static string MetalFurnaceNormalizeId( string id )
	{
		return string.IsNullOrWhiteSpace( id ) ? "" : id.Trim().ToLowerInvariant();
	}

	private static string CampfireNormalizeId( string id )
	{
		return string.IsNullOrWhiteSpace( id ) ? "" : id.Trim().ToLowerInvariant();
	}

	private static EncyclopediaIngredientView ToIngredient( string resourceId, int count )
	{
		// A null id becomes "" before normalizing. A count of 0 or less is shown as 1.
		var rid = GameItemCatalog.NormalizeResourceId( resourceId?.Trim() ?? "" );
		var iconPath = GameItemCatalog.TryGetResourceIconPath( rid );
		var colorRgba = GameItemCatalog.GetUiColorRgba( rid );
		return new EncyclopediaIngredientView( rid, Math.Max( 1, count ), iconPath, colorRgba );
	}

	private static string BuildWorkbenchOutputLine( WorkbenchRecipeDto wr )
	{
		if ( wr?.Output == null )
			return null;
		// A missing kind is treated as a resource output, and a count of 0 or less displays as 1.
		var kind = wr.Output.Kind?.Trim().ToLowerInvariant() ?? "resource";
		var count = wr.Output.Count > 0 ? wr.Output.Count : 1;
		switch ( kind )
		{
			case "weapon":
			{
				// When no weapon matches, the raw WeaponId is shown instead of a display name.
				var wName =
					WeaponData.GetById( wr.Output.WeaponId?.Trim() ?? "" ) is { } w
						? w.DisplayName
						: wr.Output.WeaponId;
				return $"{count}x {wName}";
			}
			case "ammo":
			{
				if ( Enum.TryParse<AmmoType>( wr.Output.AmmoType?.Trim() ?? "", true, out var ammoType ) )
					return $"{count}x {GameItemCatalog.GetAmmoTypeDisplayName( ammoType )}";
				// An unparsable ammo type falls through to the resource output path below.
				break;
			}
		}

		var rid = GameItemCatalog.NormalizeResourceId( wr.Output.ResourceId ?? "" );
		// With no usable resource id, the entry shows no output line.
		if ( string.IsNullOrEmpty( rid ) )
			return null;
		return $"{count}x {GameItemCatalog.GetDisplayName( rid )}";
	}
}

/// <summary>Vue prête pour un colonne de l’encyclopédie.</summary>
public sealed class EncyclopediaChapterView
{
	public EncyclopediaChapterView( string id, string title, string colorRgba,
		IReadOnlyList<EncyclopediaEntryView> entries )
	{
		Id = id;
		Title = title;
		ColorRgba = colorRgba;
		// A null list becomes an empty array, so the UI can enumerate Entries without null checks.
		Entries = entries ?? Array.Empty<EncyclopediaEntryView>();
	}

	public string Id { get; }
	public string Title { get; }
	public string ColorRgba { get; }
	public IReadOnlyList<EncyclopediaEntryView> Entries { get; }
}

/// <summary>Vue prête pour une ligne d’entrée.</summary>
public sealed class EncyclopediaEntryView
{
	public EncyclopediaEntryView(
		string kind,
		string entryId,
		string title,
		string description,
		IReadOnlyList<EncyclopediaIngredientView> ingredients,
		string extraLine,
		string outputLine )
	{
		Kind = kind;
		EntryId = entryId;
		Title = title;
		Description = description;
		// Same guarantee for ingredients; the resource entries already pass an empty array.
		Ingredients = ingredients ?? Array.Empty<EncyclopediaIngredientView>();
		ExtraLine = extraLine;
		OutputLine = outputLine;
	}

	public string Kind { get; }
	public string EntryId { get; }
	public string Title { get; }
	public string Description { get; }
	public IReadOnlyList<EncyclopediaIngredientView> Ingredients { get; }
	public string ExtraLine { get; }
	public string OutputLine { get; }
}

#region JSON DTOs

/// <summary>
/// Properties map to the lower-case JSON names through JsonPropertyName, which also lets the
/// embedded fallback deserialize through System.Text.Json.
/// </summary>
internal sealed class EncyclopediaFileDto
{
	[JsonPropertyName( "chapters" )]
	public List<EncyclopediaChapterDto> Chapters { get; set; }
}

internal sealed class EncyclopediaChapterDto
{
	[JsonPropertyName( "id" )]
	public string Id { get; set; }

	[JsonPropertyName( "title" )]
	public string Title { get; set; }

	[JsonPropertyName( "colorRgba" )]
	public string ColorRgba { get; set; }

	[JsonPropertyName( "entries" )]
	public List<EncyclopediaJsonEntryDto> Entries { get; set; }
}

internal sealed class EncyclopediaJsonEntryDto
{
	[JsonPropertyName( "kind" )]
	public string Kind { get; set; }

	[JsonPropertyName( "id" )]
	public string Id { get; set; }

	[JsonPropertyName( "title" )]
	public string Title { get; set; }

	[JsonPropertyName( "description" )]
	public string Description { get; set; }
}

#endregion

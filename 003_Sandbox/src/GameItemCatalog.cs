/*
 * Keeps a case-insensitive table that maps resource ids and their aliases to item definitions
 * (display name, UI colour, max stack, icon, site-label plural). The table is built from the
 * mounted JSON catalog, or from built-in defaults when the JSON yields no usable row. Every
 * resource lookup first calls EnsureLoaded, which probes the file's CRC at most every 0.35 s and
 * rebuilds both dictionaries when the CRC differs from the one used for the last build. Lookups
 * turn the raw id into a canonical id through the alias map and then read the definition. Unknown
 * ids fall back to trimmed text, a default colour or an unlimited stack. The ammo and weapon
 * colour helpers are fixed switches that never read the catalog.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

/// <summary>
/// Source unique pour ressources affichables : nom, couleur UI, stack max, icône, alias.
/// Les <code>ResourceId</code> runtime restent des chaînes ; on normalise pour comparaisons / affichage. <br/>
/// Données éditables : <code>Assets/config/item_catalog.json</code> (monté comme <code>config/item_catalog.json</code>).
/// Le fichier est relu quand son CRC change (pas besoin de recompiler le C#). Si absent ou invalide, définitions embarquées.
/// </summary>
public static class GameItemCatalog
{
	/// <summary>
	/// UnknownColor is returned for blank ids, unmapped ammo types and unmatched weapons.
	/// DefaultResourceColor is used for non-blank ids that are not in the catalog and for JSON rows
	/// with no colour.
	/// </summary>
	private const string UnknownColor = "rgba(128,128,128,1)";
	private const string DefaultResourceColor = "rgba(160,140,110,1)";

	/// <summary>Chemin virtuel dans le projet.</summary>
	public const string CatalogVirtualPath = "config/item_catalog.json";

	/// <summary>
	/// Between two probes, lookups reuse the last probed CRC, so an edit to the file takes effect
	/// on the first lookup after this delay has passed.
	/// </summary>
	private const float HotReloadCrcIntervalSeconds = 0.35f;

	/// <summary>
	/// Keys are trimmed, lowercase ids and aliases, and values are canonical ids. ByCanonical then
	/// maps each canonical id to its definition.
	/// </summary>
	private static readonly Dictionary<string, string> CanonicalByKey = new(System.StringComparer.OrdinalIgnoreCase);
	private static readonly Dictionary<string, ResourceItemDefinition> ByCanonical = new(System.StringComparer.OrdinalIgnoreCase);
	private static float s_lastCrcProbeTime = float.MinValue;
	/// <summary>
	/// Holds the CRC the current dictionaries were built from, or 0 if they were built while the
	/// file was absent.
	/// </summary>
	private static ulong s_catalogCrcAtLastBuild = ulong.MaxValue;
	private static ulong s_probedCrc;
	private static bool s_builtOnce;

	private static void EnsureLoaded()
	{
		var now = Time.Now;
		// The first call always probes. Later calls probe only once the interval has elapsed:
		// after a probe at 1.00 s, a call at 1.20 s reuses the old CRC (0.20 < 0.35) and a call at
		// 1.40 s probes again.
		if ( !s_builtOnce || now - s_lastCrcProbeTime >= HotReloadCrcIntervalSeconds )
		{
			s_lastCrcProbeTime = now;
			var fs = FileSystem.Mounted;
			// A missing file probes as 0. Deleting the file therefore changes the CRC and triggers
			// a rebuild from the defaults.
			s_probedCrc = fs.FileExists( CatalogVirtualPath ) ? fs.GetCrc( CatalogVirtualPath ) : 0UL;
		}

		if ( s_builtOnce && s_probedCrc == s_catalogCrcAtLastBuild )
		{
			return;
		}

		RebuildFromDiskOrDefaults( s_probedCrc );
	}

	/// <summary>
	/// Both maps are cleared and refilled as a whole. JSON rows replace the defaults entirely
	/// instead of merging with them.
	/// </summary>
	private static void RebuildFromDiskOrDefaults( ulong crcUsed )
	{
		CanonicalByKey.Clear();
		ByCanonical.Clear();

		var fs = FileSystem.Mounted;
		ResourceItemDefinition[] source = null;
		if ( fs.FileExists( CatalogVirtualPath ) )
		{
			var file = fs.ReadJsonOrDefault<ItemCatalogFileDto>( CatalogVirtualPath );
			// A null parse result, a null items list or an empty items list all fall through to
			// the embedded defaults.
			var rows = file?.Items;
			if ( rows != null && rows.Count > 0 )
			{
				// Returns null when every row is skipped, which also selects the defaults.
				source = BuildDefinitionsFromDto( file.Items );
			}
		}

		if ( source == null || source.Length == 0 )
		{
			source = GetEmbeddedDefaults();
		}

		// A later definition with the same canonical id overwrites an earlier one, and a later
		// alias overwrites an earlier mapping of the same key, so the last row wins any collision.
		foreach ( var d in source )
		{
			ByCanonical[ d.CanonicalId ] = d;
			// The canonical id is registered as a key to itself, so normalising a canonical id
			// returns it unchanged.
			RegisterKey( d.CanonicalId, d.CanonicalId );
			if ( d.Aliases == null )
			{
				continue;
			}

			foreach ( var alias in d.Aliases )
			{
				if ( !string.IsNullOrWhiteSpace( alias ) )
				{
					RegisterKey( alias.Trim(), d.CanonicalId );
				}
			}
		}

		s_catalogCrcAtLastBuild = crcUsed;
		s_builtOnce = true;
	}

	private static ResourceItemDefinition[] BuildDefinitionsFromDto( List<ItemCatalogEntryDto> rows )
	{
		var list = new List<ResourceItemDefinition>( rows.Count );
		foreach ( var row in rows )
		{
			// Rows that are null or have a blank id are skipped. Every other field falls back to a
			// default value.
			if ( row == null || string.IsNullOrWhiteSpace( row.CanonicalId ) )
			{
				continue;
			}

			// Canonical ids are stored trimmed and lowercase: " Stick " becomes "stick".
			var id = row.CanonicalId.Trim().ToLowerInvariant();
			var display = string.IsNullOrWhiteSpace( row.DisplayName ) ? id : row.DisplayName.Trim();
			// A null, zero or negative value means no stack limit: 10 stays 10, while -3 becomes
			// int.MaxValue.
			var maxStack = row.MaxStack is > 0 ? row.MaxStack.Value : int.MaxValue;
			var icon = string.IsNullOrWhiteSpace( row.IconPath ) ? null : row.IconPath.Trim();
			var ui = string.IsNullOrWhiteSpace( row.UiColorRgba ) ? DefaultResourceColor : row.UiColorRgba.Trim();
			var plural = string.IsNullOrWhiteSpace( row.ChantierPluralLower ) ? null : row.ChantierPluralLower.Trim();
			string[] aliasArr = null;
			if ( row.Aliases is { Count: > 0 } )
			{
				// Blank aliases are dropped, the rest are trimmed and case-insensitive duplicates
				// are removed. If none remain, the array becomes null, which the constructor turns
				// into an empty list.
				aliasArr = row.Aliases.Where( a => !string.IsNullOrWhiteSpace( a ) ).Select( a => a.Trim() )
					.Distinct( System.StringComparer.OrdinalIgnoreCase ).ToArray();
				if ( aliasArr.Length == 0 )
				{
					aliasArr = null;
				}
			}

			list.Add( new ResourceItemDefinition( id, display, maxStack, icon, ui, plural, aliasArr ) );
		}

		// Null tells the caller that no row was usable.
		return list.Count == 0 ? null : list.ToArray();
	}

	/// <summary>
	/// Copie de secours si le JSON est absent ou illisible (alignée sur l’historique du projet).
	/// </summary>
	private static ResourceItemDefinition[] GetEmbeddedDefaults() =>
	[
		new ResourceItemDefinition( "log", "Bûche", int.MaxValue, null, "rgba(139,90,43,1)", null ),
		new ResourceItemDefinition( "plank", "Planche", int.MaxValue, null, "rgba(210,170,100,1)", "planches" ),
		new ResourceItemDefinition( "stick", "Bâton", 10, "ui/items/stick.png", "rgba(160,120,70,1)", "bâtons" ),
		new ResourceItemDefinition( "pierre", "Pierre", 10, null, "rgba(130,130,135,1)", "pierres", new[] { "rock" } ),
		new ResourceItemDefinition( "berry", "Baie", 20, "ui/items/berry.png", "rgba(200,55,75,1)", null ),
		new ResourceItemDefinition( "fiber", "Fibre", 10, "ui/items/fibre.png", "rgba(190,175,130,1)", "fibres", new[] { "fibre" } ),
		new ResourceItemDefinition( "thread", "Fils", 20, "ui/items/fibre.png", DefaultResourceColor, null ),
		new ResourceItemDefinition(
			"metal_piece", "Morceau de métal", 10, "ui/items/metal_piece.png", "rgba(165,140,115,1)",
			"morceaux de métal", new[] { "iron_piece", "iron_pieces" } ),
		new ResourceItemDefinition( "metal", "Métal", 5, "ui/items/metal.png", "rgba(165,140,115,1)", null, new[] { "Metal" } ),
		new ResourceItemDefinition( "bandage", "Bandage", 5, null, "rgba(230,230,220,1)", null ),
		new ResourceItemDefinition( "ammo_light", "Munitions légères", 60, "ui/items/ammo_light.png", "rgba(230,230,230,1)",
			null, new[] { "ammo_legere", "light_ammo" } ),
		new ResourceItemDefinition( "ammo_medium", "Munitions moyennes", 60, "ui/items/ammo_medium.png", "rgba(77,204,102,1)",
			null, new[] { "ammo_moyen", "medium_ammo" } ),
		new ResourceItemDefinition( "ammo_shotgun", "Balles shotgun", 40, "ui/items/ammo_shotgun.png", "rgba(204,128,77,1)",
			null, new[] { "ammo_pompe", "shotgun_ammo" } ),
		new ResourceItemDefinition( "ammo_heavy", "Munitions lourdes", 30, "ui/items/ammo_heavy.png", "rgba(128,128,230,1)",
			null, new[] { "ammo_lourd", "heavy_ammo" } ),
		new ResourceItemDefinition( "ammo_arrow", "Flèches", 50, "ui/items/ammo_arrow.png", "rgba(190,150,95,1)",
			"flèches", new[] { "arrow_ammo", "arrows" } ),
		new ResourceItemDefinition( "rabbit_meat", "Viande de lapin", int.MaxValue, "ui/items/rabbit__meat.png",
			"rgba(180,100,90,1)", null, new[] { "rabbit__meat" } ),
		new ResourceItemDefinition( "rabbit_skin", "Peau de lapin", int.MaxValue, "ui/items/rabbit_skin.png",
			"rgba(165,140,115,1)", null ),
		new ResourceItemDefinition( "cooked_rabbit_meat", "Viande de lapin cuite", 10, null, "rgba(150,85,55,1)", null ),
		new ResourceItemDefinition( "rabbit_stew", "Ragoût de lapin", 5, null, "rgba(170,110,60,1)", null ),
	];

	/// <summary>
	/// Keys are stored lowercase to match the lowercasing done in NormalizeResourceId. Blank keys
	/// are ignored, and a repeated key keeps its last canonical id.
	/// </summary>
	private static void RegisterKey( string key, string canonical )
	{
		var k = key.Trim().ToLowerInvariant();
		if ( string.IsNullOrEmpty( k ) )
		{
			return;
		}

		CanonicalByKey[ k ] = canonical;
	}

	/// <summary>Id canonique (minuscules) après alias ; inconnu → <code>raw</code> trim + lower.</summary>
	public static string NormalizeResourceId( string raw )
	{
		// The reload check runs before the blank test, so even a blank call can trigger a rebuild.
		EnsureLoaded();
		if ( string.IsNullOrWhiteSpace( raw ) )
		{
			return "";
		}

		var k = raw.Trim().ToLowerInvariant();
		// Unknown keys come back as their normalised text. With the defaults, " Rock " gives
		// "pierre" and " Sand " gives "sand".
		return CanonicalByKey.TryGetValue( k, out var c ) ? c : k;
	}

	public static bool TryGetResource( string raw, out ResourceItemDefinition def )
	{
		def = null;
		if ( string.IsNullOrWhiteSpace( raw ) )
		{
			return false;
		}

		// An unknown id normalises to itself but has no entry in ByCanonical, so the method
		// returns false with def null.
		var c = NormalizeResourceId( raw );
		return ByCanonical.TryGetValue( c, out def );
	}

	public static int GetMaxStack( string resourceId )
	{
		EnsureLoaded();
		if ( string.IsNullOrEmpty( resourceId ) )
		{
			return int.MaxValue;
		}

		// int.MaxValue serves as "no stack limit" for unknown or empty ids.
		return TryGetResource( resourceId, out var d ) ? d.MaxStack : int.MaxValue;
	}

	public static string GetDisplayName( string resourceId )
	{
		EnsureLoaded();
		if ( string.IsNullOrWhiteSpace( resourceId ) )
		{
			return "";
		}

		// For unknown ids, the trimmed raw text is returned with its original case.
		return TryGetResource( resourceId, out var d ) ? d.DisplayName : resourceId.Trim();
	}

	public static string GetUiColorRgba( string resourceId )
	{
		EnsureLoaded();
		if ( string.IsNullOrWhiteSpace( resourceId ) )
		{
			return UnknownColor;
		}

		return TryGetResource( resourceId, out var d ) ? d.UiColorRgba : DefaultResourceColor;
	}

	/// <summary>Icône sous <code>ui/items/</code> ou null (pierre, mesh seul, etc.).</summary>
	public static string TryGetResourceIconPath( string resourceId )
	{
		EnsureLoaded();
		if ( string.IsNullOrWhiteSpace( resourceId ) )
		{
			return null;
		}

		return TryGetResource( resourceId, out var d ) ? d.IconPath : null;
	}

	/// <summary>Mot après le compteur sur l’étiquette de chantier (ex. « 2/4 bâtons »).</summary>
	public static string GetChantierMaterialLowerPlural( string resourceId )
	{
		EnsureLoaded();
		if ( string.IsNullOrWhiteSpace( resourceId ) )
		{
			return "";
		}

		// The plural is used when present. Otherwise the display name is lowercased: "log" with
		// the defaults gives "bûche", and an unknown "Sand" gives "sand".
		return TryGetResource( resourceId, out var d ) && !string.IsNullOrEmpty( d.ChantierPluralLower )
			? d.ChantierPluralLower
			: GetDisplayName( resourceId ).ToLowerInvariant();
	}

	public static string GetAmmoTypeDisplayName( AmmoType t ) => t switch
	{
		AmmoType.Legere => "Légères",
		AmmoType.Moyen => "Moyen",
		AmmoType.Pompe => "Pompe",
		AmmoType.Lourd => "Lourd",
		AmmoType.Fleche => "Flèches",
		_ => "",
	};

	/// <summary>
	/// These colours match the default ammo_light, ammo_medium, ammo_shotgun, ammo_heavy and
	/// ammo_arrow entries, but they are hard-coded, so JSON edits do not change them.
	/// </summary>
	public static string GetAmmoTypeColorRgba( AmmoType t ) => t switch
	{
		AmmoType.Legere => "rgba(230,230,230,1)",
		AmmoType.Moyen => "rgba(77,204,102,1)",
		AmmoType.Pompe => "rgba(204,128,77,1)",
		AmmoType.Lourd => "rgba(128,128,230,1)",
		AmmoType.Fleche => "rgba(190,150,95,1)",
		_ => UnknownColor,
	};

	/// <summary>
	/// A null weapon gives a null id, which matches no case and returns UnknownColor. The id match
	/// is case-sensitive.
	/// </summary>
	public static string GetWeaponColorRgba( WeaponData w ) => w?.Id switch
	{
		"Pistol" => "rgba(230,230,230,1)",
		"Shotgun" => "rgba(204,128,77,1)",
		"AR" => "rgba(77,204,102,1)",
		"Sniper" => "rgba(128,128,230,1)",
		"Axe" => "rgba(139,90,43,1)",
		"Bow" => "rgba(120,85,55,1)",
		_ => UnknownColor,
	};
}

/// <summary>Racine du JSON (<code>items</code>).</summary>
internal sealed class ItemCatalogFileDto
{
	[JsonPropertyName( "items" )]
	public List<ItemCatalogEntryDto> Items { get; set; }
}

/// <summary>Une entrée du tableau JSON ; champs optionnels ou absents = valeurs par défaut.</summary>
internal sealed class ItemCatalogEntryDto
{
	[JsonPropertyName( "canonicalId" )]
	public string CanonicalId { get; set; }

	[JsonPropertyName( "displayName" )]
	public string DisplayName { get; set; }

	/// <summary>Si absent ou ≤ 0, traité comme illimité (<see cref="int.MaxValue"/>).</summary>
	[JsonPropertyName( "maxStack" )]
	public int? MaxStack { get; set; }

	[JsonPropertyName( "iconPath" )]
	public string IconPath { get; set; }

	[JsonPropertyName( "uiColorRgba" )]
	public string UiColorRgba { get; set; }

	[JsonPropertyName( "chantierPluralLower" )]
	public string ChantierPluralLower { get; set; }

	[JsonPropertyName( "aliases" )]
	public List<string> Aliases { get; set; }
}

/// <summary>Définition d’une ressource inventaire pour UI + stacks.</summary>
public sealed class ResourceItemDefinition
{
	public string CanonicalId { get; }
	public string DisplayName { get; }
	public int MaxStack { get; }
	public string IconPath { get; }
	public string UiColorRgba { get; }
	public string ChantierPluralLower { get; }
	public IReadOnlyList<string> Aliases { get; }

	/// <summary>
	/// Values are stored as given; only a null alias array is replaced by an empty one.
	/// </summary>
	public ResourceItemDefinition( string canonicalId, string displayName, int maxStack, string iconPath, string uiColorRgba,
		string chantierPluralLower, string[] aliases = null )
	{
		CanonicalId = canonicalId;
		DisplayName = displayName;
		MaxStack = maxStack;
		IconPath = iconPath;
		UiColorRgba = uiColorRgba;
		ChantierPluralLower = chantierPluralLower;
		Aliases = aliases ?? System.Array.Empty<string>();
	}
}

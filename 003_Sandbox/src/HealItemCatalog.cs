/*
 * Maps normalised resource ids to heal definitions loaded from the mounted JSON, using the same
 * CRC probe every 0.35 s as the item catalog. There are no built-in defaults: a missing or
 * unreadable file gives an empty table, and then no item heals. TryGet reloads when needed,
 * normalises the id through GameItemCatalog (which may reload too) and looks it up with an ordinal
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Consommables de soin : <code>Assets/config/heal_items.json</code>, monté en <code>config/heal_items.json</code>.
/// Hot-reload CRC pour itérer sans recompiler.
/// </summary>
public static class HealItemCatalog
{
	public const string ConfigVirtualPath = "config/heal_items.json";

	private const float HotReloadCrcIntervalSeconds = 0.35f;
	private static float s_lastCrcProbeTime = float.MinValue;
	private static ulong s_catalogCrcAtLastBuild = ulong.MaxValue;
	private static ulong s_probedCrc;
	private static bool s_builtOnce;
	private static Dictionary<string, HealItemDefinition> s_byResource = new( StringComparer.Ordinal );

	private static void EnsureLoaded()
	{
		var now = Time.Now;
		if ( !s_builtOnce || now - s_lastCrcProbeTime >= HotReloadCrcIntervalSeconds )
		{
			s_lastCrcProbeTime = now;
			var fsc = FileSystem.Mounted;
			s_probedCrc = fsc.FileExists( ConfigVirtualPath ) ? fsc.GetCrc( ConfigVirtualPath ) : 0UL;
		}

		if ( s_builtOnce && s_probedCrc == s_catalogCrcAtLastBuild )
		{
			return;
		}

		RebuildFromDisk( s_probedCrc );
	}

	private static void RebuildFromDisk( ulong crcUsed )
	{
		var fs = FileSystem.Mounted;
		var file = fs.FileExists( ConfigVirtualPath )
			? fs.ReadJsonOrDefault<HealItemFileDto>( ConfigVirtualPath )
			: null;
		file ??= new HealItemFileDto();
		file.Items ??= [];

		// Invalid rows are dropped. Ids are normalised through aliases before grouping, so rows
		// for "rock" and "pierre" collapse into one entry and the last row wins.
		s_byResource = file.Items
			.Where( IsValid )
			.Select( BuildDefinition )
			.GroupBy( x => x.ResourceId, StringComparer.Ordinal )
			.ToDictionary( g => g.Key, g => g.Last(), StringComparer.Ordinal );

		s_catalogCrcAtLastBuild = crcUsed;
		s_builtOnce = true;
	}

	private static bool IsValid( HealItemDto dto )
	{
		if ( dto == null || string.IsNullOrWhiteSpace( dto.ResourceId ) )
		{
			return false;
		}

		// A row is valid with a positive amount, or with both a positive rate and a positive
		// duration. An amount of 0 with 5 per second for 0 s is dropped.
		return dto.HealAmount > 0 || ( dto.HealPerSecond > 0 && dto.DurationSeconds > 0 );
	}

	private static HealItemDefinition BuildDefinition( HealItemDto dto )
	{
		var id = GameItemCatalog.NormalizeResourceId( dto.ResourceId );
		// Any heal type other than "instant" (trimmed, case ignored) becomes OverTime, including a
		// missing one.
		var type = string.Equals( dto.HealType?.Trim(), "instant", StringComparison.OrdinalIgnoreCase )
			? HealItemType.Instant
			: HealItemType.OverTime;

		return new HealItemDefinition(
			id,
			type,
			Math.Max( 0f, dto.HealAmount ),
			Math.Max( 0f, dto.HealPerSecond ),
			Math.Max( 0f, dto.DurationSeconds ) );
	}

	public static bool TryGet( string resourceId, out HealItemDefinition def )
	{
		EnsureLoaded();
		def = default;
		// Null becomes "", and a blank id normalises to "", which is rejected before the lookup.
		var id = GameItemCatalog.NormalizeResourceId( resourceId ?? "" );
		return !string.IsNullOrEmpty( id ) && s_byResource.TryGetValue( id, out def );
	}

	public static bool IsHealItem( string resourceId ) => TryGet( resourceId, out _ );
}

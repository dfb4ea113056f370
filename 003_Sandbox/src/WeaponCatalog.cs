/*
 * Loads weapon definitions from a mounted JSON file into a case-insensitive dictionary and serves
 * lookups from it. Every GetById call first goes through EnsureLoaded, which probes the file's CRC
 * at most every 0.35 seconds and calls Rebuild only when that CRC differs from the one recorded at
 * the last build. Rebuild turns each JSON entry into a WeaponData through TryBuildWeapon, and
 * falls back to built-in defaults when no entry survives. All state is static and shared by every
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Sandbox;

/// <summary>Armes data-driven : <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">Assets/config/weapons.json</code> monté en <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">config/weapons.json</code>. Relu quand le CRC change (même principe que <see cref="GameItemCatalog"/>).</summary>
public static class WeaponCatalog
{
	public const string ConfigVirtualPath = "config/weapons.json";

	/// <summary>
	/// Keyed by trimmed Id, ignoring case, so "pistol" finds "Pistol", and a later JSON entry with
	/// such a duplicate id replaces the earlier one.
	/// </summary>
	private static readonly Dictionary<string, WeaponData> ById = new( StringComparer.OrdinalIgnoreCase );
	private const float HotReloadCrcIntervalSeconds = 0.35f;
	private static float s_lastCrcProbeTime = float.MinValue;
	private static ulong s_probedCrc;
	/// <summary>
	/// A missing file probes as CRC 0, so removing it still changes the CRC and triggers a rebuild;
	/// s_builtOnce forces the first build whatever this starts at.
	/// </summary>
	private static ulong s_catalogCrcAtLastBuild = ulong.MaxValue;
	private static bool s_builtOnce;

	private static void EnsureLoaded()
	{
		var now = Time.Now;
		// Example: built at time 10.0; a call at 10.2 skips the probe and compares the stale CRC,
		// so nothing rebuilds; a call at 10.4 probes again.
		if ( !s_builtOnce || (now - s_lastCrcProbeTime) >= HotReloadCrcIntervalSeconds )
		{
			s_lastCrcProbeTime = now;
			var mounted = FileSystem.Mounted;
			s_probedCrc = mounted.FileExists( ConfigVirtualPath )
				? mounted.GetCrc( ConfigVirtualPath )
				: 0UL;
		}

		if ( s_builtOnce && s_probedCrc == s_catalogCrcAtLastBuild )
			return;

		Rebuild( s_probedCrc );
	}

	private static void Rebuild( ulong crcUsed )
	{
		// Clearing first means a file that now yields no valid entries leaves only the defaults,
		// not weapons from the previous build.
		ById.Clear();
		var mounted = FileSystem.Mounted;

		WeaponsFileDto file = null;
		if ( mounted.FileExists( ConfigVirtualPath ) )
			file = mounted.ReadJsonOrDefault<WeaponsFileDto>( ConfigVirtualPath );

		var list = file?.Weapons;
		if ( list != null && list.Count > 0 )
		{
			foreach ( var d in list )
			{
				var w = TryBuildWeapon( d );
				if ( w == null || string.IsNullOrWhiteSpace( w.Id ) )
					continue;
				var key = w.Id.Trim();
				ById[key] = w;
			}
		}

		// Defaults apply only when not one entry was valid; a file with a single valid weapon
		// gives a catalog of just that weapon.
		if ( ById.Count == 0 )
		{
			foreach ( var fallback in GetEmbeddedDefaults() )
				ById[fallback.Id] = fallback;
		}

		// Stores the probed CRC, not a fresh one, so a file changed between probe and read is
		// rebuilt again at the next probe.
		s_catalogCrcAtLastBuild = crcUsed;
		s_builtOnce = true;
	}

	/// <summary>Données de secours si le JSON est absent ou sans entrées valides.</summary>
	private static IEnumerable<WeaponData> GetEmbeddedDefaults()
	{
		// Properties not set here keep WeaponData's initializers, e.g. the Axe keeps
		// PelletsPerShot 1.
		yield return new WeaponData
		{
			Id = "Pistol",
			DisplayName = "Pistolet",
			FireType = WeaponFireType.Hitscan,
			BaseSpreadDegrees = 2.5f,
			FireIntervalSeconds = 0.25f,
			PelletsPerShot = 1,
			MagazineCapacity = 12,
			ReloadDurationSeconds = 1.2f,
			AmmoType = AmmoType.Legere,
			DamagePerPellet = 14f,
		};
		yield return new WeaponData
		{
			Id = "Shotgun",
			DisplayName = "Pompe",
			FireType = WeaponFireType.Hitscan,
			BaseSpreadDegrees = 4f,
			FireIntervalSeconds = 0.9f,
			PelletsPerShot = 8,
			PelletSpreadDegrees = 3f,
			MagazineCapacity = 8,
			ReloadDurationSeconds = 2.5f,
			AmmoType = AmmoType.Pompe,
			DamagePerPellet = 9f,
		};
		yield return new WeaponData
		{
			Id = "AR",
			DisplayName = "Fusil d'assaut",
			FireType = WeaponFireType.Hitscan,
			BaseSpreadDegrees = 2.2f,
			FireIntervalSeconds = 0.1f,
			PelletsPerShot = 1,
			MagazineCapacity = 30,
			ReloadDurationSeconds = 2.0f,
			AmmoType = AmmoType.Moyen,
			DamagePerPellet = 18f,
		};
		yield return new WeaponData
		{
			Id = "Sniper",
			DisplayName = "Sniper",
			FireType = WeaponFireType.Hitscan,
			BaseSpreadDegrees = 0.05f,
			FireIntervalSeconds = 0.85f,
			PelletsPerShot = 1,
			MagazineCapacity = 5,
			ReloadDurationSeconds = 2.2f,
			AmmoType = AmmoType.Lourd,
			DamagePerPellet = 55f,
			MovementSpreadScale = 280f,
			MaxMovementSpreadCap = 1400f,
		};
		yield return new WeaponData
		{
			Id = "Axe",
			DisplayName = "Hache",
			FireType = WeaponFireType.Melee,
			FireIntervalSeconds = 0.72f,
			MeleeRange = 30f,
			MagazineCapacity = 1,
			ReloadDurationSeconds = 0f,
			AmmoType = AmmoType.Legere,
			DamagePerPellet = 48f,
		};
		yield return new WeaponData
		{
			Id = "Bow",
			DisplayName = "Arc",
			FireType = WeaponFireType.Projectile,
			BaseSpreadDegrees = 0.5f,
			FireIntervalSeconds = 0.35f,
			PelletsPerShot = 1,
			MagazineCapacity = 1,
			ReloadDurationSeconds = 0f,
			AmmoType = AmmoType.Fleche,
			DamagePerPellet = 35f,
		};
	}

	private static WeaponData TryBuildWeapon( WeaponEntryDto d )
	{
		if ( d == null || string.IsNullOrWhiteSpace( d.Id ) )
			return null;

		// Parsing ignores case and surrounding spaces; a missing or unknown name gives Hitscan,
		// and for ammo below, Legere.
		if ( !Enum.TryParse<WeaponFireType>( d.FireType?.Trim() ?? "", true, out var fire ) )
			fire = WeaponFireType.Hitscan;

		if ( !Enum.TryParse<AmmoType>( d.AmmoType?.Trim() ?? "", true, out var ammo ) )
			ammo = AmmoType.Legere;

		// A default WeaponData supplies the fallback for magazine, reload and damage, which are
		// floored at 0. Pellets are clamped to 1..64, so 0 gives 1 and 100 gives 64; spread,
		// interval, range and movement values pass through unchecked.
		var defaults = new WeaponData();
		return new WeaponData
		{
			Id = d.Id.Trim(),
			DisplayName = string.IsNullOrWhiteSpace( d.DisplayName ) ? d.Id.Trim() : d.DisplayName.Trim(),
			FireType = fire,
			MeleeRange = d.MeleeRange ?? 100f,
			BaseSpreadDegrees = d.BaseSpreadDegrees ?? 2f,
			FireIntervalSeconds = d.FireIntervalSeconds ?? 0.2f,
			PelletsPerShot = Math.Clamp( d.PelletsPerShot ?? 1, 1, 64 ),
			PelletSpreadDegrees = d.PelletSpreadDegrees ?? 0f,
			MagazineCapacity = Math.Max( 0, d.MagazineCapacity ?? defaults.MagazineCapacity ),
			ReloadDurationSeconds = Math.Max( 0f, d.ReloadDurationSeconds ?? defaults.ReloadDurationSeconds ),
			AmmoType = ammo,
			DamagePerPellet = Math.Max( 0f, d.DamagePerPellet ?? defaults.DamagePerPellet ),
			MovementSpreadScale = d.MovementSpreadScale ?? 1f,
			MaxMovementSpreadCap = d.MaxMovementSpreadCap ?? 0f,
		};
	}

	/// <summary>Retourne une instance partagée (lecture seule côté gameplay) ; ne pas modifier en runtime.</summary>
	public static WeaponData GetById( string id )
	{
		// The reload check runs before id is validated, so even a blank id can trigger a probe or
		// rebuild.
		EnsureLoaded();
		if ( string.IsNullOrWhiteSpace( id ) )
			return null;
		// Returns the stored instance itself, so a caller's changes persist until the next
		// rebuild.
		return ById.TryGetValue( id.Trim(), out var w ) ? w : null;
	}
}

internal sealed class WeaponsFileDto
{
	[JsonPropertyName( "weapons" )]
	public List<WeaponEntryDto> Weapons { get; set; }
}

/// <summary>
/// Nullable numbers let an absent key fall back in TryBuildWeapon instead of reading as 0.
/// </summary>
internal sealed class WeaponEntryDto
{
	[JsonPropertyName( "id" )] public string Id { get; set; }
	[JsonPropertyName( "displayName" )] public string DisplayName { get; set; }
	[JsonPropertyName( "fireType" )] public string FireType { get; set; }
	[JsonPropertyName( "meleeRange" )] public float? MeleeRange { get; set; }
	[JsonPropertyName( "baseSpreadDegrees" )] public float? BaseSpreadDegrees { get; set; }
	[JsonPropertyName( "fireIntervalSeconds" )] public float? FireIntervalSeconds { get; set; }
	[JsonPropertyName( "pelletsPerShot" )] public int? PelletsPerShot { get; set; }
	[JsonPropertyName( "pelletSpreadDegrees" )] public float? PelletSpreadDegrees { get; set; }
	[JsonPropertyName( "magazineCapacity" )] public int? MagazineCapacity { get; set; }
	[JsonPropertyName( "reloadDurationSeconds" )] public float? ReloadDurationSeconds { get; set; }
	[JsonPropertyName( "ammoType" )] public string AmmoType { get; set; }
	[JsonPropertyName( "damagePerPellet" )] public float? DamagePerPellet { get; set; }
	[JsonPropertyName( "movementSpreadScale" )] public float? MovementSpreadScale { get; set; }
	[JsonPropertyName( "maxMovementSpreadCap" )] public float? MaxMovementSpreadCap { get; set; }
}

/*
 * Keeps three client-only preferences in a JSON file under the data file system and exposes them
 * as static properties. Every getter and setter first calls EnsureLoaded, which reads the file at
 * most once per session. Every setter then writes the whole object back at once. A failed load or
 * save is logged as a warning, and the values in memory stay in use.
 */
using System;
using System.Text.Json;
using Sandbox;

/// <summary>
/// Préférences locales (hors moteur) persistées dans <see cref="FileSystem.Data"/>.
/// </summary>
[Description( "Préférences locales (hors moteur) persistées dans <span style=\"color: #4EC9B0;\">FileSystem</span>.<span style=\"color: #DCDCDC;\">Data</span>." )]
public static class ClientLocalSettings
{
	private const string RelativePath = "the_first_spark_client_settings.json";
	private static bool _loaded;
	private static Data _data = new();

	public sealed class Data
	{
		[DefaultValue( 100f )]
		public float UiScalePercent { get; set; } = 100f;

		public bool ReduceCameraMotion { get; set; }

		public bool HighContrastUi { get; set; }
	}

	public static float UiScalePercent
	{
		get { EnsureLoaded(); return _data.UiScalePercent; }
		set
		{
			EnsureLoaded();
			// Only the setter clamps: 200 is stored as 160 and 50 as 70, while a value read from
			// the file is returned as it is.
			_data.UiScalePercent = Math.Clamp( value, 70f, 160f );
			Save();
		}
	}

	[Description( "Réduit la vitesse de rotation caméra (A/E) pour le confort." )]
	public static bool ReduceCameraMotion
	{
		get { EnsureLoaded(); return _data.ReduceCameraMotion; }
		set
		{
			EnsureLoaded();
			_data.ReduceCameraMotion = value;
			Save();
		}
	}

	[Description( "Contraste renforcé pour le menu pause / échap (styles dédiés)." )]
	public static bool HighContrastUi
	{
		get { EnsureLoaded(); return _data.HighContrastUi; }
		set
		{
			EnsureLoaded();
			_data.HighContrastUi = value;
			Save();
		}
	}

	public static void EnsureLoaded()
	{
		if ( _loaded )
			return;

		// The flag is set before reading, so a missing, empty or unreadable file is not retried
		// and the defaults from new Data() remain.
		_loaded = true;
		try
		{
			if ( !FileSystem.Data.FileExists( RelativePath ) )
				return;

			var json = FileSystem.Data.ReadAllText( RelativePath );
			if ( string.IsNullOrWhiteSpace( json ) )
				return;

			var loaded = JsonSerializer.Deserialize<Data>( json, JsonOpts );
			if ( loaded is not null )
				_data = loaded;
		}
		catch ( Exception ex )
		{
			Log.Warning( $"[ClientLocalSettings] Load failed: {ex.Message}" );
		}
	}

	private static void Save()
	{
		try
		{
			var json = JsonSerializer.Serialize( _data, JsonOpts );
			FileSystem.Data.WriteAllText( RelativePath, json );
		}
		catch ( Exception ex )
		{
			Log.Warning( $"[ClientLocalSettings] Save failed: {ex.Message}" );
		}
	}

	/// <summary>
	/// Properties are written in camelCase and matched without regard to case on read.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOpts = new()
	{
		WriteIndented = true,
		PropertyNameCaseInsensitive = true,
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
	};
}

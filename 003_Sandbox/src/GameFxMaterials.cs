/// <summary>Matériaux FX partagés (contour interaction, flash dégâts, loot brillant).</summary>
internal static class GameFxMaterials
{
	/// <summary>
	/// Each path is loaded lazily by its matching TryGet method, and each material has its own
	/// cache field and warned flag below.
	/// </summary>
	private const string WhiteOutlinePath = "materials/fx/white_outline.vmat";
	private const string RedOutlinePath = "materials/fx/red_outline.vmat";
	private const string DamageFlashPath = "materials/fx/damage_flash.vmat";
	private const string ShinnyPickupPath = "materials/fx/shinny_pickup.vmat";

	private static Material _whiteOutline;
	private static Material _redOutline;
	private static Material _damageFlash;
	private static Material _shinnyPickup;
	/// <summary>
	/// The warned flags limit each missing-material warning to one log per path. A failed load is
	/// still retried on every later call, because the cache field stays null.
	/// </summary>
	private static bool _warnedOutline;
	private static bool _warnedRedOutline;
	private static bool _warnedDamage;
	private static bool _warnedShinny;

	/// <summary>
	/// Returns the cached material when there is one. Otherwise it tries Material.Load, caches and
	/// returns a non-null result, or logs once and returns false with m set to null. The other
	/// three getters follow the same steps for their own path.
	/// </summary>
	public static bool TryGetWhiteOutline( out Material m )
	{
		m = _whiteOutline;
		if ( m != null )
			return true;

		var mat = Material.Load( WhiteOutlinePath );
		if ( mat != null )
		{
			_whiteOutline = mat;
			m = mat;
			return true;
		}

		if ( !_warnedOutline )
		{
			_warnedOutline = true;
			Log.Warning( $"[GameFxMaterials] Matériau introuvable : {WhiteOutlinePath}" );
		}

		m = null;
		return false;
	}

	public static bool TryGetRedOutline( out Material m )
	{
		m = _redOutline;
		if ( m != null )
			return true;

		var mat = Material.Load( RedOutlinePath );
		if ( mat != null )
		{
			_redOutline = mat;
			m = mat;
			return true;
		}

		if ( !_warnedRedOutline )
		{
			_warnedRedOutline = true;
			Log.Warning( $"[GameFxMaterials] Matériau introuvable : {RedOutlinePath}" );
		}

		m = null;
		return false;
	}

	/// <summary>
	/// If this returns false, DamageFlashReceiver.PlayFlash returns early and shows no flash.
	/// </summary>
	public static bool TryGetDamageFlash( out Material m )
	{
		m = _damageFlash;
		if ( m != null )
			return true;

		var mat = Material.Load( DamageFlashPath );
		if ( mat != null )
		{
			_damageFlash = mat;
			m = mat;
			return true;
		}

		if ( !_warnedDamage )
		{
			_warnedDamage = true;
			Log.Warning( $"[GameFxMaterials] Matériau introuvable : {DamageFlashPath}" );
		}

		m = null;
		return false;
	}

	/// <summary>
	/// ShinyPickupPulse.ApplyOverrides calls this and skips applying the override when it returns
	/// false.
	/// </summary>
	public static bool TryGetShinnyPickup( out Material m )
	{
		m = _shinnyPickup;
		if ( m != null )
			return true;

		var mat = Material.Load( ShinnyPickupPath );
		if ( mat != null )
		{
			_shinnyPickup = mat;
			m = mat;
			return true;
		}

		if ( !_warnedShinny )
		{
			_warnedShinny = true;
			Log.Warning( $"[GameFxMaterials] Matériau introuvable : {ShinnyPickupPath}" );
		}

		m = null;
		return false;
	}
}

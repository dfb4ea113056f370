/// <summary>Data defining a weapon's behaviour: spread, fire rate, pellets (shotgun). Extensible for projectile weapons later (prefab, speed).</summary>
public class WeaponData
{
	/// <summary>Unique id for registry lookup (e.g. "Pistol", "Shotgun").</summary>
	public string Id { get; set; }

	/// <summary>Display name for UI / debug.</summary>
	public string DisplayName { get; set; }

	/// <summary>Hitscan, Projectile (ex. arc) ou Melee.</summary>
	[global::System.ComponentModel.DefaultValue( WeaponFireType.Hitscan )]
	public WeaponFireType FireType { get; set; } = WeaponFireType.Hitscan;

	/// <summary>Portée du rayon mêlée (unités monde). Ignoré si <see cref="FireType"/> n’est pas <see cref="WeaponFireType.Melee"/>.</summary>
	[global::System.ComponentModel.DefaultValue( 100f )]
	public float MeleeRange { get; set; } = 100f;

	/// <summary>Base spread angle in degrees (min accuracy). Sniper = low, shotgun = high.</summary>
	[global::System.ComponentModel.DefaultValue( 2f )]
	public float BaseSpreadDegrees { get; set; } = 2f;

	/// <summary>Seconds between shots (cadence).</summary>
	[global::System.ComponentModel.DefaultValue( 0.2f )]
	public float FireIntervalSeconds { get; set; } = 0.2f;

	/// <summary>Number of rays per shot. 1 = pistol/AR/sniper; &gt;1 = shotgun pellets.</summary>
	[global::System.ComponentModel.DefaultValue( 1 )]
	public int PelletsPerShot { get; set; } = 1;

	/// <summary>For shotgun: extra spread per pellet in degrees (on top of base).</summary>
	[global::System.ComponentModel.DefaultValue( 0f )]
	public float PelletSpreadDegrees { get; set; }

	/// <summary>Number of rounds in the magazine.</summary>
	[global::System.ComponentModel.DefaultValue( 12 )]
	public int MagazineCapacity { get; set; } = 12;

	/// <summary>Seconds to reload the magazine.</summary>
	[global::System.ComponentModel.DefaultValue( 1.5f )]
	public float ReloadDurationSeconds { get; set; } = 1.5f;

	/// <summary>Type de munitions utilisé par cette arme.</summary>
	[global::System.ComponentModel.DefaultValue( AmmoType.Legere )]
	public AmmoType AmmoType { get; set; } = AmmoType.Legere;

	/// <summary>Dégâts par rayon / pellet hitscan.</summary>
	[global::System.ComponentModel.DefaultValue( 12f )]
	public float DamagePerPellet { get; set; } = 12f;

	/// <summary>Multiplie la partie <b>additionnelle</b> du spread due à la vitesse : <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">1 + (vitesse/ref)*facteurContrôleur * cette valeur</code>. 1 = normal ; sniper élevé = dispersion énorme dès qu’on bouge.</summary>
	[global::System.ComponentModel.DefaultValue( 1f )]
	public float MovementSpreadScale { get; set; } = 1f;

	/// <summary>Plafond du multiplicateur de spread lié à la vitesse pour cette arme. 0 = utiliser <see cref="PlayerWeaponController.MaxSpeedSpreadMultiplier"/>.</summary>
	[global::System.ComponentModel.DefaultValue( 0f )]
	public float MaxMovementSpreadCap { get; set; }

	/// <summary>Définitions éditables dans <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">Assets/config/weapons.json</code> (monté <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">config/weapons.json</code>), rechargement à chaud.</summary>
	public static WeaponData GetById( string id )
	{
		return WeaponCatalog.GetById( id );
	}
}

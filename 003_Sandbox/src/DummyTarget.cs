using Sandbox;

/// <summary>
/// Simple hit dummy: turns red for a short time when hit by a bullet, then goes back to white.
/// Host sets WasHitThisFrame; value is synced to all clients.
/// </summary>
public sealed class DummyTarget : Component
{
	/// <summary>Optional identifier so hits can target a specific dummy when multiple are present.</summary>
	[Property] public string Id { get; set; }

	/// <summary>Stable id assigned by the host so all clients refer to the same dummy. Used for hit detection.</summary>
	[Sync] public int DummyNetworkId { get; set; }

	/// <summary>Copy of DummyNetworkId set on clients via SyncDummyIds RPC (scene objects don't replicate [Sync] to clients).</summary>
	public int LocalNetworkId{ get; private set; }

	/// <summary>Called by host RPC so clients can identify the same dummy by id.</summary>
	public void SetLocalNetworkId( int id ) => LocalNetworkId = id;

	/// <summary>How long (seconds) the dummy stays red after a hit.</summary>
	[Property] public float HitFlashDuration { get; set; } = 0.05f;

	/// <summary>Set to true by the host when this dummy is hit; replicated to clients.</summary>
	[Sync] public bool WasHitThisFrame { get; set; }

	ModelRenderer _renderer;
	TimeSince _timeSinceHit;
	bool _wasHitLastFrame;

	static int _nextHostId;

	protected override void OnStart()
	{
		_renderer = Components.Get<ModelRenderer>();
		if ( Networking.IsHost && DummyNetworkId == 0 )
			DummyNetworkId = ++_nextHostId;
	}

	protected override void OnUpdate()
	{
		if ( WasHitThisFrame && !_wasHitLastFrame )
			_timeSinceHit = 0f;
		_wasHitLastFrame = WasHitThisFrame;

		var flashing = WasHitThisFrame && _timeSinceHit < HitFlashDuration;
		if ( _renderer.IsValid() )
			_renderer.Tint = flashing ? Color.Red : Color.White;

		// Flash fini : chaque machine (le tir est diffusé à tous) réarme le mannequin pour le coup suivant.
		if ( WasHitThisFrame && !flashing )
			WasHitThisFrame = false;
	}
}

/// <summary>Noyau hitscan partagé (joueur + IA) : trace + application des dégâts côté host via <span style="color: #4EC9B0;">HealthComponent</span>.<span style="color: #DCDCDC;">DamageSyncId</span>.</summary>
public static class HitscanCombat
{
	/// <summary>
	/// Tag « pass-through arme » : le raycast tir <b>ignore</b> ces colliders (ils ne bloquent pas la balle),
	/// mais les dégâts restent via <see cref="HealthComponent"/> si un parent a encore de la vie.
	/// Ex. fût : <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">HitscanCombat.WeaponPassThroughTag</code> sur le GameObject du corps.
	/// </summary>
	public const string WeaponPassThroughTag = "weapon_pass";

	/// <summary>
	/// Trace hitscan pour les dégâts. N’ignore pas les objets rendus transparents par <see cref="CameraOcclusion"/>
	/// (obstacles réels). Le regard / point curseur utilise une trace séparée qui les ignore.
	/// </summary>
	public static bool TraceHitscan( Scene scene, Vector3 from, Vector3 direction, float maxDistance,
		GameObject ignoreHierarchy, out Vector3 hitPoint, out GameObject hitObject )
	{
		hitPoint = default;
		hitObject = null;
		if ( scene is null )
			return false;

		var tr = scene.Trace.Ray( new Ray( from, direction ), maxDistance ).IgnoreGameObjectHierarchy( ignoreHierarchy );
		tr = tr.WithoutTags( WeaponPassThroughTag );

		var res = tr.Run();
		if ( !res.Hit )
			return false;

		hitPoint = res.EndPosition;
		hitObject = res.GameObject;
		return true;
	}

	/// <summary>Host uniquement : applique un montant de dégâts par id synchronisé (0 = ignorer).</summary>
	public static void ApplyHostDamageForPellets( int[] healthDamageSyncIds, float damagePerPellet, GameObject attacker )
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost || healthDamageSyncIds == null || damagePerPellet <= 0f )
			return;

		foreach ( var id in healthDamageSyncIds )
		{
			if ( id == 0 )
				continue;
			if ( !HealthComponent.TryGetByDamageSyncId( id, out var hc ) )
				continue;
			hc.ApplyDamage( damagePerPellet, attacker );
		}
	}
}

/*
 * Host-side weapon for NPCs: when play starts on the host or offline, it clones a weapon prefab
 * under a holder object, scales it, enables its direct children, caches the "MuzzlePoint" child
 * and network-spawns the clone. The prefab comes from the scene's weapon registry by WeaponId,
 * with a fixed per-id prefab path as fallback. HasClearShotAt traces a hitscan ray from the muzzle
 * toward a living target and accepts it only if the first hit belongs to that same target.
 * ApplySpread and the muzzle sound helper support firing.
 */
using System;
using System.Linq;
using Sandbox;

/// <summary>
/// Arme hitscan host-only pour les NPC humains. Réutilise les stats de <see cref="WeaponData"/>
/// et peut afficher le prefab visuel de l'arme joueur.
/// </summary>
public sealed partial class NpcWeaponController : Component
{
	/// <summary>Optionnel : registry de la scène (auto-résolu sinon).</summary>
	[Property] public WeaponRegistry Registry { get; set; }

	/// <summary>GO parent du visuel arme (cherche un enfant nommé « Weapon » si null).</summary>
	[Property] public GameObject WeaponHolder { get; set; }

	/// <summary>
	/// WeaponId drives the registry lookup, the fallback prefab path and ResolveWeaponData. Ids
	/// other than Pistol, Shotgun, AR and Sniper get no fallback prefab, and unknown ids fall back
	/// to the AR data.
	/// </summary>
	[Property] public string WeaponId { get; set; } = "AR";

	/// <summary>
	/// Caps the ray length in HasClearShotAt even when the caller passes a larger maxRange.
	/// </summary>
	[Property] public float MaxRange { get; set; } = 2800f;

	[Property] public float MuzzleHeight { get; set; } = 32f;

	/// <summary>
	/// Applied as a uniform local scale on the clone, so 0.5 halves it on every axis.
	/// </summary>
	[Property] public float WeaponScale { get; set; } = 0.5f;

	/// <summary>Multiplicateur sur les dégâts (bots moins létaux que le joueur).</summary>
	[Property, DefaultValue(0.36f)] public float DamageScale { get; set; } = 0.36f;

	/// <summary>Multiplie l'intervalle de tir (&gt; 1 = cadence plus lente).</summary>
	[Property, DefaultValue(2.75f)] public float FireIntervalScale { get; set; } = 2.75f;

	/// <summary>Multiplicateur de dispersion.</summary>
	[Property, DefaultValue(2.4f)] public float SpreadScale { get; set; } = 2.4f;

	/// <summary>Dispersion additive en degrés.</summary>
	[Property, DefaultValue(4f)] public float ExtraSpreadDegrees { get; set; } = 4f;

	/// <summary>Nombre de tirs par rafale (0 = tir continu sans pause).</summary>
	[Property, DefaultValue(4)] public int ShotsPerBurst { get; set; } = 4;

	[Property, DefaultValue(0.75f)] public float BurstRestMinSeconds { get; set; } = 0.75f;

	[Property, DefaultValue(1.55f)] public float BurstRestMaxSeconds { get; set; } = 1.55f;

	private TimeSince _sinceShot;
	private int _shotsInBurst;
	private bool _burstResting;
	private TimeSince _burstRestTimer;
	private float _burstRestDuration;
	private GameObject _weaponVisual;
	private GameObject _muzzlePoint;

	protected override void OnStart()
	{
		// Clients skip this; the host's clone reaches them through NetworkSpawn in
		// SpawnWeaponVisual.
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;

		SpawnWeaponVisual();
	}

	/// <summary>Respawn le visuel si le WeaponId a changé en cours de jeu.</summary>
	public void RefreshWeaponVisual()
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;

		// Destroying the old clone and clearing both references first keeps _muzzlePoint from
		// pointing into a destroyed clone once the new one is spawned.
		if ( _weaponVisual != null && _weaponVisual.IsValid )
		{
			_weaponVisual.Destroy();
			_weaponVisual = null;
			_muzzlePoint = null;
		}

		SpawnWeaponVisual();
	}

	/// <summary>Vrai si un raycast depuis le muzzle peut toucher <paramref name="targetRoot"/> directement (pas d'obstacle entre les deux).</summary>
	public bool HasClearShotAt( GameObject targetRoot, float maxRange )
	{
		if ( targetRoot == null || !targetRoot.IsValid )
			return false;

		// Looking in parents too lets a child object of the target still resolve to its owning
		// health. A dead or health-less target is never a clear shot.
		var hp = targetRoot.Components.Get<HealthComponent>( FindMode.InSelf | FindMode.InParent );
		if ( hp == null || !hp.IsAlive )
			return false;

		var muzzle = GetMuzzlePosition();
		// Aims 24 units above the target root. With the muzzle at (100,0,32) and the target at the
		// origin, toward is (-100,0,-8) and dist is about 100.3.
		var toward = targetRoot.WorldPosition + Vector3.Up * 24f - muzzle;
		var dist = toward.Length;
		if ( dist > maxRange || dist < 0.001f )
			return false;

		// The ray runs 24 units past the aim point so it can reach the target's collider, but
		// never beyond MaxRange: a dist of 500 gives 524, and a dist of 2790 gives 2800.
		var rayLen = Math.Min( MaxRange, dist + 24f );
		if ( !HitscanCombat.TraceHitscan( Scene, muzzle, toward / dist, rayLen, GameObject, out _, out var hitGo ) )
			return false;

		// A wall or another character hit first resolves to a different or null health, so the
		// result is false.
		var hitHp = hitGo.Components.Get<HealthComponent>( FindMode.InSelf | FindMode.InParent );
		return hitHp != null && hitHp == hp;
	}

	/// <summary>Joue le <see cref="SoundPointComponent"/> sur le MuzzlePoint du prefab arme, si présent.</summary>
	private void PlayMuzzleFireSound()
	{
		// Prefers the cached muzzle; if it is missing or destroyed, it searches only the visual's
		// direct children by name.
		var muzzle = _muzzlePoint;
		if ( muzzle == null || !muzzle.IsValid )
			muzzle = _weaponVisual != null && _weaponVisual.IsValid
				? _weaponVisual.Children.FirstOrDefault( c => c?.Name == "MuzzlePoint" )
				: null;

		if ( muzzle == null || !muzzle.IsValid )
			return;

		if ( muzzle.Components.Get<SoundPointComponent>( FindMode.InSelf ) is not { IsValid: true } sound )
			return;

		// With no SoundEvent set, the component's own StartSound is used. Otherwise its settings
		// are copied onto a fresh object at the muzzle, so each shot plays on its own emitter.
		if ( sound.SoundEvent == null )
		{
			sound.StartSound();
			return;
		}

		var tempGo = new GameObject( true, "TempNpcMuzzleFireSound" )
		{
			WorldPosition = muzzle.WorldPosition,
			WorldRotation = muzzle.WorldRotation,
		};

		var temp = tempGo.Components.Create<SoundPointComponent>();
		temp.SoundEvent = sound.SoundEvent;
		temp.PlayOnStart = false;
		temp.StopOnNew = false;
		temp.SoundOverride = sound.SoundOverride;
		temp.Volume = sound.Volume;
		temp.Pitch = sound.Pitch;
		temp.Force2d = sound.Force2d;
		temp.DistanceAttenuationOverride = sound.DistanceAttenuationOverride;
		temp.DistanceAttenuation = sound.DistanceAttenuation;
		temp.Distance = sound.Distance;
		temp.OcclusionOverride = sound.OcclusionOverride;
		temp.Occlusion = sound.Occlusion;
		temp.OcclusionRadius = sound.OcclusionRadius;
		temp.ReflectionOverride = sound.ReflectionOverride;
		temp.Reflections = sound.Reflections;
		temp.StartSound();

		// The temporary emitter removes itself after 4 seconds.
		var destroy = tempGo.Components.Create<TemporaryEffect>();
		destroy.DestroyAfterSeconds = 4f;
	}

	/// <summary>Clone du prefab (scène d'exemple ou <c>prefabs/weapons/Weapon_X.prefab</c>).</summary>
	private void SpawnWeaponVisual()
	{
		// An explicit WeaponHolder wins; otherwise the first direct child named "Weapon" is used.
		// Without a holder, no visual is made and _muzzlePoint stays null.
		var holder = WeaponHolder ?? GameObject.Children.FirstOrDefault( c => c.Name == "Weapon" );
		if ( holder == null || !holder.IsValid )
			return;

		_weaponVisual = CloneVisualUnderHolder( holder );
		if ( _weaponVisual == null || !_weaponVisual.IsValid )
			return;

		// The clone is reset to the holder's origin and rotation. Only direct children are
		// force-enabled; deeper descendants keep their own state.
		_weaponVisual.LocalPosition = Vector3.Zero;
		_weaponVisual.LocalRotation = Rotation.Identity;
		_weaponVisual.LocalScale = (Vector3)WeaponScale;
		_weaponVisual.Enabled = true;

		foreach ( var child in _weaponVisual.Children )
		{
			if ( child != null && child.IsValid )
				child.Enabled = true;
		}

		_muzzlePoint = _weaponVisual.Children.FirstOrDefault( c => c?.Name == "MuzzlePoint" );
		_weaponVisual.NetworkSpawn();
	}

	/// <summary>Registry scène, puis clone depuis <c>prefabs/weapons/</c>.</summary>
	private GameObject CloneVisualUnderHolder( GameObject holder )
	{
		var registry = WeaponRegistryLocator.Resolve( Scene, Registry );
		var prefab = registry?.GetPrefab( WeaponId );
		if ( prefab != null && prefab.IsValid )
			return prefab.Clone( new CloneConfig { Parent = holder } );

		// Reached when no registry resolves or the registry has no valid prefab for this id.
		var path = FallbackPrefabPath( WeaponId );
		if ( string.IsNullOrEmpty( path ) )
			return null;

		if ( !ResourceLibrary.TryGet<PrefabFile>( path, out var prefabFile ) || prefabFile == null )
			return null;

		if ( SceneUtility.GetPrefabScene( prefabFile ) is not { } prefabScene )
			return null;

		return prefabScene.Clone( new CloneConfig { Parent = holder } );
	}

	private static string FallbackPrefabPath( string id ) => id switch
	{
		"Pistol" => "prefabs/weapons/Weapon_Pistol.prefab",
		"Shotgun" => "prefabs/weapons/Weapon_Shotgun.prefab",
		"AR" => "prefabs/weapons/Weapon_AR.prefab",
		"Sniper" => "prefabs/weapons/Weapon_Sniper.prefab",
		_ => null,
	};

	private WeaponData ResolveWeaponData() => WeaponData.GetById( WeaponId ) ?? WeaponData.GetById( "AR" );

	/// <summary>
	/// Builds right and up axes around forward and offsets it by a random yaw and pitch, each in
	/// [-cone, cone] with cone = tan(degrees) × 0.5, then renormalises. For 10 degrees, tan is
	/// about 0.176 and cone is about 0.088, roughly 5 degrees per axis. Zero or negative degrees
	/// return forward unchanged.
	/// </summary>
	private static Vector3 ApplySpread( Vector3 forward, float degrees )
	{
		if ( degrees <= 0f )
			return forward;

		var rad = degrees * (MathF.PI / 180f);
		var right = Vector3.Cross( forward, Vector3.Forward );
		// When forward is nearly parallel to Vector3.Forward, the cross product is close to zero,
		// so Vector3.Right becomes the reference axis.
		if ( right.LengthSquared < 0.01f )
			right = Vector3.Cross( forward, Vector3.Right );
		right = right.Normal;
		var up = Vector3.Cross( forward, right ).Normal;
		var cone = MathF.Tan( rad ) * 0.5f;

		var yaw = (System.Random.Shared.NextSingle() * 2f - 1f) * cone;
		var pitch = (System.Random.Shared.NextSingle() * 2f - 1f) * cone;
		return (forward + right * yaw + up * pitch).Normal;
	}
}

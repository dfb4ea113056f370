/*
 * Finds a WeaponRegistry by trying, in order, an explicit reference, a static cache, the
 * GameManager's registry, then the first registry in the caller's scene, the active scene and the
 * GameManager's scene. A registry found after the cache step is cached and returned to later calls
 * while it stays valid, whatever scene they pass.
 */
using System.Linq;
using Sandbox;

/// <summary>Résolution partagée de <see cref="WeaponRegistry"/> (GameManager, scène courante, <see cref="Game.ActiveScene"/>).</summary>
public static class WeaponRegistryLocator
{
	private static WeaponRegistry _cachedRegistry;

	/// <param name="scene">Scène du composant appelant (ex. <see cref="Component.Scene"/>).</param>
	/// <param name="preferred">Référence explicite sur le composant, si assignée dans l’éditeur.</param>
	public static WeaponRegistry Resolve( Scene scene, WeaponRegistry preferred = null )
	{
		if ( preferred is not null && preferred.IsValid )
			return preferred;

		if ( _cachedRegistry is not null && _cachedRegistry.IsValid )
			return _cachedRegistry;

		var gm = scene?.GetAllComponents<GameManager>().FirstOrDefault()
			?? Game.ActiveScene?.GetAllComponents<GameManager>().FirstOrDefault();
		if ( gm?.WeaponRegistry is not null && gm.WeaponRegistry.IsValid )
		{
			_cachedRegistry = gm.WeaponRegistry;
			return gm.WeaponRegistry;
		}

		// Registries found by search are cached without the IsValid check applied to the
		// GameManager's.
		var reg = scene?.GetAllComponents<WeaponRegistry>().FirstOrDefault();
		if ( reg is not null )
		{
			_cachedRegistry = reg;
			return reg;
		}

		// Skipped when the active scene is the one already searched.
		if ( Game.ActiveScene is not null && Game.ActiveScene != scene )
		{
			reg = Game.ActiveScene.GetAllComponents<WeaponRegistry>().FirstOrDefault();
			if ( reg is not null )
			{
				_cachedRegistry = reg;
				return reg;
			}
		}

		if ( gm?.Scene is not null )
		{
			reg = gm.Scene.GetAllComponents<WeaponRegistry>().FirstOrDefault();
			if ( reg is not null )
			{
				_cachedRegistry = reg;
				return reg;
			}
		}

		return null;
	}
}

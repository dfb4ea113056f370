/*
 * Maps a world position to a biome by reading the dominant terrain material under it and matching
 * that material's resource path against an ordered list of substrings. SampleAt converts the
 * position into a ControlMap texel, takes the material index from it and passes the material to
 * MapMaterial for the string match. The terrain cached in OnStart is looked up again whenever it
 * is gone. Any missing piece (terrain, storage, control map, material) gives DefaultBiome.
 */
using Sandbox;
using System;
using System.Collections.Generic;
using System.Linq;

[Title( "World — Biome Map" )]
[Description( "Détermine le biome en un point du monde en lisant directement la couche dominante peinte sur le <b>Terrain</b> (via <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">TerrainStorage.ControlMap</code>). Ajoute une entrée dans <span style=\"color: #4EC9B0;\">BiomeMapConfig</span>.<span style=\"color: #DCDCDC;\">Mappings</span> avec <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">MaterialContains = \"forest\"</code> et <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">Biome = Forest</code> pour que les zones peintes avec <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">materials/environment/forest.tmat</code> deviennent le biome Forêt." )]
public sealed class BiomeMapConfig : Component
{
	[Property, DefaultValue( BiomeType.Plains ), Description( "Biome par défaut quand aucun mapping ne correspond." )]
	public BiomeType DefaultBiome { get; set; }

	/// <summary>
	/// Matching is by substring, so order matters: an entry for "forest" placed before "rainforest"
	/// would also claim rainforest materials.
	/// </summary>
	[Property, Description( "Liste des associations matériau terrain → biome. La première correspondance gagne." )]
	public List<BiomeMaterialMapping> Mappings { get; set; } = new();

	private Terrain _terrain;

	protected override void OnStart()
	{
		_terrain = Scene.GetAllComponents<Terrain>().FirstOrDefault();
	}

	[Description( "Retourne le biome à la position monde donnée en échantillonnant la couche de matériau dominante du terrain." )]
	public BiomeType SampleAt( Vector3 worldPos )
	{
		if ( _terrain is null || !_terrain.IsValid() )
			_terrain = Scene.GetAllComponents<Terrain>().FirstOrDefault();

		if ( _terrain is null || _terrain.Storage is null )
			return DefaultBiome;

		var storage = _terrain.Storage;

		if ( storage.ControlMap is null || storage.ControlMap.Length == 0 )
			return DefaultBiome;

		// Convertir en position locale du terrain.
		var localPos = _terrain.WorldTransform.PointToLocal( worldPos );

		float size = storage.TerrainSize;
		int resolution = storage.Resolution;

		// Normaliser dans [0, 1[ pour éviter les débordements d'index.
		float nx = Math.Clamp( localPos.x / size, 0f, 0.99999f );
		// Points outside the terrain are clamped onto its edge texels rather than rejected; the
		// 0.99999 cap sends localPos.x == size to texel 511 of 512 instead of 512.
		float ny = Math.Clamp( localPos.y / size, 0f, 0.99999f );

		// Worked trace: with TerrainSize 1000, Resolution 512 and local point (250, 500), nx is
		// 0.25 and ny 0.5, giving texel (128, 256) and index 256 * 512 + 128 = 131200.
		int texelX = (int)(nx * resolution);
		int texelY = (int)(ny * resolution);

		// ControlMap est un tableau aplati de taille resolution*resolution.
		int index = texelY * resolution + texelX;

		// Guards against a ControlMap shorter than Resolution squared.
		if ( index < 0 || index >= storage.ControlMap.Length )
			return DefaultBiome;

		// Les 5 bits de poids faible encodent l'index du matériau dominant.
		int matIndex = (int)storage.ControlMap[index] & 31;

		// The mask yields indices 0–31, so a terrain with fewer materials can still produce an
		// index past the list; that case also returns the default.
		if ( storage.Materials is null || matIndex >= storage.Materials.Count )
			return DefaultBiome;

		return MapMaterial( storage.Materials[matIndex] );
	}

	/// <summary>
	/// Both the identifier and each pattern are lower-cased, so matching ignores case. ResourceName
	/// is used only when ResourcePath is null. Null or blank entries are skipped, and the first
	/// pattern found anywhere in the identifier wins.
	/// </summary>
	private BiomeType MapMaterial( TerrainMaterial material )
	{
		if ( material is null || Mappings is null )
			return DefaultBiome;

		// Utilise le chemin de ressource du .tmat comme identifiant.
		string matId = (material.ResourcePath ?? material.ResourceName ?? "").ToLowerInvariant();

		foreach ( var mapping in Mappings )
		{
			if ( string.IsNullOrWhiteSpace( mapping?.MaterialContains ) )
				continue;

			if ( matId.Contains( mapping.MaterialContains.ToLowerInvariant() ) )
				return mapping.Biome;
		}

		return DefaultBiome;
	}
}

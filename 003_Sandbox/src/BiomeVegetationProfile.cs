/*
 * Holds settings only, with no logic of their own. VegetationEntry describes one prefab and how
 * its placement is randomised. BiomeVegetationProfile groups entries under a biome with a
 * per-chunk attempt count and the tags its ground raycast should ignore.
 */
using Sandbox;
using System;
using System.Collections.Generic;

/// <summary>
/// Entrée de végétation : un prefab à spawner avec des paramètres de placement aléatoire.
/// </summary>
[Title( "Vegetation Entry" )]
[Description( "Entrée de végétation : un prefab à spawner avec des paramètres de placement aléatoire." )]
public sealed class VegetationEntry
{
	/// <summary>
	/// Stored as a plain string; nothing in this class checks that the path exists.
	/// </summary>
	[Property, Description( "Chemin du prefab à instancier, relatif à <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">Assets/</code> (ex. <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">prefabs/world/tree.prefab</code>). Utilise une string plutôt que <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">GameObject</code> pour éviter les erreurs de désérialisation GUID quand la classe est imbriquée dans une liste de composant." )]
	public string PrefabPath { get; set; }

	/// <summary>
	/// Each entry's chance stands on its own, so the percentages across a profile need not sum to
	/// 100.
	/// </summary>
	[Property, Range( 0f, 100f ), DefaultValue( 100f ), Description( "Probabilité indépendante 0–100 % pour cette entrée, comme une ligne de loot." )]
	public float SpawnChancePercent { get; set; } = 100f;

	/// <summary>
	/// MinScale and MaxScale are separate properties sharing the 0.1–10 editor range; their
	/// defaults give a 20 % spread either side of 1.
	/// </summary>
	[Property, Range( 0.1f, 10f ), DefaultValue( 0.8f ), Description( "Échelle minimum." )]
	public float MinScale { get; set; } = 0.8f;

	[Property, Range( 0.1f, 10f ), DefaultValue( 1.2f ), Description( "Échelle maximum." )]
	public float MaxScale { get; set; } = 1.2f;

	/// <summary>
	/// Applied in local vertical space after placement; negative values sink the prefab into the
	/// ground.
	/// </summary>
	[Property, DefaultValue( 0f ), Description( "Offset vertical local appliqué après placement (pour enfoncer/sortir du sol)." )]
	public float VerticalOffset { get; set; } = 0f;

	[Property, DefaultValue( true ), Description( "Si vrai, applique une rotation aléatoire autour de l'axe Z (yaw)." )]
	public bool RandomYawRotation { get; set; } = true;
}

[Title( "Biome Vegetation Profile" )]
[Description( "Profil de végétation pour un biome donné. Référencé par <span style=\"color: #4EC9B0;\">WorldChunkManager</span>.<span style=\"color: #DCDCDC;\">Profiles</span>." )]
public sealed class BiomeVegetationProfile : Component
{
	/// <summary>
	/// The initializer matches the DefaultValue, so instances created in code and in the editor
	/// start with the same biome.
	/// </summary>
	[Property, DefaultValue( BiomeType.Forest ), Description( "Biome auquel s'applique ce profil." )]
	public BiomeType Biome { get; set; } = BiomeType.Forest;

	/// <summary>
	/// This is a number of placement attempts, so fewer items may end up placed; 0 means no
	/// attempts.
	/// </summary>
	[Property, Range( 0, 200 ), DefaultValue( 12 ), Description( "Nombre d'éléments de végétation à tenter de placer par chunk." )]
	public int DensityPerChunk { get; set; } = 12;

	[Property, Description( "Liste des prefabs de végétation avec leurs paramètres. Chaque entrée fait son jet <span style=\"color: #4EC9B0;\">VegetationEntry</span>.<span style=\"color: #DCDCDC;\">SpawnChancePercent</span> indépendamment." )]
	public List<VegetationEntry> Entries { get; set; } = new();

	/// <summary>
	/// The defaults include clutter_painted, the same tag ForestClutterOrganizer gathers by
	/// default, so ground traces skip painted trees as well as existing vegetation.
	/// </summary>
	[Property, Description( "Tags à ignorer lors du raycast sol (ne pas atterrir sur de la végétation existante)." )]
	public List<string> RaycastIgnoreTags { get; set; } = new() { "clutter_painted", "vegetation" };
}

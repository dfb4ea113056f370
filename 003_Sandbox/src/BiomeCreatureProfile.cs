using System;
using System.Collections.Generic;
using Sandbox;

// Entrée de spawn de créatures : prefab et probabilité de placement (comme le loot).
[Title( "Creature group entry" )]
[Description( "Entrée de spawn de créatures : prefab et probabilité de placement (comme le loot)." )]
public sealed class CreatureGroupEntry
{
    /// <summary>Chemin du prefab sous <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">Assets/</code>
    /// (ex. <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">prefabs/enemies/animal_rabbit.prefab</code>).
    /// </summary>
    [Property] public string PrefabPath { get; set; }

    /// <summary>
    /// Probabilité indépendante 0–100 %, comme <see cref="Dungeon.ChestLootRollEntry.SpawnChancePercent"/>.
    /// </summary>
    [Property, Range( 0f, 100f )] public float SpawnChancePercent { get; set; } = 100f;

    // Nombre minimum de membres dans le groupe.
    [Property, Range( 1, 20 )] public int MinGroupSize { get; set; } = 1;

    // Nombre maximum de membres dans le groupe.
    [Property, Range( 1, 20 )] public int MaxGroupSize { get; set; } = 3;

    /// <summary>Rayon XY de dispersion des membres du groupe autour du point d'ancrage.</summary>
    [Property, Range( 10f, 800f )] public float GroupScatterRadius { get; set; } = 80f;
}

// Profil de spawn de créatures pour un biome, utilisé par WorldCreatureManager.
[Title( "Biome creature profile" )]
[Description( "Profil de spawn de créatures pour un biome, utilisé par <span style=\"color: #4EC9B0;\">WorldCreatureManager</span>." )]
public sealed class BiomeCreatureProfile : Component
{
    [Property] public BiomeType Biome { get; set; } = BiomeType.Forest;

    // Nombre de groupes candidats par chunk (0 = désactivé).
    [Property, Range( 0, 20 )]
    public int GroupsPerChunk { get; set; } = 1;

    [Property] public List<CreatureGroupEntry> Entries { get; set; } = new();
}

using System;
using Sandbox;

/// <summary>
/// Créatures du monde par chunk : biome du chunk → <see cref="BiomeCreatureProfile"/> → groupes tirés de façon
/// déterministe (graine), parentés au conteneur du chunk (déchargés avec lui). Appelé par <see cref="WorldChunkManager"/>.
/// </summary>
[Title( "World — Creature Manager" )]
public sealed class WorldCreatureManager : Component
{
	public void SpawnCreatureChunk( int chunkX, int chunkY, GameObject container, float chunkSize, int worldSeed ) => throw new NotImplementedException();
}

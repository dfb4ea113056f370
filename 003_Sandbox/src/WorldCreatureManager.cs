/*
 * Fills one world chunk with creature groups. It samples the biome at the chunk centre and takes
 * the first valid profile for that biome. Then, for each group round and each entry, it rolls a
 * spawn chance, an anchor and a group size, and drops each member onto ground found by a downward
 * ray. BiomeConfig is looked up on the first call and kept; without it every chunk counts as
 * Plains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox;

/// <summary>
/// Créatures du monde par chunk : biome du chunk → <see cref="BiomeCreatureProfile"/> → groupes tirés de façon
/// déterministe (graine), parentés au conteneur du chunk (déchargés avec lui). Appelé par <see cref="WorldChunkManager"/>.
/// </summary>
[Title( "World — Creature Manager" )]
public sealed class WorldCreatureManager : Component
{
	[Property, Description( "Référence au composant BiomeMapConfig. Si null, cherche dans la scène." )]
	public BiomeMapConfig BiomeConfig { get; set; }

	[Property, Description( "Profils de créatures, un par biome. Sans profil pour le biome du chunk, aucune créature." )]
	public List<BiomeCreatureProfile> Profiles { get; set; } = new();

	private const float RaycastStartHeight = 5_000f;
	private const float RaycastMaxDistance = 15_000f;

	public void SpawnCreatureChunk( int chunkX, int chunkY, GameObject container, float chunkSize, int worldSeed )
	{
		if ( BiomeConfig == null )
			BiomeConfig = Scene.GetAllComponents<BiomeMapConfig>().FirstOrDefault();

		// Example: chunk (2, -1) with size 1000 gives centre (2500, -500, 0); z stays 0 because
		// height comes from the trace.
		var center = new Vector3( (chunkX + 0.5f) * chunkSize, (chunkY + 0.5f) * chunkSize, 0f );
		var biome = BiomeConfig?.IsValid == true ? BiomeConfig.SampleAt( center ) : BiomeType.Plains;
		var profile = Profiles?.FirstOrDefault( p => p != null && p.IsValid && p.Biome == biome );
		if ( profile?.Entries == null )
			return;

		// Graine stable d'une partie à l'autre, distincte de celle de la végétation du même chunk.
		var rng = new Random( worldSeed ^ (chunkX * 73856093) ^ (chunkY * 19349663) ^ 0x5bd1e995 );

		for ( var group = 0; group < profile.GroupsPerChunk; group++ )
		{
			foreach ( var entry in profile.Entries )
			{
				if ( entry == null || string.IsNullOrWhiteSpace( entry.PrefabPath ) || entry.SpawnChancePercent <= 0f ) continue;
				// A roll in [0, 100) must fall below the percent, so 25 passes about one time in
				// four and 100 or more always passes.
				if ( (float)rng.NextDouble() * 100f >= entry.SpawnChancePercent ) continue;

				if ( !ResourceLibrary.TryGet<PrefabFile>( entry.PrefabPath, out var prefabFile ) || SceneUtility.GetPrefabScene( prefabFile ) is not { } prefabScene )
				{
					Log.Warning( $"[CreatureMgr] Prefab introuvable : {entry.PrefabPath}" );
					continue;
				}

				// Each offset lies in [-0.5, 0.5) of chunkSize, so the anchor stays inside the
				// chunk square; members may scatter past its edge.
				var anchor = center + new Vector3(
					(float)(rng.NextDouble() - 0.5) * chunkSize,
					(float)(rng.NextDouble() - 0.5) * chunkSize,
					0f );
				// The upper bound of Next is exclusive, hence +1: min 2, max 4 gives 2, 3 or 4; a
				// max below the min yields exactly the min.
				var size = rng.Next( entry.MinGroupSize, Math.Max( entry.MinGroupSize, entry.MaxGroupSize ) + 1 );

				for ( var i = 0; i < size; i++ )
				{
					// Tous les tirages avant le raycast : la suite reste la même quel que soit le sol trouvé.
					var angle = (float)(rng.NextDouble() * Math.PI * 2.0);
					var radius = (float)rng.NextDouble() * entry.GroupScatterRadius;
					var yaw = (float)(rng.NextDouble() * 360.0);

					var pos = anchor + new Vector3( MathF.Cos( angle ) * radius, MathF.Sin( angle ) * radius, 0f );
					// Members with no ground hit are dropped, so a group can come out smaller than
					// its rolled size.
					if ( !TryFindGround( pos, out var groundPos ) )
						continue;

					var clone = ((GameObject)prefabScene).Clone( groundPos, Rotation.FromYaw( yaw ) );
					if ( clone == null || !clone.IsValid ) continue;

					clone.Parent = container;
					clone.NetworkSpawn();
				}
			}
		}
	}

	private bool TryFindGround( Vector3 pos, out Vector3 groundPos )
	{
		// The ray runs from z 5000 down to z -10000.
		var result = Scene.Trace
			.Ray( new Ray( pos.WithZ( RaycastStartHeight ), -Vector3.Up ), RaycastMaxDistance )
			.WithoutTags( "clutter_painted", "vegetation", "trigger", "npc", "player" )
			.Run();

		groundPos = result.HitPosition;
		return result.Hit;
	}
}

using Sandbox003.Example.Prefabs;

namespace Sandbox003.Example.Scenes;

public static partial class WorldScene
{
	/// <summary>The centre of the forest, a 960 x 960 patch north-east of the rail loop that fills
	/// a chunk, inside the terrain's edges (the map's edge texels stretch out beyond it).</summary>
	public static readonly Vector3 ForestPosition = new( 2500f, 2500f, 0f );

	public const string TreePrefabPath = "prefabs/world/tree.prefab";
	public const string DeerPrefabPath = "prefabs/enemies/animal_deer.prefab";

	/// <summary>
	/// The streamed world: the forest painted on the track's terrain (with a floor collider for the ground traces), the
	/// biome map, and the chunk and creature managers with their forest profiles (a few trees and a group of deer per
	/// 1000-unit chunk, within a small load radius).
	/// </summary>
	private static void BuildTerrain()
	{
		const float forestSize = 960f, chunkSize = 1000f;
		var terrain = Game.ActiveScene.GetAllComponents<Terrain>().Single();
		var storage = terrain.Storage;
		storage.Materials.Add( new TerrainMaterial { ResourcePath = "materials/environment/forest.tmat" } );
		var texel = storage.TerrainSize / storage.Resolution;
		for ( var y = 0; y < storage.Resolution; y++ )
			for ( var x = 0; x < storage.Resolution; x++ )
			{
				var offset = terrain.WorldPosition + new Vector3( (x + 0.5f) * texel, (y + 0.5f) * texel, 0f ) - ForestPosition;
				if ( MathF.Abs( offset.x ) < forestSize / 2f && MathF.Abs( offset.y ) < forestSize / 2f )
					storage.ControlMap[y * storage.Resolution + x] = (uint)(storage.Materials.Count - 1);
			}

		var floor = GameScenes.Object( "ForestFloor", position: ForestPosition );
		GameScenes.Collider( floor, new Vector3( chunkSize, chunkSize, 10f ), new Vector3( 0f, 0f, -5f ) );

		var tree = GameScenes.Object( "Tree", enabled: false );
		tree.Tags.Add( "vegetation" );
		GameScenes.Model( tree, new Color( 0.2f, 0.45f, 0.2f ) );
		GameScenes.Collider( tree, new Vector3( 30f, 30f, 300f ), new Vector3( 0f, 0f, 150f ) );
		ResourceLibrary.Register( TreePrefabPath, new PrefabFile { ResourcePath = TreePrefabPath, Root = tree } );
		ResourceLibrary.Register( DeerPrefabPath, new PrefabFile { ResourcePath = DeerPrefabPath, Root = NpcPrefabs.Deer() } );

		var world = GameScenes.Object( "World" );
		var biomes = world.Components.Create<BiomeMapConfig>();
		biomes.Mappings = [new BiomeMaterialMapping { MaterialContains = "forest", Biome = BiomeType.Forest }];

		var vegetation = world.Components.Create<BiomeVegetationProfile>();
		vegetation.DensityPerChunk = 3;
		vegetation.Entries = [new VegetationEntry { PrefabPath = TreePrefabPath }];

		var creatures = world.Components.Create<BiomeCreatureProfile>();
		creatures.Entries = [new CreatureGroupEntry { PrefabPath = DeerPrefabPath, MaxGroupSize = 2 }];

		var chunks = world.Components.Create<WorldChunkManager>();
		chunks.ChunkSize = chunkSize;
		chunks.LoadRadius = 1100f;
		chunks.RenderRadius = 1100f;
		chunks.UnloadRadius = 2500f;
		chunks.BiomeConfig = biomes;
		chunks.Profiles = [vegetation];

		var creatureManager = world.Components.Create<WorldCreatureManager>();
		creatureManager.BiomeConfig = biomes;
		creatureManager.Profiles = [creatures];
	}
}

/*
 * Places the grove's item sources at fixed offsets from GrovePosition, each an enabled object in
 * the active scene. Each one gets health or loot components, a box collider and a tinted
 * placeholder model. Each collider's centre sits half its height above the object, so the box's
 * base rests at the object's ground-level position.
 */
namespace Sandbox003.Example.Scenes;

public static partial class WorldScene
{
	/// <summary>The grove inside the rail loop, west of the yard.</summary>
	public static readonly Vector3 GrovePosition = new( -1200f, 0f, 0f );

	/// <summary>
	/// Things that give items: a berry bush, an oak that falls into logs, a chest filled from
	/// its loot table and a rabbit that leaves its meat.
	/// </summary>
	private static void BuildItems()
	{
		var bush = GameScenes.Object( "BerryBush", position: GrovePosition );
		bush.Components.Create<HealthComponent>().MaxHealth = 20f;
		bush.Components.Create<BerryBush>();
		bush.Components.Create<BerryBushFiberLoot>();
		// Centre z 20 is half the 40-unit height. The oak (300 tall, centre 150), the chest (30,
		// 15) and the rabbit (12, 6) follow the same rule.
		GameScenes.Collider( bush, new Vector3( 40f, 40f, 40f ), new Vector3( 0f, 0f, 20f ) );
		// The berries are a separate child model 30 units up, so they have their own tint on top
		// of the bush's green.
		GameScenes.Model( GameScenes.Object( "berrys", bush, new Vector3( 0f, 0f, 30f ) ), new Color( 0.8f, 0.2f, 0.3f ) );
		GameScenes.Model( bush, new Color( 0.2f, 0.45f, 0.2f ) );

		var oak = GameScenes.Object( "Oak", position: GrovePosition + new Vector3( 0f, 300f, 0f ) );
		oak.Tags.Add( "clutter_painted" );
		oak.Components.Create<HealthComponent>().MaxHealth = 60f;
		oak.Components.Create<Rigidbody>();
		oak.Components.Create<TreeFallLoot>().LogCount = 3;
		GameScenes.Collider( oak, new Vector3( 30f, 30f, 300f ), new Vector3( 0f, 0f, 150f ) );
		GameScenes.Model( oak, new Color( 0.3f, 0.5f, 0.2f ) );

		var chest = GameScenes.Object( "LootChest", position: GrovePosition + new Vector3( 0f, -300f, 0f ) );
		chest.Components.Create<WagonChestBuildable>();
		// The ranges are 12 to 15 sticks and 5 to 10 Fleche ammo. The Bow entry sets no counts and
		// keeps the entry's defaults.
		chest.Components.Create<ChestLootTable>().Entries =
		[
			new() { ResourceId = "stick", MinCount = 12, MaxCount = 15 },
			new() { Kind = ChestLootItemKind.Ammo, AmmoType = AmmoType.Fleche, MinCount = 5, MaxCount = 10 },
			new() { Kind = ChestLootItemKind.Weapon, WeaponId = "Bow" },
		];
		GameScenes.Collider( chest, new Vector3( 50f, 30f, 30f ), new Vector3( 0f, 0f, 15f ) );
		GameScenes.Model( chest, new Color( 0.55f, 0.36f, 0.2f ) );

		var rabbit = GameScenes.Object( "Rabbit", position: GrovePosition + new Vector3( 300f, 0f, 0f ) );
		rabbit.Components.Create<HealthComponent>().MaxHealth = 10f;
		// The rabbit's single entry gives between 1 and 2 rabbit_meat.
		rabbit.Components.Create<CreatureLootDropper>().Entries = [new() { ResourceId = "rabbit_meat", MinCount = 1, MaxCount = 2 }];
		GameScenes.Collider( rabbit, new Vector3( 20f, 12f, 12f ), new Vector3( 0f, 0f, 6f ) );
		GameScenes.Model( rabbit, new Color( 0.6f, 0.55f, 0.5f ) );
	}
}

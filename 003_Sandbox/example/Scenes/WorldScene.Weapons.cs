using Sandbox003.Example.Prefabs;

namespace Sandbox003.Example.Scenes;

public static partial class WorldScene
{
	/// <summary>The shooting range in the yard's north.</summary>
	public static readonly Vector3 RangePosition = new( 0f, 600f, 0f );

	/// <summary>
	/// The weapon registry, and at the range two targets with health before a wall that stops arrows, and on the ground an
	/// axe (for the grove's oak), a bow, a bundle of arrows and boxes of pistol and shotgun ammunition.
	/// </summary>
	private static void BuildWeapons()
	{
		WeaponPrefabs.BuildRegistry();
		Target( "Target_0", RangePosition + new Vector3( 600f, -100f, 0f ) );
		Target( "Target_1", RangePosition + new Vector3( 600f, 100f, 0f ) );
		var wall = GameScenes.Object( "RangeWall", position: RangePosition + new Vector3( 800f, 0f, 0f ) );
		GameScenes.Collider( wall, new Vector3( 20f, 500f, 200f ), new Vector3( 0f, 0f, 100f ) );
		GameScenes.Model( wall, new Color( 0.5f, 0.45f, 0.4f ) );

		WeaponPickup( "Axe", RangePosition + new Vector3( -200f, -200f, 0f ) );
		WeaponPickup( "Bow", RangePosition + new Vector3( 0f, -200f, 0f ) );
		Pickup( "ammo_arrow", 10, RangePosition + new Vector3( 100f, -200f, 0f ) );
		Pickup( "ammo_light", 24, RangePosition + new Vector3( 200f, -200f, 0f ) );
		Pickup( "ammo_shotgun", 16, RangePosition + new Vector3( 300f, -200f, 0f ) );
	}

	/// <summary>A practice target: a board with health that breaks when it runs out.</summary>
	private static void Target( string name, Vector3 position )
	{
		var target = GameScenes.Object( name, position: position );
		target.Components.Create<HealthComponent>();
		GameScenes.Collider( target, new Vector3( 20f, 60f, 100f ), new Vector3( 0f, 0f, 50f ) );
		GameScenes.Model( target, new Color( 0.8f, 0.2f, 0.2f ) );
	}

	/// <summary>A weapon lying on the ground: a pickup (as the ground pickups are built) holding it with a full magazine.</summary>
	private static void WeaponPickup( string weaponId, Vector3 position )
	{
		var go = GameScenes.Object( $"Pickup_{weaponId}", position: position );
		var pickup = go.Components.Create<WorldPickup>();
		go.Components.Create<Rigidbody>();
		var visual = GameScenes.Object( "Visual", go );
		GameScenes.Model( visual, Color.White );
		GameScenes.Collider( visual, new Vector3( 40f, 16f, 8f ), new Vector3( 0f, 0f, 4f ) );
		pickup.ApplyItemFromHost( InventoryItem.FromWeapon( WeaponCatalog.GetById( weaponId ) ) );
	}
}

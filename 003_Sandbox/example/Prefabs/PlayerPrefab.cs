using Sandbox003.Example.Scenes;

namespace Sandbox003.Example.Prefabs;

/// <summary>
/// The player prefab (a disabled root that the GameManager clones for each connection): the game's own
/// PlayerController with the engine's CharacterController, health, inventory, weapons, interaction, wagon
/// building and focus, a body collider that shots can hit, and a child "Weapon" where weapons are held.
/// </summary>
public static class PlayerPrefab
{
	public static GameObject Build()
	{
		var root = GameScenes.Object( "Player", enabled: false );
		root.Tags.Add( "player" );
		root.Components.Create<PlayerController>();
		root.Components.Create<CharacterController>();
		root.Components.Create<HealthComponent>().Faction = Faction.Player;
		root.Components.Create<PlayerInventory>();
		var weapons = root.Components.Create<PlayerWeaponController>();
		weapons.WeaponHolder = GameScenes.Object( "Weapon", root, new Vector3( 12f, 8f, 44f ) );
		root.Components.Create<InteractionSystem>();
		root.Components.Create<WagonBuildController>();
		root.Components.Create<PlayerFocusController>();
		GameScenes.Model( root, new Color( 0.9f, 0.7f, 0.5f ) );
		GameScenes.Collider( root, new Vector3( 32f, 32f, 72f ), new Vector3( 0f, 0f, 36f ) );
		return root;
	}
}

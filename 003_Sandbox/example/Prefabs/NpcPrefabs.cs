using Sandbox003.Example.Scenes;
using TheFirstSpark.AI;

namespace Sandbox003.Example.Prefabs;

/// <summary>
/// The NPC prefabs (disabled roots to clone): each moves with NpcMovement on a CharacterController, has its health and
/// faction, a body collider that shots hit and a mood bubble, and its brain: an armed human soldier, a wolf that
/// chases and bites, a deer that flees with its herd.
/// </summary>
public static class NpcPrefabs
{
	public static GameObject HumanSoldier()
	{
		var root = Npc( "HumanSoldier", Faction.HumanEnemy, new Color( 0.3f, 0.4f, 0.25f ) );
		var weapon = root.Components.Create<NpcWeaponController>();
		weapon.WeaponHolder = GameScenes.Object( "Weapon", root, new Vector3( 12f, 8f, 44f ) );
		var brain = root.Components.Create<HumanNpcBrain>();
		brain.Weapon = weapon;
		brain.PatrolSpeed = 90f; // under ~70 u/s the CharacterController's friction outweighs its acceleration
		return root;
	}

	public static GameObject Wolf()
	{
		var root = Npc( "Wolf", Faction.AnimalHostile, new Color( 0.4f, 0.4f, 0.45f ) );
		root.Components.Create<MeleeChaserAi>().IdleWanderSpeed = 90f;
		return root;
	}

	public static GameObject Deer()
	{
		var root = Npc( "Deer", Faction.AnimalNeutral, new Color( 0.6f, 0.45f, 0.3f ) );
		root.Components.Create<AnimalSpeciesConfig>();
		root.Components.Create<AnimalAiController>();
		return root;
	}

	private static GameObject Npc( string name, Faction faction, Color tint )
	{
		var root = GameScenes.Object( name, enabled: false );
		root.Tags.Add( "npc" );
		root.Components.Create<CharacterController>();
		root.Components.Create<NpcMovement>();
		root.Components.Create<HealthComponent>().Faction = faction;
		root.Components.Create<NpcAiMoodSync>();
		GameScenes.Model( root, tint );
		GameScenes.Collider( root, new Vector3( 32f, 32f, 72f ), new Vector3( 0f, 0f, 36f ) );
		return root;
	}
}

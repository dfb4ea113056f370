using Sandbox.Main.Prefabs.Game.Crate.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Spawner.BusinessLogic;
using Sandbox001.Example.Scenes;

namespace Sandbox001.Tests;

/// <summary>The game scene set up for one job of the match: spawners off, the hero past his startup and standing still.</summary>
internal static class MatchPlay
{
	public static ConsoleHost Load( out GameObject hero )
	{
		Game.Random = new Random( 7 );
		var host = Start.Load( GameScenes.Game );
		Start.Get<MobSpawner>().Enabled = false;
		Start.Get<CrateSpawner>().Enabled = false;
		hero = Game.ActiveScene.FindAllWithTag( "player" ).Single();
		host.Tick( 80 );
		hero.Components.Get<HeroMovement>().stopWalk();
		return host;
	}

	/// <summary>A copy of the scene's prefab of that name, started at <paramref name="offset"/> from <paramref name="from"/>.</summary>
	public static GameObject Spawn( string prefab, GameObject from, Vector3 offset ) =>
		Game.ActiveScene.GetAllObjects( false ).First( go => go.Name == prefab ).Clone( from.WorldPosition + offset, Rotation.Identity );
}

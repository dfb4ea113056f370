using Sandbox.Main.Prefabs.Game.Crate.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using Sandbox001.Example.Scenes;

namespace Sandbox001.Example.Prefabs;

/// <summary>The crates' prefab: a disabled root of the game scene; its bonus is picked when it starts.</summary>
public static class CratePrefabs
{
	public static GameObject Crate()
	{
		var crate = GameScenes.Object( "Crate", enabled: false );
		crate.Tags.Add( "crate" );
		var box = crate.Components.Create<BoxCollider>();
		box.Center = new Vector3( 0f, 0f, 20f );
		box.Scale = new Vector3( 40f, 40f, 40f );
		crate.Components.Create<Health>().MaxHealth = 30f;
		crate.Components.Create<Crate>();
		return crate;
	}
}

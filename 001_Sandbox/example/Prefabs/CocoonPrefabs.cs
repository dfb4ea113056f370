using Sandbox.Main.Prefabs.Game.Mobs.Cocoon.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Cocoon.Visual.Animation;
using Sandbox.Main.Prefabs.Game.Mobs.Cocoon.Visual.Effects;
using Sandbox.Main.Prefabs.Game.Shared.Visual.Audio;
using Sandbox001.Example.Scenes;

namespace Sandbox001.Example.Prefabs;

/// <summary>The cocoons' prefab: a disabled root of the game scene, cloned where a killed mob drops one.</summary>
public static class CocoonPrefabs
{
	/// <summary>A cocoon: the hammer's hits break it for enemy points, the hero's slashes for none; it expires after its lifetime.</summary>
	public static GameObject Cocoon()
	{
		var cocoon = GameScenes.Object( "Cocoon", enabled: false );
		cocoon.Tags.Add( "cocoon" );
		var box = cocoon.Components.Create<BoxCollider>();
		box.Center = new Vector3( 0f, 0f, 16f );
		box.Scale = new Vector3( 32f, 32f, 32f );
		cocoon.Components.Create<Cocoon>();
		cocoon.Components.Create<HealthCocoon>().MaxHealth = 20f;
		cocoon.Components.Create<CocoonSpawnPopVisual>();
		cocoon.Components.Create<CocoonLifetimeExpireVisual>();
		cocoon.Components.Create<PickPointSound>().DamageSoundValue = GameScenes.Sound( "cocoon_pick" );

		// The sprites and their hop and twitch sit on a child, which they move.
		var visual = GameScenes.Object( "Visual", cocoon );
		var sprites = visual.Components.Create<CocoonSpriteVisual>();
		sprites.IntactSprite = GameScenes.Sprite( "cocoon/intact" );
		sprites.DamagedSprite = GameScenes.Sprite( "cocoon/damaged" );
		sprites.DestroySprite = GameScenes.Sprite( "cocoon/destroy" );
		visual.Components.Create<CocoonHitBounceVisual>();
		return cocoon;
	}
}

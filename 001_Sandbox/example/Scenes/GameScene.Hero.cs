using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Upgrades;
using Sandbox.Main.Prefabs.Game.Hero.Visual.Animation;
using Sandbox.Main.Prefabs.Game.Hero.Visual.Audio;
using Sandbox.Main.Prefabs.Game.Mobs.Weapons;
using Sandbox001.Example.Prefabs;

namespace Sandbox001.Example.Scenes;

public sealed partial class GameScene
{
	/// <summary>
	/// The hero: a root tagged "player" holding his health (its events are keyed on this object), walk,
	/// attack, points, progression and visuals; a weapon child and a child holding his upgrades.
	/// </summary>
	private void buildHero()
	{
		Hero = GameScenes.Object( "Hero" );
		Hero.Tags.Add( "player" );
		Hero.Components.Create<Rigidbody>();
		var body = Hero.Components.Create<BoxCollider>();
		body.Center = new Vector3( 0f, 0f, 36f );
		body.Scale = new Vector3( 40f, 40f, 72f );
		// The max health the crate rules reckon with: a crate heals up to 200, and below 300 the hero seeks one.
		Hero.Components.Create<HeroHealth>().MaxHealth = 500f;
		Hero.Components.Create<HeroPoints>();
		Hero.Components.Create<HeroMovement>();
		Hero.Components.Create<HeroAttack>();
		Hero.Components.Create<HeroProgression>();
		// The sprites (and the visual state they read) sit on a child, which they move to the sprite's height.
		var sprites = GameScenes.Object( "Visual", Hero ).Components.Create<HeroSpriteVisual>();
		sprites.IdleSprite = GameScenes.Sprite( "hero/idle" );
		sprites.WalkSprite = GameScenes.Sprite( "hero/walk" );
		sprites.DashSprite = GameScenes.Sprite( "hero/dash" );
		sprites.AttackSprite = GameScenes.Sprite( "hero/attack" );
		sprites.DeathSprite = GameScenes.Sprite( "hero/death" );
		Hero.Components.Create<HeroDamageVisual>().ParticleSprite = GameScenes.Sprite( "hero/hit" );
		Hero.Components.Create<HeroBossDamageVisual>().ParticleSprite = GameScenes.Sprite( "hero/hit" );
		Hero.Components.Create<HeroDeathVisual>();
		Hero.Components.Create<DamageSound>().DamageSoundValue = GameScenes.Sound( "hero_damage" );
		Hero.Components.Create<DeathSound>().DamageSoundValue = GameScenes.Sound( "hero_death" );
		Hero.Components.Create<DashSound>().DamageSoundValue = GameScenes.Sound( "hero_dash" );

		var weapon = GameScenes.Object( "Weapon", Hero );
		var slash = weapon.Components.Create<SlashAttack>();
		slash.TagAttack = ["mob", "boss", "cocoon", "crate"];
		slash.SlashPrefab = WeaponPrefabs.Slash();
		weapon.Components.Create<AttackSound>().HitSound = GameScenes.Sound( "hero_hit" );

		var upgrades = GameScenes.Object( "Upgrades", Hero );
		upgrades.Components.Create<AttackSpeedUpgrade>();
		upgrades.Components.Create<CrateSpawnRateUpgrade>();
		upgrades.Components.Create<HealUpgrade>();
		upgrades.Components.Create<MaxHealthUpgrade>();
		upgrades.Components.Create<MoveSpeedUpgrade>();
		upgrades.Components.Create<PointsMultiplierUpgrade>();
		upgrades.Components.Create<RegenerationUpgrade>();
		upgrades.Components.Create<SlashSizeUpgrade>();
		upgrades.Components.Create<WeaponDamageUpgrade>();
	}
}

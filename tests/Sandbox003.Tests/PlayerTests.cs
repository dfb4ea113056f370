/*
 * Checks the local player's movement, stamina, hunger, health regeneration and starvation, death
 * and respawn, and the HUD readouts, each in a freshly loaded world scene. Input goes through
 * console commands on the host, and 60 ticks count as one second, so the expected changes equal
 * the per-second rates. Bar turns a HUD fill panel's width back into a percentage number.
 */
using Sandbox003.Example.Scenes;

namespace Sandbox003.Tests;

public class PlayerTests
{
	/// <summary>The width of a HUD bar's fill, in percent, as the `ui` command shows it.</summary>
	private static float Bar( string fill ) => float.Parse( ConsoleHost.FindPanel( fill ).Style.Width.ToString().TrimEnd( '%' ) );

	[Fact]
	public void ForwardMovesAlongTheCameraRunningTiresRestRecoversASpentRunnerWalksAndHungerFalls()
	{
		var host = World.Load( GameScenes.World );
		var player = GameManager.LocalPlayer;
		var camera = Game.ActiveScene.GetAllComponents<CameraComponent>().Single();
		var start = player.WorldPosition;

		host.Execute( "hold Forward" );
		host.Execute( "tick 60" );
		var walked = (player.WorldPosition - start).WithZ( 0f );
		Assert.True( walked.Length > 100f );
		// A dot product above 0.99 means walking stays within about 8 degrees of the camera's
		// flattened forward.
		Assert.True( Vector3.Dot( walked.Normal, camera.WorldRotation.Forward.WithZ( 0f ).Normal ) > 0.99f );
		// Walking alone uses no stamina.
		Assert.Equal( player.StaminaMax, player.Stamina );

		host.Execute( "hold Run" );
		host.Execute( "tick 60" );
		// One second of running drains one StaminaDrainPerSecond, within half a point.
		Assert.Equal( player.StaminaMax - player.StaminaDrainPerSecond, player.Stamina, 0.5f );

		host.Execute( "release Run" );
		host.Execute( "release Forward" );
		var tired = player.Stamina;
		host.Execute( "tick 60" );
		// One second at rest regains one StaminaRegenPerSecond.
		Assert.Equal( tired + player.StaminaRegenPerSecond, player.Stamina, 0.5f );
		Assert.True( player.Hunger < player.HungerMax );

		player.Stamina = 0f;
		var spent = player.WorldPosition;
		host.Execute( "hold Forward" );
		host.Execute( "hold Run" );
		host.Execute( "tick 60" );
		host.Execute( "release Run" );
		host.Execute( "release Forward" );
		// With no stamina, holding Run moves less than WalkSpeed in a second, so the player only
		// walks.
		Assert.True( (player.WorldPosition - spent).WithZ( 0f ).Length < player.WalkSpeed );
		// Stamina regains a full second's regeneration from zero even while Run is held.
		Assert.Equal( player.StaminaRegenPerSecond, player.Stamina, 0.5f );
	}

	[Fact]
	public void DamageFlashesWellFedRegeneratesAndStarvationHurtsUntilFed()
	{
		var host = World.Load( GameScenes.World );
		var player = GameManager.LocalPlayer;
		var health = player.Components.Get<HealthComponent>();

		health.ApplyDamage( 30f, null );
		Assert.Equal( 70f, health.CurrentHealth );
		// Damage sets a material override on the model, the visual flash.
		Assert.NotNull( player.Components.Get<ModelRenderer>().MaterialOverride );
		host.Tick( 60 );
		// Still fed, the player regains one second of WellFedHealthRegenPerSecond.
		Assert.Equal( 70f + health.WellFedHealthRegenPerSecond, health.CurrentHealth, 0.01f );

		// Hunger runs out in one second, then starvation strikes every interval.
		player.HungerDecayPerSecond = player.HungerMax;
		// 60 ticks empty the hunger, one starvation interval follows, and 2 spare ticks absorb
		// rounding.
		host.Tick( 60 + (int)(health.StarvationDamageIntervalSeconds * 60f) + 2 );
		Assert.Equal( 0f, player.Hunger );
		Assert.True( health.CurrentHealth < 70f );

		player.AddHunger( 2f * player.HungerMax );
		// Feeding twice the maximum clamps hunger to HungerMax.
		Assert.Equal( player.HungerMax, player.Hunger );
	}

	[Fact]
	public void AtZeroHealthThePlayerIsDeadThenRespawnsAtASpawnPointRefilledAndWalksAgain()
	{
		var host = World.Load( GameScenes.World );
		var player = GameManager.LocalPlayer;
		var health = player.Components.Get<HealthComponent>();
		host.Execute( "hold Forward" );
		host.Execute( "hold Run" );
		host.Execute( "tick 60" );
		host.Execute( "release Run" );
		host.Execute( "release Forward" );
		host.Execute( "tick 30" ); // he stops first: the respawn then leaves him on the spawn point
		// Lowered hunger lets the respawn's refill show.
		player.AddHunger( -50f );

		health.ApplyDamage( health.MaxHealth, null );
		Assert.True( health.IsDead );
		// 10 ticks short of the respawn delay the player is still dead, and 20 more bring them
		// back.
		host.Tick( (int)(health.RespawnDelaySeconds * 60f) - 10 );
		Assert.True( health.IsDead );
		host.Tick( 20 );

		Assert.False( health.IsDead );
		Assert.Equal( health.MaxHealth, health.CurrentHealth );
		Assert.Equal( player.StaminaMax, player.Stamina );
		Assert.Equal( player.HungerMax, player.Hunger, 0.1f );
		var spawns = GameManager.GetOrderedTrainPlayerSpawnPoints( GameManager.Instance.SyncedTrain );
		// The new position must match one of the train's spawn points within 0.01 units.
		Assert.Contains( spawns, spawn => (spawn.WorldPosition - player.WorldPosition).Length < 0.01f );

		var respawned = player.WorldPosition;
		host.Execute( "hold Forward" );
		host.Execute( "tick 30" );
		host.Execute( "release Forward" );
		// Half a second of walking after respawn covers more than 50 units, so movement works
		// again.
		Assert.True( (player.WorldPosition - respawned).WithZ( 0f ).Length > 50f );
	}

	[Fact]
	public void HudBarsAndWeaponNameShowThePlayersValues()
	{
		var host = World.Load( GameScenes.World );
		var player = GameManager.LocalPlayer;
		var health = player.Components.Get<HealthComponent>();
		health.ApplyDamage( 25f, null );
		host.Execute( "hold Forward" );
		host.Execute( "hold Run" );
		host.Execute( "tick 30" );
		host.Execute( "release Run" );
		host.Execute( "release Forward" );

		// 25 damage takes health below 76, so the bar can show a value under full.
		Assert.True( health.CurrentHealth < 76f );
		// Each fill width is value over maximum times 100, within 0.01.
		Assert.Equal( health.CurrentHealth / health.MaxHealth * 100f, Bar( "health-fill" ), 0.01f );
		Assert.Equal( player.Stamina / player.StaminaMax * 100f, Bar( "stamina-fill" ), 0.01f );
		Assert.True( player.Stamina < player.StaminaMax );
		Assert.Equal( player.Hunger / player.HungerMax * 100f, Bar( "hunger-fill" ), 0.01f );
		var weapon = ConsoleHost.FindPanel( "hud-weapon-name" ).Children.OfType<Sandbox.UI.Label>().Select( label => label.Text );
		// The panel shows two labels: the weapon name, then the count line.
		Assert.Equal( ["Pistolet", "12/12 | 0"], weapon );
	}
}

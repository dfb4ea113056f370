/*
 * Loads the world scene and checks the isometric camera and the focus mode, both driven by held
 * and released actions through the console host. The camera follows at Offset, AimOffset or
 * DriveOffset, hides objects that block the view, and turns with the rotate keys. The lever's
 * focus locks movement and lets a mouse drag move the lever. The last test checks that the damage
 * flash and the dummy's red tint clear after their durations.
 */
using Sandbox003.Example.Scenes;

using static Sandbox003.Tests.World;

namespace Sandbox003.Tests;

public class CameraFocusTests
{
	/// <summary>
	/// Searches disabled objects and components as well, so a renderer that has been hidden can
	/// still be found.
	/// </summary>
	private static ModelRenderer Renderer( string objectName ) =>
		Game.ActiveScene.GetAllObjects( true ).Single( go => go.Name == objectName ).Components.Get<ModelRenderer>( true );

	[Fact]
	public void CameraFollowsAtItsOffsetZoomsOutAimingOrSeatedTurnsWithTheKeysAndHidesWhatIsInBetween()
	{
		var host = World.Load( GameScenes.World );
		var player = GameManager.LocalPlayer;
		var iso = Game.ActiveScene.GetAllComponents<IsometricCamera>().Single();
		Near( player.WorldPosition + iso.Offset, iso.WorldPosition );
		// At load the WaterTower lies between the camera and the player, so it is hidden. Walking
		// right for 60 frames brings it back.
		Assert.False( Renderer( "WaterTower" ).Enabled );

		host.Execute( "hold Right" );
		host.Execute( "tick 60" );
		host.Execute( "release Right" );
		Near( player.WorldPosition + iso.Offset, iso.WorldPosition );
		Assert.True( Renderer( "WaterTower" ).Enabled );

		host.Execute( "hold Attack2" );
		host.Execute( "tick 150" );
		host.Execute( "release Attack2" );
		// Holding Attack2 for 150 frames moves the camera to AimOffset. A seat moves it to
		// DriveOffset, and 150 frames after leaving the seat it is back at Offset.
		Near( player.WorldPosition + iso.AimOffset, iso.WorldPosition, 1f );

		player.SyncedSeat = Game.ActiveScene.GetAllComponents<VehicleSeat>().First().GameObject;
		host.Execute( "tick 150" );
		Near( player.WorldPosition + iso.DriveOffset, iso.WorldPosition, 1f );
		player.SyncedSeat = null;
		host.Execute( "tick 150" );

		host.Execute( "hold CameraRotateLeft" );
		host.Execute( "tick 30" );
		host.Execute( "release CameraRotateLeft" );
		// Yaw starts at 45, and 30 frames at 60 per second are half a second, hence 45 +
		// RotateSpeed * 0.5. The player's CameraYaw copies the yaw.
		Assert.Equal( 45f + iso.RotateSpeed * 0.5f, iso.Yaw, 0.01f );
		Assert.Equal( iso.Yaw, player.CameraYaw );
		Assert.Equal( iso.Yaw, iso.WorldRotation.Angles().yaw, 0.01f );
		// The offset turns with the change of yaw from the starting 45.
		Near( player.WorldPosition + Rotation.FromYaw( iso.Yaw - 45f ) * iso.Offset, iso.WorldPosition, 1f );
	}

	[Fact]
	public void UseOnTheLeverEntersItsFocusWhereTheLeverDragsAndUseOrEscapeLeaves()
	{
		var host = World.Load( GameScenes.World );
		var player = GameManager.LocalPlayer;
		var focus = player.Components.Get<PlayerFocusController>();
		var interaction = player.Components.Get<InteractionSystem>();
		var lever = GameManager.Instance.SyncedTrain.Components.Get<TrainSpeedControl>();
		var camera = Game.ActiveScene.GetAllComponents<CameraComponent>().Single();
		// Walking forward and right for 80 frames brings the player to the train's lever, and 10
		// more frames let him settle.
		host.Execute( "hold Forward" );
		host.Execute( "hold Right" );
		host.Execute( "tick 80" );
		host.Execute( "release Forward" );
		host.Execute( "release Right" );
		host.Execute( "tick 10" );

		host.Execute( "press Use" );
		host.Execute( "tick 1" );
		Assert.Same( lever, focus.CurrentFocus );
		Assert.True( player.MovementLocked );
		Assert.Contains( "[E] quitter", ConsoleHost.FindPanel( "hud-interact-hint" ).Children.OfType<Sandbox.UI.Label>().Single().Text );
		host.Execute( "tick 90" );
		Near( lever.CameraFocusPoint.WorldPosition, camera.WorldPosition, 1f );
		var standing = player.WorldPosition;
		host.Execute( "hold Forward" );
		host.Execute( "tick 30" );
		host.Execute( "release Forward" );
		// Holding Forward while focused leaves the player where he stood.
		Near( standing, player.WorldPosition );

		// Click the lever's grip and drag the mouse up: the focus mode's update moves the lever.
		var grip = camera.PointToScreenNormal( lever.LeverPivot.Children[0].WorldPosition );
		// PointToScreenNormal gives 0 to 1 coordinates, scaled here to pixels.
		int x = (int)(grip.x * Screen.Width), y = (int)(grip.y * Screen.Height);
		host.Execute( $"mouse {x} {y}" );
		host.Execute( "tick 1" );
		host.Execute( "hold Attack1" );
		host.Execute( "tick 1" );
		host.Execute( $"mouse {x} {y - 100}" );
		host.Execute( "tick 1" );
		host.Execute( "release Attack1" );
		// Dragging the grip 100 pixels up leaves the lever at 0.22.
		Assert.Equal( 0.22f, lever.LeverPosition, 0.001f );

		host.Execute( "press Use" );
		Assert.False( focus.IsFocused );
		Assert.False( player.MovementLocked );
		host.Execute( "tick 1" );
		// One frame after leaving, the camera is back at the isometric Offset, and within 20
		// frames interaction is enabled again.
		Near( player.WorldPosition + Game.ActiveScene.GetAllComponents<IsometricCamera>().Single().Offset, camera.WorldPosition );
		host.Execute( "tick 20" );
		Assert.True( interaction.Enabled );

		// Backward turns the player back toward the lever, so Use enters the focus again, and
		// escape then leaves it.
		host.Execute( "press Backward" );
		host.Execute( "press Use" );
		Assert.True( focus.IsFocused );
		host.Execute( "escape" );
		Assert.False( focus.IsFocused );
	}

	[Fact]
	public void DamageFlashEndsAfterItsDurationAndAHitDummyFlashesRedThenResets()
	{
		var host = World.Load( GameScenes.World );
		var player = GameManager.LocalPlayer;
		player.Components.Get<HealthComponent>().ApplyDamage( 10f, null );
		var flash = player.Components.Get<DamageFlashReceiver>();
		Assert.NotNull( player.Components.Get<ModelRenderer>().MaterialOverride );
		// The frame count is FlashDuration in frames at 60 per second, plus 2, by which point the
		// material override is cleared.
		host.Tick( (int)(flash.FlashDuration * 60f) + 2 );
		Assert.Null( player.Components.Get<ModelRenderer>().MaterialOverride );

		// What a hitscan hit does on every machine (PlayerWeaponController.BroadcastDummyHits).
		var dummy = Game.ActiveScene.GetAllComponents<DummyTarget>().Single();
		// Setting the flag directly makes the dummy tint red for HitFlashDuration, then white, and
		// the flag is cleared.
		dummy.WasHitThisFrame = true;
		host.Tick( 1 );
		Assert.Equal( Color.Red, Renderer( "Dummy" ).Tint );
		host.Tick( (int)(dummy.HitFlashDuration * 60f) + 2 );
		Assert.Equal( Color.White, Renderer( "Dummy" ).Tint );
		Assert.False( dummy.WasHitThisFrame );
	}
}

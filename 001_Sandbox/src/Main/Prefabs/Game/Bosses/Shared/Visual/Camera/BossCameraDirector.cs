/*
 * Moves a camera so it follows a boss-fight focus target, keeping the offset and rotation the
 * camera had when the target first appeared. Each update resolves the summon data and the camera
 * if needed, then skips the frame during a cutscene pause or while anything is missing. The first
 * frame with a valid target only captures the pose; later frames ease toward target plus offset.
 */
using Sandbox;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using IBossSummonData = Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic.Interfaces.InterfacesData.IBossSummonData;

namespace Sandbox.Main.Prefabs.Game.Bosses.Shared.Visual.Camera;

/// <summary>
/// Компонент для управления камерой
/// нужно как отдельная кинематографичная программа для боя
/// </summary>
public sealed class BossCameraDirector : Component, Sandbox.Internal.IUpdateSubscriber
{


	/// <summary>
	/// Камера которой будет управлять Director.
	/// Если не назначена, берется камера сцены.
	/// </summary>
	[Property] public GameObject CameraObject { get; set; }

	/// <summary>
	/// Скорость сглаживания позиции при Follow режиме
	/// </summary>
	[Property] [DefaultValue( 6.0f )] public float FollowSpeed { get; set; } = 6.0f;

	//----------------------------------------------------------------------
	private IBossSummonData summonData;
	private GameObject cameraObject;

	private Vector3 offset;
	private Vector3 currentPosition;
	private Rotation rotation;

	private bool captured;


	protected override void OnUpdate()
	{
		// Cutscene pause.
		if ( CutscenePause.IsActive( Scene ) )
		{
			return;
		}

		ensureReferences();

		if ( cameraObject == null || !cameraObject.IsValid() || summonData == null )
		{
			return;
		}

		GameObject targetObject = summonData.FocusTarget;

		if ( targetObject == null || !targetObject.IsValid() )
		{
			return;
		}

		// captured is never reset, so the offset is taken once even if FocusTarget later changes.
		if ( !captured )
		{
			captureOffset( targetObject );
			return;
		}

		Vector3 desiredPosition = targetObject.WorldPosition + offset;

		// Smoothing that does not depend on frame rate: FollowSpeed 6 at Delta 1/60 gives 1 -
		// e^-0.1 ≈ 0.095, closing about 9.5% of the gap each frame.
		float followAlpha =
			1.0f - MathF.Exp( -FollowSpeed * Time.Delta );

		currentPosition = Vector3.Lerp(
			currentPosition,
			desiredPosition,
			followAlpha,
			true
		);

		cameraObject.WorldPosition = currentPosition;
		// Rotation stays at the captured value; only position follows.
		cameraObject.WorldRotation = rotation;
	}

	private void ensureReferences()
	{
		if ( summonData == null )
		{
			// Takes the first match; if none exists, the search repeats next frame.
			foreach ( var component in Scene.GetAllComponents<IBossSummonData>() )
			{
				summonData = component;
				break;
			}
		}

		if ( cameraObject != null && cameraObject.IsValid() )
		{
			return;
		}

		cameraObject = CameraObject;

		if ( cameraObject == null || !cameraObject.IsValid() )
		{
			cameraObject = Scene.Camera?.GameObject;
		}
	}

	private void captureOffset( GameObject target )
	{
		offset = cameraObject.WorldPosition - target.WorldPosition;
		rotation = cameraObject.WorldRotation;
		currentPosition = cameraObject.WorldPosition;
		captured = true;
	}
}

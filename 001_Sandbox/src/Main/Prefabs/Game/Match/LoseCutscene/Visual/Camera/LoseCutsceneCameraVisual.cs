/*
 * Takes over the camera once any cutscene effects component reports itself active, then glides it
 * back to the pose it had under its original parent. OnStart records that parent and the camera's
 * local pose. OnUpdate polls the cutscene data components until one is active. BeginCutsceneCamera
 * then detaches the camera to the scene root, parents a hero spot light to it and fixes the glide
 * endpoints. From then on UpdateGlide eases the camera each frame until it arrives, and the setup
 * never runs a second time.
 */
using System.Collections.Generic;
using Sandbox;

namespace Sandbox.Main.Prefabs.Game.Match.LoseCutscene.Visual.Camera;

[Title( "Lose Cutscene Camera" )]
[Category( "Match" )]
public sealed class LoseCutsceneCameraVisual : Component, Component.IUpdateSubscriber
{
	[Property, Title( "Hero Tag" ), DefaultValue( "player" )]
	public string HeroTag { get; set; } = "player";

	[Property, Title( "Camera Object (optional)" )]
	public GameObject CameraObject { get; set; }

	[Property, Title( "Spot Light Tag" ), DefaultValue( "light_spot" )]
	public string SpotLightTag { get; set; } = "light_spot";

	[Property, Title( "Spot Light Object (optional)" )]
	public GameObject SpotLightObject { get; set; }

	[Property, Range( 0.1f, 5.0f ), Title( "Return Duration (seconds)" ), DefaultValue( 1.2f )]
	public float ReturnDuration { get; set; } = 1.2f;

	/// <summary>
	/// The original* fields are filled in OnStart only if a camera resolves there; originalCaptured
	/// tells CaptureGlideTarget whether they hold real values.
	/// </summary>
	private GameObject cameraObject;
	private GameObject originalParent;
	private Vector3 originalLocalPosition;
	private Rotation originalLocalRotation;
	private bool originalCaptured;

	/// <summary>
	/// Glide endpoints are in world space and fixed when the cutscene starts; glideTime counts real
	/// seconds since then.
	/// </summary>
	private Vector3 glideStartPosition;
	private Rotation glideStartRotation;
	private Vector3 glideTargetPosition;
	private Rotation glideTargetRotation;
	private float glideTime;
	private bool glideDone;
	/// <summary>
	/// Once set, started never clears, so a later cutscene does not restart the camera setup.
	/// </summary>
	private bool started;

	protected override void OnStart()
	{
		var camera = ResolveCamera();
		if ( camera == null )
			return;

		originalParent = camera.Parent;
		originalLocalPosition = camera.LocalPosition;
		originalLocalRotation = camera.LocalRotation;
		originalCaptured = true;
	}

	protected override void OnUpdate()
	{
		if ( !started )
		{
			if ( !IsAnyCutsceneActive() )
				return;

			BeginCutsceneCamera();
			return;
		}

		UpdateGlide();
	}

	private bool IsAnyCutsceneActive()
	{
		foreach ( var data in Scene.GetAllComponents<Shared.BusinessLogic.Interfaces.InterfacesData.ICutsceneEffectsData>() )
		{
			if ( data.IsActive )
				return true;
		}

		return false;
	}

	private void BeginCutsceneCamera()
	{
		started = true;
		cameraObject = ResolveCamera();

		// With no camera to move, marking the glide done turns every later UpdateGlide call into a
		// no-op.
		if ( cameraObject == null )
		{
			glideDone = true;
			return;
		}

		glideStartPosition = cameraObject.WorldPosition;
		glideStartRotation = cameraObject.WorldRotation;
		CaptureGlideTarget();

		// Reparenting with keepWorldPosition true holds the current pose, so the camera stops
		// following its old parent while gliding.
		if ( cameraObject.Parent != Scene )
			cameraObject.SetParent( Scene, true );

		AttachSpotLight( cameraObject );

		glideTime = 0f;
		glideDone = false;
	}

	private void CaptureGlideTarget()
	{
		// Without a recorded, still-valid parent the target equals the start, so the glide holds
		// the camera where it is.
		if ( !originalCaptured || originalParent == null || !originalParent.IsValid() )
		{
			glideTargetPosition = glideStartPosition;
			glideTargetRotation = glideStartRotation;
			return;
		}

		// Uses the parent's world transform at cutscene start, not at OnStart, so the target is
		// where the camera's old slot is now.
		var parentTransform = originalParent.WorldTransform;
		glideTargetPosition = parentTransform.PointToWorld( originalLocalPosition );
		glideTargetRotation = parentTransform.Rotation * originalLocalRotation;
	}

	private void UpdateGlide()
	{
		if ( glideDone )
			return;

		// If the camera is destroyed mid-glide, the glide just ends.
		if ( cameraObject == null || !cameraObject.IsValid() )
		{
			glideDone = true;
			return;
		}

		glideTime += RealTime.Delta;

		var t = ReturnDuration <= 0f ? 1f : System.Math.Clamp( glideTime / ReturnDuration, 0f, 1f );
		// Smoothstep easing: t = 0.25 gives 0.0625 × 2.5 = 0.15625, and t = 0.5 gives 0.5, so
		// motion starts and ends slowly.
		var eased = t * t * (3f - 2f * t);

		cameraObject.WorldPosition = Vector3.Lerp( glideStartPosition, glideTargetPosition, eased, true );
		cameraObject.WorldRotation = Rotation.Slerp( glideStartRotation, glideTargetRotation, eased, true );

		if ( t >= 1f )
			glideDone = true;
	}

	/// <summary>
	/// Prefers the inspector object, then falls back to the scene's main camera; returns null if
	/// neither is valid.
	/// </summary>
	private GameObject ResolveCamera()
	{
		var camera = CameraObject;

		if ( camera == null || !camera.IsValid() )
			camera = Scene.Camera?.GameObject;

		if ( camera == null || !camera.IsValid() )
			return null;

		return camera;
	}

	private void AttachSpotLight( GameObject cameraObject )
	{
		var spot = SpotLightObject;

		// Falls back to searching the heroes only when no valid spot light is set in the
		// inspector.
		if ( spot == null || !spot.IsValid() )
			spot = FindHeroSpotLight();

		if ( spot == null || !spot.IsValid() )
			return;

		spot.SetParent( cameraObject, true );
	}

	/// <summary>
	/// For each hero in turn, a light carrying SpotLightTag wins over the structural search; the
	/// first hero that yields anything decides.
	/// </summary>
	private GameObject FindHeroSpotLight()
	{
		foreach ( var hero in FindHeroes() )
		{
			var light = FindTaggedSpotLightOnHero( hero );
			if ( light != null )
				return light;

			var rootLight = FindSpotLightRootOnHero( hero );
			if ( rootLight != null )
				return rootLight;
		}

		return null;
	}

	private IEnumerable<GameObject> FindHeroes()
	{
		if ( string.IsNullOrWhiteSpace( HeroTag ) )
			yield break;

		foreach ( var hero in Scene.FindAllWithTag( HeroTag ) )
		{
			if ( hero != null && hero.IsValid() )
				yield return hero;
		}
	}

	private GameObject FindTaggedSpotLightOnHero( GameObject hero )
	{
		if ( string.IsNullOrWhiteSpace( SpotLightTag ) )
			return null;

		foreach ( var candidate in Scene.FindAllWithTag( SpotLightTag ) )
		{
			if ( candidate != null && candidate.IsValid() && IsDescendantOf( candidate, hero ) )
				return candidate;
		}

		return null;
	}

	/// <summary>
	/// The walk starts at gameObject itself, so an object counts as its own descendant.
	/// </summary>
	private static bool IsDescendantOf( GameObject gameObject, GameObject ancestor )
	{
		for ( var current = gameObject; current != null && current.IsValid(); current = current.Parent )
		{
			if ( current == ancestor )
				return true;
		}

		return false;
	}

	/// <summary>
	/// Returns the direct child that is a light or holds a light one level down, so the light's
	/// holder moves with it. Failing that, it returns the first spot light object found anywhere
	/// below. Failing that, it returns the parent of a directional or point light.
	/// </summary>
	private GameObject FindSpotLightRootOnHero( GameObject hero )
	{
		foreach ( var child in hero.Children )
		{
			if ( child == null || !child.IsValid() )
				continue;

			if ( HasLightComponent( child ) )
				return child;

			foreach ( var grandChild in child.Children )
			{
				if ( grandChild != null && grandChild.IsValid() && HasLightComponent( grandChild ) )
					return child;
			}
		}

		var spot = hero.Components.Get<SpotLight>( FindMode.EverythingInSelfAndDescendants );
		if ( spot != null && spot.IsValid() )
			return spot.GameObject;

		var directional = hero.Components.Get<DirectionalLight>( FindMode.EverythingInSelfAndDescendants );
		// A directional or point light sitting on the hero itself yields null, so the hero is
		// never reparented onto the camera.
		if ( directional != null && directional.IsValid() )
			return directional.GameObject == hero ? null : directional.GameObject.Parent ?? directional.GameObject;

		var point = hero.Components.Get<PointLight>( FindMode.EverythingInSelfAndDescendants );
		if ( point != null && point.IsValid() )
			return point.GameObject == hero ? null : point.GameObject.Parent ?? point.GameObject;

		return null;
	}

	private static bool HasLightComponent( GameObject gameObject )
	{
		return gameObject.Components.Get<SpotLight>( FindMode.InSelf ) != null
			|| gameObject.Components.Get<DirectionalLight>( FindMode.InSelf ) != null
			|| gameObject.Components.Get<PointLight>( FindMode.InSelf ) != null;
	}
}

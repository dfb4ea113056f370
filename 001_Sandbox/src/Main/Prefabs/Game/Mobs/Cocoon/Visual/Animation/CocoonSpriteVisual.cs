/*
 * Shows a cocoon as a sprite on a child GameObject, switching between intact and damaged sprites,
 * and spawns a separate destroy sprite when the cocoon is torn apart by clicks. Awake, validate
 * and start all run the same preview setup: find or create one child named "CocoonSpriteVisual"
 * with one SpriteRenderer, optionally hide model renderers, then place the sprite and copy render
 * settings. At runtime each frame reads the hit data's click count to pick the sprite, and damage
 * events on the root object make a bounce component twitch. On destruction the health and hit
 * readers are looked up again, and if enough clicks landed while health is not dead, a detached
 * object carries the destroy sprite with the same render settings.
 */
using System;
using Sandbox;
using Sandbox.Main.Prefabs.Game.Mobs.Cocoon.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Mobs.Cocoon.Visual.Effects;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Rendering;

namespace Sandbox.Main.Prefabs.Game.Mobs.Cocoon.Visual.Animation;

/// <summary>
/// Because of ExecuteInEditor the lifecycle callbacks also run in the editor, so the runtime-only
/// work (event subscription, health-driven sprite swaps) is gated by isRuntime.
/// </summary>
public sealed class CocoonSpriteVisual : Component, Component.ExecuteInEditor
{
	/// <summary>
	/// Existing children are matched by this exact name; later children with the same name are
	/// destroyed, so renaming the child stops it from being reused.
	/// </summary>
	private const string VisualChildName = "CocoonSpriteVisual";

	private enum CocoonVisualState
	{
		/// <summary>
		/// None means no sprite has been chosen yet; with currentSprite it lets the play methods
		/// skip reapplying the sprite they already show.
		/// </summary>
		None,
		Intact,
		Damaged
	}

	[Property, Title( "Intact Sprite" )] public Sprite IntactSprite { get; set; }
	[Property, Title( "Damaged Sprite" )] public Sprite DamagedSprite { get; set; }
	[Property, Title( "Destroy Sprite" )] public Sprite DestroySprite { get; set; }
	[Property, DefaultValue( 64f )] public float SpriteSize { get; set; } = 64f;
	[Property, Title( "Sprite Height" ), DefaultValue( 4f )] public float SpriteHeight { get; set; } = 4f;
	/// <summary>
	/// Placement uses only x and y from here; z comes from SpriteHeight, and this z is read only
	/// when SpriteHeight is migrated.
	/// </summary>
	[Property, Title( "Sprite Offset" )] public Vector3 SpriteOffset { get; set; } = new( 0f, 0f, 4f );
	[Property, Title( "Billboard" ), DefaultValue( SpriteRenderer.BillboardMode.PerAxis )]
	public SpriteRenderer.BillboardMode Billboard { get; set; } = SpriteRenderer.BillboardMode.PerAxis;
	[Property, Title( "Sprite Lighting" ), DefaultValue( true )] public bool SpriteLighting { get; set; } = true;
	[Property, Title( "Cast Shadows" ), DefaultValue( true )] public bool CastShadows { get; set; } = true;
	[Property, Title( "Shadow Alpha Cutoff" ), DefaultValue( 0.5f )] public float ShadowAlphaCutoff { get; set; } = 0.5f;
	[Property, DefaultValue( true )] public bool HideModelRenderer { get; set; } = true;

	private IHealthData healthData;
	private ICocoonHitData cocoonHitData;
	private GameObject cocoonRoot;
	private GameObject visualObject;
	private SpriteRenderer spriteRenderer;
	private Sprite currentSprite;
	private CocoonVisualState currentVisualState = CocoonVisualState.None;
	/// <summary>
	/// Set in OnStart; before that the preview setup plays the intact sprite, afterwards only
	/// health updates change it.
	/// </summary>
	private bool isInitialized;

	protected override void OnAwake()
	{
		ensureEditorPreview();
	}

	protected override void OnValidate()
	{
		ensureEditorPreview();
	}

	protected override void OnStart()
	{
		ensureEditorPreview();
		cocoonRoot = GameObject.Root;
		healthData = findHealthData();
		cocoonHitData = findCocoonHitData();
		isInitialized = true;
	}

	protected override void OnEnabled()
	{
		if ( !isRuntime() )
		{
			return;
		}

		// OnEnabled can run before OnStart has cached the root, so it is fetched here to subscribe
		// on the right object.
		if ( cocoonRoot is null || !cocoonRoot.IsValid() )
		{
			cocoonRoot = GameObject.Root;
		}

		EventSystem.subscribe<Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events.EventAttributes.DamageAttribute>( cocoonRoot, onDamage );
	}

	protected override void OnDisabled()
	{
		if ( !isRuntime() )
		{
			return;
		}

		// With no valid root there is nothing to unsubscribe from.
		if ( cocoonRoot is null || !cocoonRoot.IsValid() )
		{
			return;
		}

		EventSystem.unsubscribe<Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events.EventAttributes.DamageAttribute>( cocoonRoot, onDamage );
	}

	protected override void OnDestroy()
	{
		// Readers are looked up again but the cached ones are kept when a lookup returns null, so
		// the destroy check still has data.
		refreshDestroyStateReaders();
		spawnDetachedDestroyVisual();
	}

	protected override void OnFixedUpdate()
	{
		// Placement is reapplied in both fixed and frame updates, overwriting any other change to
		// the child's local transform.
		applySpritePlacement();
	}

	protected override void OnUpdate()
	{
		applySpritePlacement();
		applyRenderSettings();

		if ( !isRuntime() )
		{
			return;
		}

		updateHealthVisual();
	}

	private void migrateSpriteHeightFromOffset()
	{
		// A SpriteHeight other than the default 4 or zero is kept; otherwise it takes
		// SpriteOffset.z. Example: height 4 and offset z 10 give height 10; height 7 stays 7.
		if ( MathF.Abs( SpriteHeight - 4f ) > 0.001f && MathF.Abs( SpriteHeight ) > 0.001f )
		{
			return;
		}

		SpriteHeight = SpriteOffset.z;
	}

	private static bool isRuntime()
	{
		// True in a built game, or in the editor while in play mode.
		return !Sandbox.Game.IsEditor || Sandbox.Game.IsPlaying;
	}

	private void ensureEditorPreview()
	{
		// Order matters: the child must exist before its renderer is found, and the renderer
		// before the sprite and render settings are applied.
		migrateSpriteHeightFromOffset();
		tryAcquireOrCreateVisualObject();
		ensureSingleSpriteRenderer();
		hideModelRendererIfNeeded();

		if ( !isInitialized )
		{
			playInitialSprite();
		}

		applySpritePlacement();
		applyRenderSettings();
	}

	private IHealthData findHealthData()
	{
		// Searches this object and its ancestors first, then everything under the root.
		return Components.Get<IHealthData>( FindMode.EverythingInSelfAndAncestors )
			?? GameObject.Root.Components.Get<IHealthData>( FindMode.EverythingInSelfAndDescendants );
	}

	private ICocoonHitData findCocoonHitData()
	{
		return Components.Get<ICocoonHitData>( FindMode.EverythingInSelfAndAncestors )
			?? GameObject.Root.Components.Get<ICocoonHitData>( FindMode.EverythingInSelfAndDescendants );
	}

	private void tryAcquireOrCreateVisualObject()
	{
		GameObject existingObject = null;
		// Keeps the first valid child with the visual name and destroys any later duplicates.
		foreach ( GameObject child in GameObject.Children )
		{
			if ( !child.IsValid() || child.Name != VisualChildName )
			{
				continue;
			}

			if ( existingObject is null )
			{
				existingObject = child;
				continue;
			}

			child.Destroy();
		}

		if ( existingObject is not null && existingObject.IsValid() )
		{
			visualObject = existingObject;
			// May be null here; ensureSingleSpriteRenderer then creates one.
			spriteRenderer = visualObject.Components.Get<SpriteRenderer>();
			applySpritePlacement();
			return;
		}

		setupVisualObject();
	}

	private void ensureSingleSpriteRenderer()
	{
		if ( visualObject is null || !visualObject.IsValid() )
		{
			return;
		}

		SpriteRenderer firstRenderer = null;
		// The first enabled renderer found is kept and every other one destroyed; with none found,
		// a new renderer is set up.
		foreach ( var renderer in visualObject.Components.GetAll<SpriteRenderer>( FindMode.EnabledInSelfAndDescendants ) )
		{
			if ( firstRenderer is null )
			{
				firstRenderer = renderer;
				continue;
			}

			renderer.Destroy();
		}

		if ( firstRenderer is null )
		{
			setupSpriteRenderer();
			return;
		}

		spriteRenderer = firstRenderer;
	}

	private void setupVisualObject()
	{
		visualObject = new GameObject( true, VisualChildName );
		visualObject.Parent = GameObject;
		applySpritePlacement();
	}

	private void applySpritePlacement()
	{
		if ( visualObject is null || !visualObject.IsValid() )
		{
			return;
		}

		// Position comes from offset x/y and SpriteHeight, with identity rotation and unit scale
		// relative to this object; facing is left to the billboard mode.
		var localPosition = new Vector3( SpriteOffset.x, SpriteOffset.y, SpriteHeight );
		visualObject.Transform.Local = new Transform( localPosition, Rotation.Identity, 1f );
	}

	private void setupSpriteRenderer()
	{
		spriteRenderer = visualObject.Components.Get<SpriteRenderer>() ?? visualObject.Components.Create<SpriteRenderer>();
		spriteRenderer.Size = new Vector2( SpriteSize, SpriteSize );
		spriteRenderer.Billboard = Billboard;
		// Point filtering, sorting and playback speed are fixed here and not exposed as
		// properties.
		spriteRenderer.TextureFilter = FilterMode.Point;
		spriteRenderer.IsSorted = true;
		spriteRenderer.PlaybackSpeed = 1f;
		applyRenderSettings();
	}

	private void hideModelRendererIfNeeded()
	{
		if ( !HideModelRenderer )
		{
			return;
		}

		// Disables every ModelRenderer on this object and its descendants; turning the property
		// off later does not re-enable them.
		foreach ( var renderer in Components.GetAll<ModelRenderer>( FindMode.EverythingInSelfAndDescendants ) )
		{
			renderer.Enabled = false;
		}
	}

	private void playInitialSprite()
	{
		if ( IntactSprite is null )
		{
			return;
		}

		currentVisualState = CocoonVisualState.Intact;
		applySprite( IntactSprite );
	}

	private void applyRenderSettings()
	{
		if ( spriteRenderer is null )
		{
			return;
		}

		spriteRenderer.Size = new Vector2( SpriteSize, SpriteSize );
		spriteRenderer.Billboard = Billboard;
		// Shadow casting forces lighting and opacity on. Example: SpriteLighting false,
		// CastShadows true gives Lighting, Opaque and Shadows all true; both false give an unlit,
		// non-opaque sprite without shadows.
		var lit = CastShadows;
		spriteRenderer.Lighting = SpriteLighting || lit;
		spriteRenderer.Opaque = lit;
		spriteRenderer.AlphaCutoff = ShadowAlphaCutoff;
		spriteRenderer.Shadows = lit;
	}

	private void updateHealthVisual()
	{
		if ( !isInitialized || spriteRenderer is null )
		{
			return;
		}

		// Once dead, the last sprite stays as it is.
		if ( healthData is not null && healthData.IsDead )
		{
			return;
		}

		if ( isDamaged() )
		{
			playDamagedIfNeeded();
			return;
		}

		playIntactIfNeeded();
	}

	private bool isDamaged()
	{
		return hasHammerDamage();
	}

	private bool hasHammerDamage()
	{
		// A single recorded click marks the cocoon damaged, but only after the hit data reports it
		// is set up.
		return cocoonHitData is not null && cocoonHitData.IsSetup && cocoonHitData.ClickCount > 0;
	}

	private void refreshDestroyStateReaders()
	{
		healthData = findHealthData() ?? healthData;
		cocoonHitData = findCocoonHitData() ?? cocoonHitData;
	}

	private void playIntactIfNeeded()
	{
		if ( IntactSprite is null )
		{
			return;
		}

		// Skipping an identical state and sprite avoids restarting the animation every frame.
		if ( currentVisualState == CocoonVisualState.Intact && ReferenceEquals( currentSprite, IntactSprite ) )
		{
			return;
		}

		currentVisualState = CocoonVisualState.Intact;
		applySprite( IntactSprite );
	}

	private void playDamagedIfNeeded()
	{
		// Without a damaged sprite the intact one stays shown.
		if ( DamagedSprite is null )
		{
			playIntactIfNeeded();
			return;
		}

		if ( currentVisualState == CocoonVisualState.Damaged && ReferenceEquals( currentSprite, DamagedSprite ) )
		{
			return;
		}

		currentVisualState = CocoonVisualState.Damaged;
		applySprite( DamagedSprite );
	}

	/// <summary>
	/// Event arguments are not read; any damage event on the root triggers the twitch.
	/// </summary>
	private void onDamage( object[] args )
	{
		if ( !isInitialized || spriteRenderer is null )
		{
			return;
		}

		if ( healthData is not null && healthData.IsDead )
		{
			return;
		}

		triggerHitTwitch();
	}

	private void triggerHitTwitch()
	{
		// Looks in self and ancestors first, then anywhere under the cached root.
		var bounceVisual = Components.Get<CocoonHitBounceVisual>( FindMode.EverythingInSelfAndAncestors )
			?? cocoonRoot?.Components.Get<CocoonHitBounceVisual>( FindMode.EverythingInSelfAndDescendants );
		if ( bounceVisual is null )
		{
			return;
		}

		bounceVisual.triggerRotationTwitch();
	}

	private void applySprite( Sprite sprite, bool forceReplay = false )
	{
		if ( sprite is null || spriteRenderer is null )
		{
			return;
		}

		// Frame index is reset only when the sprite changes or a replay is forced, so repeated
		// calls continue the running animation.
		var isDifferentSprite = !ReferenceEquals( currentSprite, sprite );
		currentSprite = sprite;
		spriteRenderer.Enabled = true;
		spriteRenderer.Sprite = sprite;

		// Only the first animation of the sprite is played; a sprite without one is shown but not
		// animated.
		var animation = sprite.GetAnimation( 0 );
		if ( animation is null )
		{
			return;
		}

		if ( isDifferentSprite || forceReplay )
		{
			spriteRenderer.CurrentFrameIndex = 0;
		}

		spriteRenderer.StartingAnimationName = animation.Name;
		spriteRenderer.PlayAnimation( animation.Name );
	}

	private void hideMainSprite()
	{
		if ( spriteRenderer is not null && spriteRenderer.IsValid() )
		{
			spriteRenderer.Enabled = false;
		}
	}

	private void spawnDetachedDestroyVisual()
	{
		if ( !shouldPlayDestroyVisual() )
		{
			return;
		}

		if ( !tryGetDestroyVisualWorldTransform( out var worldPosition, out var worldRotation ) )
		{
			return;
		}

		// The main sprite is hidden before the detached copy appears so both are not visible at
		// once.
		hideMainSprite();

		var destroyObject = new GameObject( true, "CocoonDestroyVisual" )
		{
			WorldPosition = worldPosition,
			WorldRotation = worldRotation
		};

		var destroyVisual = destroyObject.Components.Create<CocoonDestroySpriteVisual>();
		// The world position already includes the offset and height, so only size and render
		// settings are passed on.
		destroyVisual.setup( DestroySprite, SpriteSize, Billboard, SpriteLighting, CastShadows, ShadowAlphaCutoff );
	}

	private bool shouldPlayDestroyVisual()
	{
		if ( !isInitialized || DestroySprite is null )
		{
			return false;
		}

		if ( cocoonHitData is null || !cocoonHitData.IsSetup )
		{
			return false;
		}

		if ( healthData is not null && healthData.IsDead )
		{
			return false;
		}

		// Example: with three clicks required, a count of 3 plays the destroy visual and 2 does
		// not.
		return cocoonHitData.ClickCount >= cocoonHitData.ClicksRequired;
	}

	private bool tryGetDestroyVisualWorldTransform( out Vector3 worldPosition, out Rotation worldRotation )
	{
		if ( visualObject is not null && visualObject.IsValid() )
		{
			worldPosition = visualObject.WorldPosition;
			worldRotation = visualObject.WorldRotation;
			return true;
		}

		if ( GameObject.IsValid() )
		{
			// Same local position as applySpritePlacement, converted to world space when the child
			// is gone.
			var localPosition = new Vector3( SpriteOffset.x, SpriteOffset.y, SpriteHeight );
			worldPosition = GameObject.WorldTransform.PointToWorld( localPosition );
			worldRotation = GameObject.WorldRotation;
			return true;
		}

		worldPosition = default;
		worldRotation = Rotation.Identity;
		return false;
	}
}

using Sandbox;
using Sandbox.Rendering;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Mobs.Shared.Visual.Animation;

/// <summary>
/// Visual only. This script should be attached to the root mob object.
/// It expects:
///
/// Root
/// ├─ MobVisualState
/// └─ MobSpriteVisual
///
/// Each Sprite asset plays its first animation: Move, Attack or Death.
///
/// Death is visual state driven:
/// - MobVisualState.IsDead switches to Death
///
/// Attack uses a sequence counter because attacks can be short pulses or AI pauses.
/// The attack animation is locked until it finishes, then the state falls back to Move.
/// </summary>
public sealed class MobSpriteVisual : Component, Component.ExecuteInEditor
{
	/// <summary>
	/// None follows a finished attack, so that playMoveIfNeeded sees a mismatch and switches back
	/// to Move on the next update.
	/// </summary>
	private enum MobVisualActionState
	{
		None,
		Move,
		Attack,
		Death
	}

	/// <summary>
	/// Children with this name are destroyed each time ensureEditorPreview runs.
	/// </summary>
	private const string LegacyVisualChildName = "MobSpriteVisual";

	[RequireComponent]
	public MobVisualState MobVisualState { get; set; }

	[Property, Title( "Move Sprite" )] public Sprite MoveSprite { get; set; }
	[Property, Title( "Attack Sprite" )] public Sprite AttackSprite { get; set; }
	[Property, Title( "Death Sprite" )] public Sprite DeathSprite { get; set; }

	/// <summary>
	/// Used as both the width and the height of the renderer, so the sprite is drawn square.
	/// </summary>
	[Property, DefaultValue( 64f )]
	public float SpriteSize { get; set; } = 64f;

	/// <summary>
	/// Local z offset of the sprite; SpriteOffset.z is only read when migrating into this value.
	/// </summary>
	[Property, Title( "Sprite Height" ), DefaultValue( 4f )]
	public float SpriteHeight { get; set; } = 4f;

	[Property, Title( "Sprite Offset" )]
	public Vector3 SpriteOffset { get; set; } = new Vector3( 0f, 0f, 4f );

	[Property, Title( "Billboard" ), DefaultValue( SpriteRenderer.BillboardMode.Always )]
	public SpriteRenderer.BillboardMode Billboard { get; set; } = SpriteRenderer.BillboardMode.Always;

	[Property, Title( "Sprite Lighting" ), DefaultValue( true )]
	public bool SpriteLighting { get; set; } = true;

	[Property, Title( "Cast Shadows" ), DefaultValue( true )]
	public bool CastShadows { get; set; } = true;

	[Property, Title( "Shadow Alpha Cutoff" ), DefaultValue( 0.5f )]
	public float ShadowAlphaCutoff { get; set; } = 0.5f;

	[Property, DefaultValue( true )]
	public bool HideModelRenderer { get; set; } = true;

	/// <summary>
	/// Seconds a new facing direction must persist while moving before the sprite flips, so
	/// reversals shorter than this are ignored.
	/// </summary>
	[Property, Title( "Facing Flip Delay" ), DefaultValue( 0.2f )]
	public float FacingFlipDelay { get; set; } = 0.2f;

	private IMobVisualStateReader mobState;

	private SpriteRenderer spriteRenderer;

	private bool isFacingLeft;
	/// <summary>
	/// Direction waiting out facingFlipTimer; null when no flip is pending.
	/// </summary>
	private bool? pendingFacingLeft;
	private TimeUntil facingFlipTimer;

	private Sprite currentSprite;
	private Vector3 baseLocalPosition;
	/// <summary>
	/// Offset currently baked into LocalPosition, which is subtracted before each placement so
	/// offsets never accumulate.
	/// </summary>
	private Vector3 appliedSpriteOffset;

	private MobVisualActionState currentAction = MobVisualActionState.None;
	/// <summary>
	/// Last AttackSequence value acted on. Several attacks registered between two frames produce
	/// one animation start.
	/// </summary>
	private int lastSeenAttackSequence;
	private bool isPlayingAttack;
	private bool isPlayingDeath;
	private bool isInitialized;
	private bool hasCapturedBasePosition;

	/// <summary>
	/// Ends attack and death alongside OnAnimationEnd; whichever comes first finishes the action.
	/// </summary>
	private TimeUntil actionTimer;

	protected override void OnAwake()
	{
		ensureEditorPreview();
	}

	/// <summary>
	/// Re-runs on property edits so editor changes show at once; every step in ensureEditorPreview
	/// tolerates being repeated.
	/// </summary>
	protected override void OnValidate()
	{
		ensureEditorPreview();
	}

	protected override void OnStart()
	{
		migrateSpriteHeightFromOffset();

		// mobState is set only here, so before OnStart the facing and runtime state logic both
		// stay idle.
		mobState = MobVisualState;
		ensureEditorPreview();

		isInitialized = true;

		if ( isRuntime() )
		{
			// Starting from the current sequence keeps attacks registered before start from
			// replaying an animation.
			lastSeenAttackSequence = mobState.AttackSequence;
		}
	}

	protected override void OnDestroy()
	{
		if ( spriteRenderer != null )
		{
			spriteRenderer.OnAnimationEnd -= onAnimationEnd;
		}
	}

	/// <summary>
	/// Placement runs in both update phases, so the offset is re-established after position changes
	/// made in either one.
	/// </summary>
	protected override void OnFixedUpdate()
	{
		applySpritePlacement();
	}

	protected override void OnUpdate()
	{
		applySpritePlacement();

		if ( spriteRenderer == null )
		{
			return;
		}

		applyRenderSettings();

		// In edit mode only placement and render settings apply, leaving the preview on the Move
		// sprite.
		if ( !isRuntime() )
		{
			return;
		}

		if ( mobState == null )
		{
			return;
		}

		updateVisualState();
		updateActionTimers();
		updateFacing();
	}

	/// <summary>
	/// A SpriteHeight of exactly 4 (the default) or 0 counts as unset and takes SpriteOffset.z. For
	/// example, height 4 with offset z 6 becomes 6, while height 7 is kept.
	/// </summary>
	private void migrateSpriteHeightFromOffset()
	{
		if ( MathF.Abs( SpriteHeight - 4f ) > 0.001f && MathF.Abs( SpriteHeight ) > 0.001f )
		{
			return;
		}

		SpriteHeight = SpriteOffset.z;
	}

	/// <summary>
	/// True in a built game, or in the editor while play mode is running.
	/// </summary>
	private static bool isRuntime()
	{
		return !Sandbox.Game.IsEditor || Sandbox.Game.IsPlaying;
	}

	/// <summary>
	/// The renderer is secured before playInitialSprite, because applySprite writes to it without a
	/// null check.
	/// </summary>
	private void ensureEditorPreview()
	{
		migrateSpriteHeightFromOffset();
		cleanupLegacyVisualChildren();
		captureBaseLocalPosition();
		ensureSingleSpriteRenderer();
		hideModelRendererIfNeeded();

		if ( !isInitialized )
		{
			playInitialSprite();
		}

		applySpritePlacement();
		applyRenderSettings();
	}

	private void cleanupLegacyVisualChildren()
	{
		foreach ( var child in GameObject.Children )
		{
			if ( !child.IsValid() ) continue;
			if ( child.Name != LegacyVisualChildName ) continue;

			child.Destroy();
		}
	}

	private void captureBaseLocalPosition()
	{
		// Captured once and then kept in step with movement, so placement always adds the offset to
		// the base position instead of stacking it. With base z 10 and height 4 the sprite sits at z 14 every frame.
		if ( hasCapturedBasePosition ) return;

		baseLocalPosition = LocalPosition;
		hasCapturedBasePosition = true;
	}

	/// <summary>
	/// Keeps the first enabled SpriteRenderer on this object or its descendants and destroys the
	/// rest, or creates one when none exists. Disabled renderers are not found, so they are neither
	/// kept nor destroyed.
	/// </summary>
	private void ensureSingleSpriteRenderer()
	{
		SpriteRenderer keepRenderer = null;

		foreach ( var renderer in Components.GetAll<SpriteRenderer>( FindMode.EnabledInSelfAndDescendants ) )
		{
			if ( keepRenderer == null )
			{
				keepRenderer = renderer;
				continue;
			}

			renderer.Destroy();
		}

		if ( keepRenderer == null )
		{
			setupSpriteRenderer();
			return;
		}

		spriteRenderer = keepRenderer;
		bindSpriteRendererEvents();
	}

	/// <summary>
	/// Recovers the base by removing the last applied offset, then adds the current one. With an
	/// applied z of 4 and a position moved to z 20, the base is 16; a new height of 6 places the
	/// sprite at 22.
	/// </summary>
	private void applySpritePlacement()
	{
		if ( !hasCapturedBasePosition ) return;

		baseLocalPosition = LocalPosition - appliedSpriteOffset;
		appliedSpriteOffset = getSpriteLocalPosition();
		LocalPosition = baseLocalPosition + appliedSpriteOffset;
	}

	private Vector3 getSpriteLocalPosition()
	{
		return new Vector3( SpriteOffset.x, SpriteOffset.y, SpriteHeight );
	}

	private void playInitialSprite()
	{
		if ( MoveSprite == null ) return;

		currentAction = MobVisualActionState.Move;
		applySprite( MoveSprite );
	}

	/// <summary>
	/// Casting shadows forces lighting and opaque rendering on, so turning SpriteLighting off only
	/// matters when CastShadows is off.
	/// </summary>
	private void applyRenderSettings()
	{
		if ( spriteRenderer == null ) return;

		spriteRenderer.Size = new Vector2( SpriteSize, SpriteSize );
		spriteRenderer.Billboard = Billboard;

		var shadows = CastShadows;
		spriteRenderer.Lighting = SpriteLighting || shadows;
		spriteRenderer.Opaque = shadows;
		spriteRenderer.AlphaCutoff = ShadowAlphaCutoff;
		spriteRenderer.Shadows = shadows;
	}

	private void setupSpriteRenderer()
	{
		spriteRenderer = Components.Create<SpriteRenderer>();

		spriteRenderer.Size = new Vector2( SpriteSize, SpriteSize );
		spriteRenderer.Billboard = Billboard;
		spriteRenderer.TextureFilter = FilterMode.Point;
		spriteRenderer.IsSorted = true;
		spriteRenderer.PlaybackSpeed = 1f;

		bindSpriteRendererEvents();
		applyRenderSettings();
	}

	/// <summary>
	/// Unsubscribing first leaves exactly one handler, even though this runs on every
	/// ensureEditorPreview.
	/// </summary>
	private void bindSpriteRendererEvents()
	{
		if ( spriteRenderer == null ) return;

		spriteRenderer.OnAnimationEnd -= onAnimationEnd;
		spriteRenderer.OnAnimationEnd += onAnimationEnd;
	}

	/// <summary>
	/// Only ever disables the model renderer; clearing HideModelRenderer later does not enable it
	/// again.
	/// </summary>
	private void hideModelRendererIfNeeded()
	{
		if ( !HideModelRenderer ) return;

		var modelRenderer = Components.Get<ModelRenderer>( FindMode.EverythingInSelf );
		if ( modelRenderer == null ) return;

		modelRenderer.Enabled = false;
	}

	/// <summary>
	/// Death overrides everything, and an attack in progress holds off Move until it finishes.
	/// </summary>
	private void updateVisualState()
	{
		if ( mobState.IsDead )
		{
			playDeathIfNeeded();
			return;
		}

		tryStartAttack();

		if ( isPlayingAttack )
		{
			return;
		}

		playMoveIfNeeded();
	}

	/// <summary>
	/// The sequence is consumed even without AttackSprite, so attacks with no art are not played
	/// later. A new attack arriving mid-animation restarts both the sprite and the timer.
	/// </summary>
	private void tryStartAttack()
	{
		if ( mobState.AttackSequence <= lastSeenAttackSequence ) return;

		lastSeenAttackSequence = mobState.AttackSequence;

		if ( AttackSprite == null ) return;

		isPlayingAttack = true;
		currentAction = MobVisualActionState.Attack;

		actionTimer = getAnimationDuration( AttackSprite );
		applySprite( AttackSprite );
	}

	private void playMoveIfNeeded()
	{
		if ( MoveSprite == null ) return;

		if ( currentAction == MobVisualActionState.Move && currentSprite == MoveSprite )
		{
			return;
		}

		currentAction = MobVisualActionState.Move;
		applySprite( MoveSprite );
	}

	/// <summary>
	/// If a MobDeathVisual is on the root, death is left entirely to it. Without a DeathSprite, the
	/// mob root is destroyed at once.
	/// </summary>
	private void playDeathIfNeeded()
	{
		if ( isPlayingDeath ) return;
		if ( hasExternalDeathVisual() ) return;

		isPlayingDeath = true;
		isPlayingAttack = false;
		currentAction = MobVisualActionState.Death;

		if ( DeathSprite == null )
		{
			destroyMobRoot();
			return;
		}

		actionTimer = getAnimationDuration( DeathSprite );
		applySprite( DeathSprite );
	}

	/// <summary>
	/// Plays the sprite's first animation; a sprite without one is still assigned but not animated.
	/// </summary>
	private void applySprite( Sprite sprite )
	{
		if ( sprite == null ) return;

		currentSprite = sprite;
		spriteRenderer.Sprite = sprite;

		var animation = sprite.GetAnimation( 0 );
		if ( animation == null ) return;

		spriteRenderer.StartingAnimationName = animation.Name;
		spriteRenderer.PlayAnimation( animation.Name );

		applyFacing();
	}

	private void updateFacing()
	{
		applyFacing();
	}

	private void applyFacing()
	{
		if ( spriteRenderer == null || mobState == null ) return;

		updateMovementFacing();
		spriteRenderer.FlipHorizontal = isFacingLeft;
	}

	/// <summary>
	/// A flip needs the same direction held while moving. The first differing frame starts the
	/// timer, later frames wait, and when the timer expires the direction is checked once more. For
	/// example, facing right with velocity y -1 flips left after 0.2 s if still moving left.
	/// Stopping, losing direction or returning to the current facing clears the pending flip.
	/// </summary>
	private void updateMovementFacing()
	{
		var desiredFacingLeft = tryGetDesiredFacingLeft();
		if ( !desiredFacingLeft.HasValue || !mobState.IsMoving )
		{
			clearPendingFacingChange();
			return;
		}

		if ( desiredFacingLeft.Value == isFacingLeft )
		{
			clearPendingFacingChange();
			return;
		}

		if ( pendingFacingLeft != desiredFacingLeft.Value )
		{
			pendingFacingLeft = desiredFacingLeft.Value;
			facingFlipTimer = FacingFlipDelay;
			return;
		}

		if ( !facingFlipTimer )
		{
			return;
		}

		desiredFacingLeft = tryGetDesiredFacingLeft();
		if ( desiredFacingLeft == pendingFacingLeft && mobState.IsMoving )
		{
			isFacingLeft = pendingFacingLeft.Value;
		}

		clearPendingFacingChange();
	}

	/// <summary>
	/// Only velocity y decides facing: positive y faces right (not flipped), negative y faces left,
	/// and anything within 0.001 of zero gives no preference.
	/// </summary>
	private bool? tryGetDesiredFacingLeft()
	{
		var velocity = mobState.PlanarVelocity;

		if ( velocity.y > 0.001f )
		{
			return false;
		}

		if ( velocity.y < -0.001f )
		{
			return true;
		}

		return null;
	}

	private void clearPendingFacingChange()
	{
		pendingFacingLeft = null;
	}

	/// <summary>
	/// When the timer expires, an attack simply ends, while a death destroys the mob root.
	/// </summary>
	private void updateActionTimers()
	{
		if ( currentAction != MobVisualActionState.Attack && currentAction != MobVisualActionState.Death )
		{
			return;
		}

		if ( !actionTimer ) return;

		if ( currentAction == MobVisualActionState.Attack )
		{
			finishAttack();
			return;
		}

		destroyMobRoot();
	}

	/// <summary>
	/// Reaches the same outcomes as the timer; the animation name is not used.
	/// </summary>
	private void onAnimationEnd( string animationName )
	{
		if ( currentAction == MobVisualActionState.Attack )
		{
			finishAttack();
			return;
		}

		if ( currentAction == MobVisualActionState.Death )
		{
			destroyMobRoot();
		}
	}

	private void finishAttack()
	{
		isPlayingAttack = false;
		currentAction = MobVisualActionState.None;
	}

	/// <summary>
	/// Duration is frame count over frame rate, so 12 frames at 24 fps last 0.5 s. A missing
	/// animation, no frames or a non-positive rate gives 0.35 s.
	/// </summary>
	private float getAnimationDuration( Sprite sprite )
	{
		var animation = sprite?.GetAnimation( 0 );
		if ( animation == null ) return 0.35f;

		if ( animation.FrameRate <= 0f || animation.Frames == null || animation.Frames.Count == 0 )
		{
			return 0.35f;
		}

		return animation.Frames.Count / animation.FrameRate;
	}

	/// <summary>
	/// Looks only at the root object itself, not its descendants.
	/// </summary>
	private bool hasExternalDeathVisual()
	{
		var root = GameObject.Root;
		if ( root == null || !root.IsValid() ) return false;

		return root.Components.Get<MobDeathVisual>( false ) != null;
	}

	/// <summary>
	/// Destroys the whole hierarchy from the root, not just this object.
	/// </summary>
	private void destroyMobRoot()
	{
		var root = GameObject.Root;
		if ( root.IsValid() )
		{
			root.Destroy();
		}
	}
}

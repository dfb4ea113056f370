/*
 * Drives a hero's 2D sprite from a hero state reader. It keeps one SpriteRenderer on the object or
 * its children, pins it at a captured base position plus an offset, and at play time picks the
 * idle, walk, dash, attack or death animation each frame. OnAwake, OnValidate and OnStart all run
 * EnsureEditorPreview, so the sprite also shows in the editor without play. Attacks and dashes are
 * started by sequence counters on the state reader rising above the last values seen here. Attack
 * and death end either on a timer built from frame count over frame rate or on the renderer's
 * animation-end event.
 */
using System;
using System.Linq;
using Sandbox;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Hero.Visual.Animation;

public sealed class HeroSpriteVisual : Component, Component.ExecuteInEditor
{
	/// <summary>
	/// Any direct child with exactly this name is destroyed each time EnsureEditorPreview runs.
	/// </summary>
	private const string LegacyVisualChildName = nameof(HeroSpriteVisual);

	/// <summary>
	/// None is set when an attack finishes; it matches neither Idle nor Walk, so the next
	/// locomotion check reapplies a sprite.
	/// </summary>
	private enum HeroVisualActionState
	{
		None,
		Idle,
		Walk,
		Dash,
		Attack,
		Death
	}

	/// <summary>
	/// Copied into heroState in OnStart; per-frame code reads that field, not this property.
	/// </summary>
	[RequireComponent] public HeroVisualState HeroVisualState { get; set; }
	[Property, Title("Idle Sprite")] public Sprite IdleSprite { get; set; }
	[Property, Title("Walk Sprite")] public Sprite WalkSprite { get; set; }
	[Property, Title("Dash Sprite")] public Sprite DashSprite { get; set; }
	[Property, Title("Attack Sprite")] public Sprite AttackSprite { get; set; }
	[Property, Title("Death Sprite")] public Sprite DeathSprite { get; set; }
	/// <summary>
	/// Used for both width and height, so the rendered sprite is always square.
	/// </summary>
	[Property, DefaultValue(120f)] public float SpriteSize { get; set; } = 120f;
	[Property, Title("Sprite Height"), DefaultValue(0.0f)] public float SpriteHeight { get; set; }
	[Property, Title("Sprite Offset")] public Vector3 SpriteOffset { get; set; } = Vector3.Zero;
	[Property, Title("Billboard"), DefaultValue(SpriteRenderer.BillboardMode.YAxis)] public SpriteRenderer.BillboardMode Billboard { get; set; } = SpriteRenderer.BillboardMode.YAxis;
	[Property, Title("Sprite Lighting"), DefaultValue(true)] public bool SpriteLighting { get; set; } = true;
	[Property, Title("Cast Shadows"), DefaultValue(true)] public bool CastShadows { get; set; } = true;
	[Property, Title("Shadow Alpha Cutoff"), DefaultValue(0.1f)] public float ShadowAlphaCutoff { get; set; } = 0.1f;
	[Property, DefaultValue(true)] public bool HideModelRenderer { get; set; } = true;
	/// <summary>
	/// Seconds a new movement direction must hold before the sprite flips.
	/// </summary>
	[Property, Title("Facing Flip Delay"), DefaultValue(0.2f)] public float FacingFlipDelay { get; set; } = 0.2f;

	protected override void OnAwake()
	{
		EnsureEditorPreview();
	}

	protected override void OnValidate()
	{
		EnsureEditorPreview();
	}

	protected override void OnStart()
	{
		// Runs before the preview so placement already uses the migrated height.
		MigrateSpriteHeightFromOffset();
		heroState = HeroVisualState;
		EnsureEditorPreview();
		// Set after EnsureEditorPreview, so this call still plays the initial sprite; later
		// OnValidate calls no longer reset the animation.
		isInitialized = true;

		if ( IsRuntime() )
		{
			// Seeding with the current counters stops attacks or dashes from before start being
			// replayed.
			lastSeenAttackSequence = heroState.AttackSequence;
			lastSeenDashSequence = heroState.DashSequence;
		}
	}

	protected override void OnDestroy()
	{
		if ( spriteRenderer is not null )
		{
			spriteRenderer.OnAnimationEnd -= OnAnimationEnd;
		}
	}

	/// <summary>
	/// Placement is written in both fixed and frame updates, so any other change to LocalPosition
	/// is overwritten with base plus offset.
	/// </summary>
	protected override void OnFixedUpdate()
	{
		ApplySpritePlacement();
	}

	protected override void OnUpdate()
	{
		ApplySpritePlacement();

		if ( spriteRenderer is null ) return;

		ApplyRenderSettings();

		// In the editor without play, only placement and render settings run, so inspector edits
		// preview live.
		if ( !IsRuntime() ) return;
		if ( heroState is null ) return;

		UpdateVisualState();
		UpdateActionTimers();
		UpdateFacing();
	}

	private void MigrateSpriteHeightFromOffset()
	{
		// Only a height within 0.001 of zero is replaced: height 0 with SpriteOffset (0, 0, 12)
		// becomes 12. Placement never reads SpriteOffset.z otherwise.
		if ( MathF.Abs( SpriteHeight ) > 0.001f ) return;
		SpriteHeight = SpriteOffset.z;
	}

	private static bool IsRuntime()
	{
		// True in a built game, or in the editor while playing.
		return !Sandbox.Game.IsEditor || Sandbox.Game.IsPlaying;
	}

	private void EnsureEditorPreview()
	{
		MigrateSpriteHeightFromOffset();
		CleanupLegacyVisualChildren();
		CaptureBaseLocalPosition();
		EnsureSingleSpriteRenderer();
		HideModelRendererIfNeeded();

		if ( !isInitialized )
		{
			PlayInitialSprite();
		}

		ApplySpritePlacement();
		ApplyRenderSettings();
	}

	private void CleanupLegacyVisualChildren()
	{
		// Iterates a snapshot so destroying children does not alter the collection being
		// enumerated.
		foreach ( var child in GameObject.Children.ToArray() )
		{
			if ( !child.IsValid() ) continue;
			if ( child.Name != LegacyVisualChildName ) continue;

			child.Destroy();
		}
	}

	private void CaptureBaseLocalPosition()
	{
		// Captured once; recapturing after placement would take in the offset and add it again on
		// every call.
		if ( hasCapturedBasePosition ) return;

		baseLocalPosition = LocalPosition;
		hasCapturedBasePosition = true;
	}

	private void EnsureSingleSpriteRenderer()
	{
		SpriteRenderer primaryRenderer = null;

		// Keeps the first enabled renderer found and destroys the rest; disabled renderers are not
		// found, so if only those exist a new one is created.
		foreach ( var renderer in Components.GetAll<SpriteRenderer>( FindMode.EnabledInSelfAndDescendants ).ToArray() )
		{
			if ( primaryRenderer is null )
			{
				primaryRenderer = renderer;
				continue;
			}

			renderer.Destroy();
		}

		if ( primaryRenderer is null )
		{
			SetupSpriteRenderer();
			return;
		}

		spriteRenderer = primaryRenderer;
		BindSpriteRendererEvents();
	}

	private void ApplySpritePlacement()
	{
		if ( !hasCapturedBasePosition ) return;

		LocalPosition = baseLocalPosition + GetSpriteLocalPosition();
	}

	private Vector3 GetSpriteLocalPosition()
	{
		return new Vector3( SpriteOffset.x, SpriteOffset.y, SpriteHeight );
	}

	private void PlayInitialSprite()
	{
		// Falls back to the walk sprite; with neither set nothing plays and currentAction stays
		// None.
		var sprite = IdleSprite ?? WalkSprite;
		if ( sprite is null ) return;

		currentAction = HeroVisualActionState.Idle;
		ApplySprite( sprite );
	}

	private void ApplyRenderSettings()
	{
		if ( spriteRenderer is null ) return;

		spriteRenderer.Size = new Vector2( SpriteSize, SpriteSize );
		spriteRenderer.Billboard = Billboard;
		var shadowEnabled = CastShadows;
		// Shadows force lighting on and switch to opaque rendering with the alpha cutoff:
		// SpriteLighting false and CastShadows true give Lighting true, Opaque true.
		spriteRenderer.Lighting = SpriteLighting || shadowEnabled;
		spriteRenderer.Opaque = shadowEnabled;
		spriteRenderer.AlphaCutoff = ShadowAlphaCutoff;
		spriteRenderer.Shadows = shadowEnabled;
	}

	private void SetupSpriteRenderer()
	{
		spriteRenderer = Components.Create<SpriteRenderer>( true );
		spriteRenderer.Size = new Vector2( SpriteSize, SpriteSize );
		spriteRenderer.Billboard = Billboard;
		spriteRenderer.TextureFilter = Sandbox.Rendering.FilterMode.Point;
		spriteRenderer.IsSorted = true;
		spriteRenderer.PlaybackSpeed = 1.0f;
		BindSpriteRendererEvents();
		ApplyRenderSettings();
	}

	private void BindSpriteRendererEvents()
	{
		if ( spriteRenderer is null ) return;

		// Removing before adding keeps exactly one subscription however often this runs.
		spriteRenderer.OnAnimationEnd -= OnAnimationEnd;
		spriteRenderer.OnAnimationEnd += OnAnimationEnd;
	}

	private void HideModelRendererIfNeeded()
	{
		if ( !HideModelRenderer ) return;

		// The model renderer is only ever disabled here, never re-enabled.
		var modelRenderer = Components.Get<ModelRenderer>( FindMode.EverythingInSelf );
		if ( modelRenderer is null ) return;

		modelRenderer.Enabled = false;
	}

	/// <summary>
	/// Priority is death, then attack, then dash, then locomotion; a dash counter rise during an
	/// attack stays above the last-seen value and is picked up once the attack ends.
	/// </summary>
	private void UpdateVisualState()
	{
		if ( heroState.IsDead )
		{
			PlayDeathIfNeeded();
			return;
		}

		TryStartAttack();

		if ( isPlayingAttack )
		{
			return;
		}

		TryStartDash();

		if ( heroState.IsDashing || isPlayingDash )
		{
			PlayDashIfNeeded();
			return;
		}

		PlayLocomotionIfNeeded();
	}

	private void TryStartAttack()
	{
		// Only a strict rise counts, and several rises between frames give one attack. The counter
		// is stored before the sprite checks, so a rise is used up even when no attack plays.
		if ( heroState.AttackSequence <= lastSeenAttackSequence ) return;
		lastSeenAttackSequence = heroState.AttackSequence;

		if ( AttackSprite is null ) return;
		if ( isPlayingAttack ) return;

		lastAttackDirection = heroState.LastAttackDirection;
		isPlayingAttack = true;
		currentAction = HeroVisualActionState.Attack;
		// For example, 7 frames at 14 fps give a 0.5 second attack.
		actionTimer = GetAnimationDuration( AttackSprite );

		ApplySprite( AttackSprite, lastAttackDirection, forceReplay: true );
	}

	private void TryStartDash()
	{
		// There is no guard for a dash already playing, so a new dash restarts the animation from
		// frame 0.
		if ( heroState.DashSequence <= lastSeenDashSequence ) return;
		lastSeenDashSequence = heroState.DashSequence;

		if ( DashSprite is null ) return;

		isPlayingDash = true;
		dashActionTimer = GetAnimationDuration( DashSprite );
		currentAction = HeroVisualActionState.Dash;
		ApplySprite( DashSprite, forceReplay: true );
	}

	private void PlayDashIfNeeded()
	{
		if ( DashSprite is null )
		{
			isPlayingDash = false;
			PlayLocomotionIfNeeded();
			return;
		}

		// Puts the dash sprite back if another sprite replaced it while the state still reports
		// dashing.
		if ( currentAction != HeroVisualActionState.Dash || currentSprite != DashSprite )
		{
			currentAction = HeroVisualActionState.Dash;
			ApplySprite( DashSprite, forceReplay: true );
		}

		if ( !isPlayingDash ) return;
		// TimeUntil reads as true once elapsed; after that the dash shows only while
		// heroState.IsDashing holds.
		if ( !dashActionTimer ) return;

		isPlayingDash = false;
	}

	private void PlayLocomotionIfNeeded()
	{
		var wantsWalk = heroState.IsMoving && !heroState.IsWalkPaused;
		var sprite = wantsWalk ? WalkSprite : IdleSprite;
		var state = wantsWalk ? HeroVisualActionState.Walk : HeroVisualActionState.Idle;

		// Uses the other locomotion sprite but keeps the wanted state, so the check below does not
		// reapply it every frame.
		if ( sprite is null )
		{
			sprite = wantsWalk ? IdleSprite : WalkSprite;
			if ( sprite is null ) return;
		}

		if ( currentAction == state && currentSprite == sprite ) return;

		currentAction = state;
		ApplySprite( sprite );
	}

	private void PlayDeathIfNeeded()
	{
		if ( isPlayingDeath ) return;
		// When the root has a HeroDeathVisual nothing happens here, and isPlayingDeath stays
		// false, so the check repeats each frame.
		if ( HasExternalDeathVisual() ) return;

		isPlayingDeath = true;
		isPlayingAttack = false;
		currentAction = HeroVisualActionState.Death;

		// Without a death sprite the whole hero root is destroyed at once.
		if ( DeathSprite is null )
		{
			DestroyHeroRoot();
			return;
		}

		actionTimer = GetAnimationDuration( DeathSprite );
		ApplySprite( DeathSprite );
	}

	private void ApplySprite( Sprite sprite, Vector3 facingDirection = default, bool forceReplay = false )
	{
		if ( sprite is null ) return;

		currentSprite = sprite;
		spriteRenderer.Sprite = sprite;
		// Only the sprite's first animation is ever played.
		var animation = sprite.GetAnimation( 0 );
		if ( animation is null ) return;

		if ( forceReplay )
		{
			// Resetting to frame 0 makes a repeated attack or dash start over.
			spriteRenderer.CurrentFrameIndex = 0;
		}

		spriteRenderer.StartingAnimationName = animation.Name;
		spriteRenderer.PlayAnimation( animation.Name );
		ApplyFacing( facingDirection );
	}

	private void UpdateFacing()
	{
		ApplyFacing();
	}

	private void ApplyFacing( Vector3 overrideDirection = default )
	{
		if ( spriteRenderer is null ) return;
		if ( heroState is null ) return;

		if ( currentAction == HeroVisualActionState.Attack )
		{
			UpdateAttackFacing( overrideDirection );
		}
		else
		{
			UpdateMovementFacing();
		}

		spriteRenderer.FlipHorizontal = isFacingLeft;
	}

	private void UpdateAttackFacing( Vector3 direction )
	{
		// The larger axis decides, with ties going to y; a positive value faces left. Direction
		// (0.2, 0.5, 0) faces left, and parts within 0.001 of zero leave facing unchanged.
		if ( direction.IsNearlyZero( 0.0001f ) ) return;

		if ( MathF.Abs( direction.y ) >= MathF.Abs( direction.x ) )
		{
			if ( direction.y < -0.001f )
			{
				isFacingLeft = false;
			}
			else if ( direction.y > 0.001f )
			{
				isFacingLeft = true;
			}
		}
		else
		{
			if ( direction.x < -0.001f )
			{
				isFacingLeft = false;
			}
			else if ( direction.x > 0.001f )
			{
				isFacingLeft = true;
			}
		}
	}

	private void UpdateMovementFacing()
	{
		var targetFacingLeft = TryGetDesiredFacingLeft();
		// No sideways velocity or no movement cancels any pending flip.
		if ( targetFacingLeft is null || !heroState.IsMoving )
		{
			ClearPendingFacingChange();
			return;
		}

		if ( targetFacingLeft.Value == isFacingLeft )
		{
			ClearPendingFacingChange();
			return;
		}

		// A new or changed target starts the delay. With FacingFlipDelay 0.2, moving toward
		// positive y while facing right flips after about 0.2 seconds of steady input.
		if ( pendingFacingLeft != targetFacingLeft.Value )
		{
			pendingFacingLeft = targetFacingLeft.Value;
			facingFlipTimer = FacingFlipDelay;
			return;
		}

		if ( !facingFlipTimer ) return;

		targetFacingLeft = TryGetDesiredFacingLeft();
		// The flip is applied only if the direction still matches and the hero is still moving.
		if ( targetFacingLeft == pendingFacingLeft && heroState.IsMoving )
		{
			isFacingLeft = pendingFacingLeft.Value;
		}

		ClearPendingFacingChange();
	}

	private bool? TryGetDesiredFacingLeft()
	{
		var planarVelocity = heroState.PlanarVelocity;
		// Only the y component decides; x velocity never changes movement facing.
		if ( planarVelocity.y > 0.001f )
		{
			return true;
		}

		if ( planarVelocity.y < -0.001f )
		{
			return false;
		}

		return null;
	}

	private void ClearPendingFacingChange()
	{
		pendingFacingLeft = null;
	}

	private void UpdateActionTimers()
	{
		// Only attack and death use this timer; dash has its own.
		if ( currentAction != HeroVisualActionState.Attack && currentAction != HeroVisualActionState.Death ) return;
		if ( !actionTimer ) return;

		if ( currentAction == HeroVisualActionState.Attack )
		{
			FinishAttack();
		}
		else
		{
			DestroyHeroRoot();
		}
	}

	private void OnAnimationEnd( string animationName )
	{
		// End events for idle, walk or dash are ignored.
		if ( currentAction == HeroVisualActionState.Attack )
		{
			if ( !isPlayingAttack ) return;

			FinishAttack();
			return;
		}

		if ( currentAction == HeroVisualActionState.Death )
		{
			DestroyHeroRoot();
		}
	}

	private void FinishAttack()
	{
		isPlayingAttack = false;
		currentAction = HeroVisualActionState.None;
	}

	private float GetAnimationDuration( Sprite sprite )
	{
		var animation = sprite?.GetAnimation( 0 );
		if ( animation is null ) return 0.35f;
		// Falls back to 0.35 seconds for a missing or empty animation or a frame rate of zero or
		// less.
		if ( animation.FrameRate <= 0.0f || animation.Frames is null || animation.Frames.Count == 0 ) return 0.35f;

		return animation.Frames.Count / animation.FrameRate;
	}

	private bool HasExternalDeathVisual()
	{
		var heroRoot = GameObject.Root;
		if ( heroRoot is null || !heroRoot.IsValid() ) return false;

		// Looks only on the root object, not its children.
		return heroRoot.Components.Get<HeroDeathVisual>() is not null;
	}

	private void DestroyHeroRoot()
	{
		var heroRoot = GameObject.Root;
		if ( heroRoot.IsValid() )
		{
			// Destroys the whole hero hierarchy, not just this visual.
			heroRoot.Destroy();
		}
	}

	/// <summary>
	/// Null until OnStart; per-frame logic and facing skip while it is null.
	/// </summary>
	private Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.InterfacesData.IHeroVisualStateReader heroState;
	private SpriteRenderer spriteRenderer;
	private bool isFacingLeft;
	private bool? pendingFacingLeft;
	private TimeUntil facingFlipTimer;
	private Sprite currentSprite;
	/// <summary>
	/// Position before any offset; read only once hasCapturedBasePosition is true.
	/// </summary>
	private Vector3 baseLocalPosition;
	private Vector3 lastAttackDirection;
	private HeroVisualActionState currentAction;
	/// <summary>
	/// Highest attack and dash sequence values already handled.
	/// </summary>
	private int lastSeenAttackSequence;
	private int lastSeenDashSequence;
	private bool isPlayingAttack;
	private bool isPlayingDash;
	private bool isPlayingDeath;
	private bool isInitialized;
	private bool hasCapturedBasePosition;
	private TimeUntil actionTimer;
	private TimeUntil dashActionTimer;
}

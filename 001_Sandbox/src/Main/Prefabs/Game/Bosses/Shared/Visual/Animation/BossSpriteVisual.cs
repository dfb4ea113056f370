/*
 * Drives one SpriteRenderer on the boss from the state that BossVisualState reports. It picks the
 * idle, walk, dash, attack or death sprite, places the sprite above a captured base position and
 * flips it to match the direction of travel or attack. In the editor, OnAwake and OnValidate build
 * a preview. At runtime, OnUpdate runs the state choice, then the action timers, then facing, all
 * sharing currentAction, currentSprite and the playing flags. Attacks and dashes start when the
 * reader's sequence counters rise above the last values seen. Death ends by destroying the whole
 * boss root.
 */
using Sandbox;
using Sandbox.Main.Prefabs.Game.Bosses.Shared;
using Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Rendering;

// Действия босса показываются спрайтами, движение самого босса остается реальным.
namespace Sandbox.Main.Prefabs.Game.Bosses.Shared.Visual.Animation;

public sealed class BossSpriteVisual : Component, Component.ExecuteInEditor
{
	/// <summary>
	/// Children with this name are destroyed every time the preview is rebuilt.
	/// </summary>
	private const string LegacyVisualChildName = "BossSpriteVisual";

	[RequireComponent]
	public BossVisualState BossVisualState { get; set; }

	[Property]
	[Title( "Idle Sprite" )]
	public Sprite IdleSprite { get; set; }

	[Property]
	[Title( "Walk Sprite" )]
	public Sprite WalkSprite { get; set; }

	[Property]
	[Title( "Dash Sprite" )]
	public Sprite DashSprite { get; set; }

	[Property]
	[Title( "Attack Sprite" )]
	public Sprite AttackSprite { get; set; }

	[Property]
	[Title( "Death Sprite" )]
	public Sprite DeathSprite { get; set; }

	/// <summary>
	/// Used for both width and height, and pushed to the renderer on every update.
	/// </summary>
	[Property]
	[DefaultValue( 200f )]
	public float SpriteSize { get; set; } = 200f;

	[Property]
	[Title( "Sprite Offset" )]
	public Vector3 SpriteOffset { get; set; } = Vector3.Zero;

	/// <summary>
	/// Высота спрайта над землёй. Значение выбирается вручную по визуальному референсу или реальному спрайту.
	/// </summary>
	[Property]
	[Title( "Sprite Height" )]
	[DefaultValue( 0f )]
	public float SpriteHeight { get; set; } = 0f;

	[Property]
	[Title( "Billboard" )]
	[DefaultValue( SpriteRenderer.BillboardMode.Y )]
	public SpriteRenderer.BillboardMode Billboard { get; set; } = SpriteRenderer.BillboardMode.Y;

	// Спрайт подсвечивается и отбрасывает реальную тень.
	[Property]
	[Title( "Sprite Lighting" )]
	[DefaultValue( true )]
	public bool SpriteLighting { get; set; } = true;

	/// <summary>
	/// Turning shadows on also forces lighting on and makes the renderer opaque, with
	/// ShadowAlphaCutoff deciding which pixels count.
	/// </summary>
	[Property]
	[Title( "Cast Shadows" )]
	[DefaultValue( true )]
	public bool CastShadows { get; set; } = true;

	[Property]
	[Title( "Shadow Alpha Cutoff" )]
	[DefaultValue( 0.1f )]
	public float ShadowAlphaCutoff { get; set; } = 0.1f;

	/// <summary>
	/// Disables only the ModelRenderer on this object, including a disabled one, and never
	/// re-enables it.
	/// </summary>
	[Property]
	[DefaultValue( true )]
	public bool HideModelRenderer { get; set; } = true;

	/// <summary>
	/// Seconds a new movement direction must hold before the sprite flips, so short jitters in
	/// velocity do not flicker the facing.
	/// </summary>
	[Property]
	[Title( "Facing Flip Delay" )]
	[DefaultValue( 0.2f )]
	public float FacingFlipDelay { get; set; } = 0.2f;

	private enum BossVisualActionState
	{
		None,
		Idle,
		Walk,
		Dash,
		Attack,
		Death
	}

	/// <summary>
	/// Assigned only in OnStart; until then the runtime state machine in OnUpdate does nothing.
	/// </summary>
	private IBossVisualStateReader bossState;
	private SpriteRenderer spriteRenderer;
	private bool isFacingLeft;
	/// <summary>
	/// Direction waiting out facingFlipTimer; null means no flip is pending.
	/// </summary>
	private bool? pendingFacingLeft;
	private TimeUntil facingFlipTimer;
	private Sprite currentSprite;
	private Vector3 baseLocalPosition;
	private Vector3 lastAttackDirection;
	private BossVisualActionState currentAction = BossVisualActionState.None;
	/// <summary>
	/// Compared against the reader's counters; a value equal to or below the last seen one never
	/// starts an action.
	/// </summary>
	private int lastSeenAttackSequence;
	private int lastSeenDashSequence;
	private bool isPlayingAttack;
	private bool isPlayingDash;
	private bool isPlayingDeath;
	/// <summary>
	/// Once set, EnsureEditorPreview stops replaying the initial sprite, so a later OnValidate does
	/// not reset the running animation.
	/// </summary>
	private bool isInitialized;
	private bool hasCapturedBasePosition;
	/// <summary>
	/// Shared by attack and death; the dash has its own timer so it can end independently.
	/// </summary>
	private TimeUntil actionTimer;
	private TimeUntil dashActionTimer;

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
		// Migration runs before setup so the first placement already uses the migrated height.
		MigrateSpriteHeightFromOffset();

		bossState = BossVisualState;
		EnsureEditorPreview();
		isInitialized = true;

		if ( IsRuntime() )
		{
			// Seeding from the current counters keeps sequences that were already raised before
			// start from triggering an attack or dash.
			lastSeenAttackSequence = bossState.AttackSequence;
			lastSeenDashSequence = bossState.DashSequence;
		}
	}

	protected override void OnDestroy()
	{
		if ( spriteRenderer != null )
		{
			spriteRenderer.OnAnimationEnd -= OnAnimationEnd;
		}
	}

	protected override void OnFixedUpdate()
	{
		// Placement is also reapplied in fixed update, after physics may have moved LocalPosition.
		ApplySpritePlacement();
	}

	protected override void OnUpdate()
	{
		ApplySpritePlacement();

		if ( spriteRenderer == null )
		{
			return;
		}

		ApplyRenderSettings();

		// In the editor only placement and render settings refresh; the state machine runs only in
		// play.
		if ( !IsRuntime() )
		{
			return;
		}

		if ( bossState == null )
		{
			return;
		}

		// State is chosen first, timers may then end an attack or death, and facing runs last so
		// it sees the final action.
		UpdateVisualState();
		UpdateActionTimers();
		UpdateFacing();
	}

	/// <summary>
	/// Переносит старое значение SpriteOffset.z в SpriteHeight для ассетов, сохранённых до вынесения высоты.
	/// </summary>
	private void MigrateSpriteHeightFromOffset()
	{
		// Migrates only while the height is near zero. Example: height 0 and offset z 30 give
		// height 30. Offset z stays set but is ignored by GetSpriteLocalPosition, so it is not
		// added twice.
		if ( MathF.Abs( SpriteHeight ) > 0.001f )
		{
			return;
		}

		SpriteHeight = SpriteOffset.z;
	}
	private static bool IsRuntime()
	{
		// True outside the editor, or inside it while the game is playing.
		return !Sandbox.Game.IsEditor || Sandbox.Game.IsPlaying;
	}

	private void EnsureEditorPreview()
	{
		MigrateSpriteHeightFromOffset();

		// Order matters: the base position is captured before any offset is applied, and the
		// renderer exists before a sprite is played on it.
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
		foreach ( var child in GameObject.Children )
		{
			if ( !child.IsValid() )
			{
				continue;
			}

			if ( child.Name != LegacyVisualChildName )
			{
				continue;
			}

			child.Destroy();
		}
	}

	/// <summary>
	/// Сохраняет локальную позицию визуала в prefab до начала смещения спрайта.
	/// </summary>
	private void CaptureBaseLocalPosition()
	{
		if ( hasCapturedBasePosition )
		{
			return;
		}

		baseLocalPosition = LocalPosition;
		hasCapturedBasePosition = true;
	}

	private void EnsureSingleSpriteRenderer()
	{
		// Предыдущие прототипные визуалы создавали несколько SpriteRenderer, из-за чего босс выглядел пустым.
		SpriteRenderer existingRenderer = null;

		// Only enabled renderers are found. The first found is kept and any extra one is
		// destroyed; if none is found, a new one is created.
		foreach ( var renderer in Components.GetAll<SpriteRenderer>( FindMode.EnabledInSelfAndDescendants ) )
		{
			if ( existingRenderer == null )
			{
				existingRenderer = renderer;
				continue;
			}

			renderer.Destroy();
		}

		if ( existingRenderer == null )
		{
			SetupSpriteRenderer();
			return;
		}

		spriteRenderer = existingRenderer;
		// Rebinding is needed because an adopted renderer may not yet carry this component's
		// handler.
		BindSpriteRendererEvents();
	}

	/// <summary>
	/// Применяет спрайтовое смещение после любой перезаписи LocalPosition от физики или анимации.
	/// </summary>
	private void ApplySpritePlacement()
	{
		if ( !hasCapturedBasePosition )
		{
			return;
		}

		// The base stays fixed, so reapplying does not accumulate. Example: base (0,0,0), offset
		// (5,0,z) and height 40 give (5,0,40).
		LocalPosition = baseLocalPosition + GetSpriteLocalPosition();
	}

	/// <summary>
	/// Возвращает итоговое локальное смещение спрайта над базовой позицией босса.
	/// </summary>
	private Vector3 GetSpriteLocalPosition()
	{
		return new Vector3( SpriteOffset.x, SpriteOffset.y, SpriteHeight );
	}

	private void PlayInitialSprite()
	{
		// Idle falls back to walk; with neither set, currentAction stays None.
		var sprite = IdleSprite ?? WalkSprite;

		if ( sprite == null )
		{
			return;
		}

		currentAction = BossVisualActionState.Idle;
		ApplySprite( sprite );
	}

	private void ApplyRenderSettings()
	{
		if ( spriteRenderer == null )
		{
			return;
		}

		spriteRenderer.Size = new Vector2( SpriteSize, SpriteSize );
		spriteRenderer.Billboard = Billboard;
		var shouldCastShadows = CastShadows;
		// Example: SpriteLighting false with CastShadows true still gives Lighting true, because
		// shadows need the lit path.
		spriteRenderer.Lighting = SpriteLighting || shouldCastShadows;
		spriteRenderer.Opaque = shouldCastShadows;
		spriteRenderer.AlphaCutoff = ShadowAlphaCutoff;
		spriteRenderer.Shadows = shouldCastShadows;
	}

	private void SetupSpriteRenderer()
	{
		// Пиксельные спрайты должны быть чёткими.
		spriteRenderer = Components.Create<SpriteRenderer>();
		spriteRenderer.Size = new Vector2( SpriteSize, SpriteSize );
		spriteRenderer.Billboard = Billboard;
		// Point filtering keeps pixel art sharp instead of blurred.
		spriteRenderer.TextureFilter = FilterMode.Point;
		spriteRenderer.IsSorted = true;
		spriteRenderer.PlaybackSpeed = 1f;
		BindSpriteRendererEvents();
		ApplyRenderSettings();
	}

	private void BindSpriteRendererEvents()
	{
		if ( spriteRenderer == null )
		{
			return;
		}

		// Removing before adding keeps exactly one subscription however often this runs.
		spriteRenderer.OnAnimationEnd -= OnAnimationEnd;
		spriteRenderer.OnAnimationEnd += OnAnimationEnd;
	}

	/// <summary>
	/// Скрывает исходную модель, если включён флаг - нужно для тестовых боссов с геометрическим визуалом.
	/// </summary>
	private void HideModelRendererIfNeeded()
	{
		if ( !HideModelRenderer )
		{
			return;
		}

		var modelRenderer = Components.Get<ModelRenderer>( FindMode.EverythingInSelf );
		if ( modelRenderer == null )
		{
			return;
		}

		modelRenderer.Enabled = false;
	}

	private void UpdateVisualState()
	{
		// Priority is death, then attack, then dash, then walking or idle.
		if ( bossState.IsDead )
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

		if ( bossState.IsDashing || isPlayingDash )
		{
			PlayDashIfNeeded();
			return;
		}

		PlayLocomotionIfNeeded();
	}

	private void TryStartAttack()
	{
		if ( bossState.AttackSequence <= lastSeenAttackSequence )
		{
			return;
		}

		// The sequence is consumed even when no sprite is set or an attack is already playing, so
		// attacks never queue.
		lastSeenAttackSequence = bossState.AttackSequence;

		if ( AttackSprite == null )
		{
			return;
		}

		if ( isPlayingAttack )
		{
			return;
		}

		lastAttackDirection = bossState.LastAttackDirection;
		isPlayingAttack = true;
		currentAction = BossVisualActionState.Attack;
		// The timer ends the attack even if OnAnimationEnd never fires.
		actionTimer = GetAnimationDuration( AttackSprite );
		// forceReplay restarts from frame 0, and the attack direction sets facing immediately.
		ApplySprite( AttackSprite, lastAttackDirection, forceReplay: true );
	}

	private void TryStartDash()
	{
		if ( bossState.DashSequence <= lastSeenDashSequence )
		{
			return;
		}

		lastSeenDashSequence = bossState.DashSequence;

		if ( DashSprite == null )
		{
			return;
		}

		// A new dash sequence restarts the dash animation even mid-dash.
		isPlayingDash = true;
		dashActionTimer = GetAnimationDuration( DashSprite );
		currentAction = BossVisualActionState.Dash;
		ApplySprite( DashSprite, forceReplay: true );
	}

	private void PlayDashIfNeeded()
	{
		if ( DashSprite == null )
		{
			isPlayingDash = false;
			PlayLocomotionIfNeeded();
			return;
		}

		// Reapplies the dash sprite if another action replaced it, for example after an attack
		// finished during a dash.
		if ( currentAction != BossVisualActionState.Dash || currentSprite != DashSprite )
		{
			currentAction = BossVisualActionState.Dash;
			ApplySprite( DashSprite, forceReplay: true );
		}

		// isPlayingDash keeps the dash sprite after the reader stops dashing, until
		// dashActionTimer runs out.
		if ( isPlayingDash && dashActionTimer )
		{
			isPlayingDash = false;
		}
	}

	private void PlayLocomotionIfNeeded()
	{
		var isMoving = bossState.IsMoving;
		var targetSprite = isMoving ? WalkSprite : IdleSprite;
		var targetAction = isMoving ? BossVisualActionState.Walk : BossVisualActionState.Idle;

		if ( targetSprite == null )
		{
			// A missing sprite for the current state falls back to the other locomotion sprite.
			targetSprite = isMoving ? IdleSprite : WalkSprite;

			if ( targetSprite == null )
			{
				return;
			}
		}

		// Skipping here prevents the looping animation from restarting every frame.
		if ( currentAction == targetAction && currentSprite == targetSprite )
		{
			return;
		}


		currentAction = targetAction;
		ApplySprite( targetSprite );
	}

	private void PlayDeathIfNeeded()
	{
		if ( isPlayingDeath )
		{
			return;
		}

		// isPlayingDeath is not set in this case, so the check repeats each frame while dead.
		if ( HasExternalDeathVisual() )
		{
			return;
		}

		isPlayingDeath = true;
		isPlayingAttack = false;
		currentAction = BossVisualActionState.Death;

		if ( DeathSprite == null )
		{
			// With no death sprite, the boss is removed immediately.
			DestroyBossRoot();
			return;
		}

		actionTimer = GetAnimationDuration( DeathSprite );
		ApplySprite( DeathSprite );
	}

	private void ApplySprite( Sprite sprite, Vector3 facingDirection = default, bool forceReplay = false )
	{
		if ( sprite == null )
		{
			return;
		}

		currentSprite = sprite;
		spriteRenderer.Sprite = sprite;

		// Only the sprite's first animation is ever played.
		var animation = sprite.GetAnimation( 0 );
		if ( animation == null )
		{
			return;
		}

		if ( forceReplay )
		{
			spriteRenderer.CurrentFrameIndex = 0;
		}

		spriteRenderer.StartingAnimationName = animation.Name;
		spriteRenderer.PlayAnimation( animation.Name );
		// The default zero direction leaves attack facing unchanged.
		ApplyFacing( facingDirection );
	}

	private void UpdateFacing()
	{
		ApplyFacing();
	}

	private void ApplyFacing( Vector3 overrideDirection = default )
	{
		if ( spriteRenderer == null )
		{
			return;
		}

		if ( bossState == null )
		{
			return;
		}

		// During an attack, the per-frame UpdateFacing passes zero, so the facing set when the
		// attack started holds.
		if ( currentAction == BossVisualActionState.Attack )
		{
			UpdateAttackFacing( overrideDirection );
		}
		else
		{
			UpdateMovementFacing();
		}

		spriteRenderer.FlipHorizontal = isFacingLeft;
	}

	/// <summary>
	/// Ориентирует спрайт только по основной оси атаки.
	/// </summary>
	private void UpdateAttackFacing( Vector3 direction )
	{
		if ( direction.IsNearlyZero() )
		{
			return;
		}

		// The dominant axis decides, and ties go to y. Example: (0.2,-0.9) faces right; (0.9,0.3)
		// faces left.
		if ( MathF.Abs( direction.y ) >= MathF.Abs( direction.x ) )
		{
			if ( direction.y < -0.001f )
			{
				isFacingLeft = false;
				return;
			}

			if ( direction.y > 0.001f )
			{
				isFacingLeft = true;
			}

			return;
		}

		if ( direction.x < -0.001f )
		{
			isFacingLeft = false;
			return;
		}

		if ( direction.x > 0.001f )
		{
			isFacingLeft = true;
		}
	}

	private void UpdateMovementFacing()
	{
		var desiredFacingLeft = TryGetDesiredFacingLeft();

		// Stopping or losing a clear direction cancels a pending flip, so the wait restarts next
		// time.
		if ( desiredFacingLeft == null || !bossState.IsMoving )
		{
			ClearPendingFacingChange();
			return;
		}

		if ( desiredFacingLeft.Value == isFacingLeft )
		{
			ClearPendingFacingChange();
			return;
		}

		// Example with a 0.2 second delay: the first frame that wants a flip only arms the timer,
		// and the flip happens once 0.2 seconds pass with the same direction while still moving.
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

		var currentDesiredFacingLeft = TryGetDesiredFacingLeft();
		if ( currentDesiredFacingLeft == pendingFacingLeft && bossState.IsMoving )
		{
			isFacingLeft = pendingFacingLeft.Value;
		}

		ClearPendingFacingChange();
	}

	private bool? TryGetDesiredFacingLeft()
	{
		var planarVelocity = bossState.PlanarVelocity;

		// Поворот мира на 90 градусов: вправо по экрану = Y, влево по экрану = -Y.
		if ( planarVelocity.y > 0.001f )
		{
			return true;
		}

		if ( planarVelocity.y < -0.001f )
		{
			return false;
		}

		// Lateral speed within 0.001 gives no preference, so the facing is kept.
		return null;
	}

	private void ClearPendingFacingChange()
	{
		pendingFacingLeft = null;
	}

	private void UpdateActionTimers()
	{
		if ( currentAction != BossVisualActionState.Attack && currentAction != BossVisualActionState.Death )
		{
			return;
		}

		// TimeUntil reads true once its time has elapsed.
		if ( !actionTimer )
		{
			return;
		}

		if ( currentAction == BossVisualActionState.Attack )
		{
			FinishAttack();
			return;
		}

		DestroyBossRoot();
	}

	private void OnAnimationEnd( string animationName )
	{
		// Whichever comes first, animation end or actionTimer, finishes the attack; the
		// isPlayingAttack check stops a second finish.
		if ( currentAction == BossVisualActionState.Attack )
		{
			if ( !isPlayingAttack )
			{
				return;
			}

			FinishAttack();
			return;
		}

		if ( currentAction == BossVisualActionState.Death )
		{
			DestroyBossRoot();
		}
	}

	private void FinishAttack()
	{
		isPlayingAttack = false;
		// None never matches a locomotion action, so the next PlayLocomotionIfNeeded reapplies
		// walk or idle.
		currentAction = BossVisualActionState.None;
	}

	private float GetAnimationDuration( Sprite sprite )
	{
		var animation = sprite?.GetAnimation( 0 );
		if ( animation == null )
		{
			return 0.35f;
		}

		if ( animation.FrameRate <= 0f || animation.Frames == null || animation.Frames.Count == 0 )
		{
			return 0.35f;
		}

		// Example: 8 frames at 16 fps last 0.5 seconds; a missing animation, no frames or a
		// non-positive rate give 0.35.
		return animation.Frames.Count / animation.FrameRate;
	}

	/// <summary>
	/// Компонент BossDeathVisual создаётся HealthComponent'ом при Smoke/Explode.
	/// В этом случае BossSpriteVisual не должен дополнительно ставить свой Death sprite.
	/// </summary>
	private bool HasExternalDeathVisual()
	{
		var bossRoot = GameObject.Root;
		if ( bossRoot == null || !bossRoot.IsValid() )
		{
			return false;
		}

		// Looks for BossDeathVisual on the root object only, not on its children.
		var deathVisual = bossRoot.Components.Get<BossDeathVisual>( false );
		return deathVisual != null;
	}

	private void DestroyBossRoot()
	{
		var bossRoot = GameObject.Root;
		if ( bossRoot.IsValid() )
		{
			// Destroys the whole boss hierarchy, this component included.
			bossRoot.Destroy();
		}
	}
}

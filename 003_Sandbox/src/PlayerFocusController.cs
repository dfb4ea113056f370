/*
 * Puts the owning player into a focus mode on one InteractableFocused target. EnterFocus can lock
 * movement, snaps the player to the target's stand anchor, points the isometric camera at the
 * target's focus point, disables the interaction system, hides the player's enabled model
 * renderers and then notifies the target. While focused, OnUpdate forwards OnFocusUpdate each
 * frame for the non-proxy owner, and Use or Escape calls ExitFocus. ExitFocus undoes those steps
 * and re-enables interaction after a short delay. Both entry points check IsFocused, so repeated
 * calls do nothing.
 */
using Sandbox;
using System.Collections.Generic;
using System.Linq;

[Description( "Add to the Player root GameObject. Manages the \"focus\" state: when the player interacts with an <span style=\"color: #4EC9B0;\">InteractableFocused</span> the camera locks onto its anchor, movement is frozen, and the interactable receives per-frame <span style=\"color: #4EC9B0;\">InteractableFocused</span>.<span style=\"color: #DCDCAA;\">OnFocusUpdate</span>(<span style=\"color: #4EC9B0;\">GameObject</span>) calls. Exit the focus by pressing E (Use) or Escape." )]
public sealed class PlayerFocusController : Component
{
	[Description( "True while the player is in focus mode." )]
	public bool IsFocused { get; private set; }

	[Description( "The interactable currently being focused, or null." )]
	public InteractableFocused CurrentFocus { get; private set; }

	private PlayerController _pc;
	private IsometricCamera _isoCam;
	private InteractionSystem _interactionSystem;

	/// <summary>
	/// Each renderer hidden on entry, paired with its prior Enabled value, so that exit restores
	/// exactly that set; the list is cleared after restoring.
	/// </summary>
	private readonly List<(ModelRenderer Renderer, bool WasEnabled)> _focusHiddenRenderers = new();

	private bool _pendingReenableInteraction;
	/// <summary>
	/// Reset to zero on entry and again on exit, so it times both the same-frame guard on the exit
	/// key and the 0.2 second re-enable delay.
	/// </summary>
	private TimeSince _sinceInteractionSystemDisabled;

	protected override void OnStart()
	{
		EnsureRefs();
	}

	protected override void OnDestroy()
	{
		// Renderers are only hidden while focused, so they are restored here only if destruction
		// happens during focus.
		if ( IsFocused )
			RestoreLocalPlayerRenderers();
	}

	protected override void OnUpdate()
	{
		// Réactive l’interaction un peu après la sortie, pour que la touche de sortie ne relance pas le focus.
		if ( _pendingReenableInteraction && _sinceInteractionSystemDisabled > 0.2f )
		{
			_pendingReenableInteraction = false;
			if ( _interactionSystem is { IsValid: true } )
				_interactionSystem.Enabled = true;
		}

		if ( !IsFocused || IsProxy )
			return;

		// Le E qui vient d’ouvrir le focus (même frame) ne le referme pas.
		if ( _sinceInteractionSystemDisabled > 0f && (Input.Pressed( "Use" ) || Input.EscapePressed) )
		{
			if ( Input.EscapePressed )
				HUDHelper.NotifyEscapeConsumedByOtherUi();
			ExitFocus();
			return;
		}

		CurrentFocus.OnFocusUpdate( GameObject );
	}

	private void EnsureRefs()
	{
		_pc ??= Components.Get<PlayerController>();
		// The camera is the first IsometricCamera found anywhere in the scene, not one on the
		// player.
		_isoCam ??= Scene.GetAllComponents<IsometricCamera>().FirstOrDefault();
		_interactionSystem ??= Components.Get<InteractionSystem>();
	}

	// ── Public API ────────────────────────────────────────────────────────────

	[Description( "Enter focus on the given interactable. Called by <span style=\"color: #4EC9B0;\">InteractableFocused</span>.<span style=\"color: #DCDCAA;\">Interact</span>(<span style=\"color: #4EC9B0;\">GameObject</span>)." )]
	public void EnterFocus( InteractableFocused target )
	{
		// While focused, a second target is ignored, so the hidden-renderer list is not
		// overwritten.
		if ( IsFocused )
			return;

		EnsureRefs();

		IsFocused = true;
		CurrentFocus = target;

		// ── Lock movement and snap straight on the anchor ───
		if ( target.FreezePlayerMovement && _pc is { IsValid: true } )
			_pc.MovementLocked = true;

		TrySnapPlayerToStandAnchor( target );

		// ── Override camera target ────────────────────────────────────────────
		if ( _isoCam is { IsValid: true } && target.CameraFocusPoint is { IsValid: true } )
			_isoCam.FocusOverride = target.CameraFocusPoint;

		// ── Disable interaction while in focus (avoids conflicting hints) ─────
		if ( _interactionSystem is { IsValid: true } )
		{
			_interactionSystem.Enabled = false;
			_sinceInteractionSystemDisabled = 0f;
		}

		HideLocalPlayerRenderers();

		target.OnFocusEnter( GameObject );
	}

	[Description( "Exit focus and restore state. Called by OnUpdate on E / Escape." )]
	public void ExitFocus()
	{
		if ( !IsFocused )
			return;

		// Cleared before any callbacks run, so a nested ExitFocus call returns at the guard.
		IsFocused = false;

		if ( _isoCam is { IsValid: true } )
			_isoCam.FocusOverride = null;

		if ( _pc is { IsValid: true } )
			_pc.MovementLocked = false;

		if ( _interactionSystem is { IsValid: true } )
		{
			// Interaction is re-enabled by OnUpdate instead: if exit happens at t=5.0, it turns on
			// at the first frame after t=5.2.
			_pendingReenableInteraction = true;
			_sinceInteractionSystemDisabled = 0f;
		}

		RestoreLocalPlayerRenderers();

		// The target is notified last, after the camera, movement and renderers are restored.
		CurrentFocus?.OnFocusExit( GameObject );
		CurrentFocus = null;
	}


	// ── Helpers ───────────────────────────────────────────────────────────────

	private void TrySnapPlayerToStandAnchor( InteractableFocused target )
	{
		if ( target.PlayerStandAnchor is not { IsValid: true } )
			return;
		if ( _pc is not { IsValid: true } )
			return;

		var anchor = target.PlayerStandAnchor;
		_pc.SnapWorldFeetForFocus(
			anchor.WorldPosition,
			target.OrientPlayerYawToStandAnchor,
			anchor.WorldRotation );
	}

	private void HideLocalPlayerRenderers()
	{
		_focusHiddenRenderers.Clear();

		// Only renderers on this object that are enabled in themselves are collected;
		// already-disabled ones are left untouched.
		foreach ( var renderer in GameObject.Components.GetAll<ModelRenderer>( FindMode.EnabledInSelf ) )
		{
			if ( !renderer.IsValid )
				continue;

			_focusHiddenRenderers.Add( (renderer, renderer.Enabled) );
			renderer.Enabled = false;
		}
	}

	private void RestoreLocalPlayerRenderers()
	{
		foreach ( var ( renderer, wasEnabled ) in _focusHiddenRenderers )
		{
			// Renderers destroyed during focus are skipped.
			if ( renderer.IsValid )
				renderer.Enabled = wasEnabled;
		}

		_focusHiddenRenderers.Clear();
	}
}

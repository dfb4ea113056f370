/*
 * Each frame on the owning client, this picks one interactable from the scene registry that is
 * within range and inside a horizontal facing cone, highlights it, and triggers it from input.
 * OnUpdate clears all state while a modal UI is open, calls FindBestInteractable, and moves the
 * highlight when the pick changes. It then runs either a timed hold gesture, for IHoldInteractable
 * targets that allow one, or a plain press. _previousInteractable and the three hold fields carry
 * state between frames, and OnDisabled and OnDestroy switch the highlight off so no object stays
 * lit.
 */
using Sandbox.Network;
using System;

[Description( "Attach to the player root GameObject. Every frame it scans nearby interactables via " +
              "<see cref=\"InteractableSceneRegistry\"/> (pas de scan global chaque frame), picks the closest one the " +
              "player is facing, and triggers it when the player presses the interact key. The \"Use\" action must " +
              "be registered in Project Settings → Input (default key: F)." )]
public sealed class InteractionSystem : Component
{
    [Property, Description( "Maximum distance in world units (~100 units ≈ 1 metre)." ), Range( 10, 500 ), DefaultValue( 150f )]
    public float InteractRange { get; set; } = 150f;

    [Property, Description( "Half-angle of the facing cone in degrees." ), Range( 10, 180 ), DefaultValue( 60f )]
    public float FacingAngle { get; set; } = 60f;

    [Property, Description( "Input action name (Project Settings → Input). Falls back to E key if missing." ), DefaultValue( "Use" )]
    public string InteractAction { get; set; } = "Use";

    [Property, Description( "Si true, logs console quand un interactable est détecté / utilisé (désactivé par défaut pour build joueur)." )]
    public bool LogInteractions { get; set; }

    [Description( "The best interactable currently in range and facing, or null." )]
    public InteractableBase CurrentInteractable { get; private set; }

    /// <summary>
    /// Remembers which object has its highlight on, so a change of target turns off exactly the old
    /// one.
    /// </summary>
    InteractableBase _previousInteractable;

    /// <summary>
    /// Hold gesture state: the target being held, the seconds the key has been down on it, and
    /// whether completion already fired for this press.
    /// </summary>
    InteractableBase _holdGestureTarget;
    float _holdAccumSeconds;
    bool _holdCompleted;

    protected override void OnDisabled()
    {
        _previousInteractable?.SetInteractionHighlight( false );
        _previousInteractable = null;
        base.OnDisabled();
    }

    protected override void OnDestroy()
    {
        _previousInteractable?.SetInteractionHighlight( false );
        _previousInteractable = null;
        base.OnDestroy();
    }

    protected override void OnUpdate()
    {
        // Only the owning client processes input for this player.
        if ( IsProxy )
            return;

        // Menu / cube / description-image popup: do not scan or try to interact (Host Panel, session cube, wagon art).
        if ( HUDHelper.IsAnyModalUiOpen )
        {
            // Because _previousInteractable is nulled here, the first candidate found after the
            // modal closes differs from it and gets highlighted again.
            CurrentInteractable = null;
            _previousInteractable?.SetInteractionHighlight( false );
            _previousInteractable = null;
            _holdGestureTarget = null;
            _holdAccumSeconds = 0f;
            _holdCompleted = false;
            return;
        }

        // Recompute best candidate every frame
        CurrentInteractable = FindBestInteractable();

        // Highlight and logging run only when the pick changes, so they do not repeat every frame
        // while the player keeps facing the same object.
        if ( CurrentInteractable != _previousInteractable )
        {
            _previousInteractable?.SetInteractionHighlight( false );
            CurrentInteractable?.SetInteractionHighlight( true );

            if ( LogInteractions )
            {
                if ( CurrentInteractable != null )
                    Log.Info( $"[Interaction] Détecté : {CurrentInteractable.GameObject.Name} — \"{CurrentInteractable.InteractLabel}\" (appuie sur F)" );
                else
                    Log.Info( "[Interaction] Plus d'objet détecté." );
            }

            _previousInteractable = CurrentInteractable;
        }

        // Handle input via Input.Pressed() (polling, plus fiable qu’InputActions en OnUpdate).
        if ( CurrentInteractable == null )
        {
            _holdGestureTarget = null;
            _holdAccumSeconds = 0f;
            _holdCompleted = false;
            return;
        }

        // Interact calls receive the PlayerController's GameObject when one is on this object or
        // an ancestor, otherwise this object itself.
        var playerGo = GameObject.Components.Get<PlayerController>( FindMode.InSelf | FindMode.InAncestors )?.GameObject ?? GameObject;

        if ( CurrentInteractable is IHoldInteractable hold && hold.CanStartHoldInteract( playerGo ) )
        {
            // Switching to another hold target resets progress, so time held on one object never
            // counts toward another.
            if ( CurrentInteractable != _holdGestureTarget )
            {
                _holdGestureTarget = CurrentInteractable;
                _holdAccumSeconds = 0f;
                _holdCompleted = false;
            }

            // A fresh press restarts the timer even if an earlier hold on the same target had
            // completed.
            if ( Input.Pressed( InteractAction ) )
            {
                _holdAccumSeconds = 0f;
                _holdCompleted = false;
            }

            if ( Input.Down( InteractAction ) && !_holdCompleted )
            {
                _holdAccumSeconds += Time.Delta;
                // The hold time is never below 0.05 s: with HoldClearSeconds 0 the need is 0.05,
                // about three frames at 60 fps.
                float need = hold.HoldClearSeconds > 0.05f ? hold.HoldClearSeconds : 0.05f;
                if ( _holdAccumSeconds >= need )
                {
                    if ( LogInteractions )
                    {
                        string nm = Connection.Local?.DisplayName ?? GameObject.Name;
                        Log.Info( $"[Interaction] {nm} → maintien {CurrentInteractable.GameObject.Name}" );
                    }
                    hold.OnHoldInteractComplete( playerGo );
                    // Stops OnHoldInteractComplete from firing again while the key stays down.
                    _holdCompleted = true;
                }
            }

            if ( Input.Released( InteractAction ) )
            {
                float need = hold.HoldClearSeconds > 0.05f ? hold.HoldClearSeconds : 0.05f;
                // A short tap on a hold target falls back to a normal Interact. For example, with
                // need 1.0, releasing after 0.3 s calls Interact. Holding 1.0 s fires the hold
                // completion instead, and the release then does nothing more.
                if ( !_holdCompleted && _holdAccumSeconds < need )
                {
                    if ( LogInteractions )
                    {
                        string who = Connection.Local?.DisplayName ?? GameObject.Name;
                        Log.Info( $"[Interaction] {who} → {CurrentInteractable.GameObject.Name} ({CurrentInteractable.InteractLabel}) isHost={Networking.IsHost}" );
                        var pC = GameObject.Components.Get<PlayerController>( FindMode.InSelf | FindMode.InAncestors );
                        if ( !Networking.IsHost && pC != null )
                            pC.HostLogFromClient( $"[Interaction] → {CurrentInteractable.GameObject.Name} ({CurrentInteractable.InteractLabel})" );
                    }
                    CurrentInteractable.Interact( playerGo );
                }
                // Every release clears the gesture, whether it ended as a tap, a completed hold or
                // an abandoned one.
                _holdGestureTarget = null;
                _holdAccumSeconds = 0f;
                _holdCompleted = false;
            }
            // Returning here keeps hold targets out of the press path below, so a press never
            // triggers them twice.
            return;
        }

        // Resetting on the plain path means a later hold target always starts from zero.
        _holdGestureTarget = null;
        _holdAccumSeconds = 0f;
        _holdCompleted = false;

        if ( !Input.Pressed( InteractAction ) )
            return;

        if ( LogInteractions )
        {
            string who = Connection.Local?.DisplayName ?? GameObject.Name;
            Log.Info( $"[Interaction] {who} → {CurrentInteractable.GameObject.Name} ({CurrentInteractable.InteractLabel}) isHost={Networking.IsHost}" );
            var pC = GameObject.Components.Get<PlayerController>( FindMode.InSelf | FindMode.InAncestors );
            if ( !Networking.IsHost && pC != null )
                pC.HostLogFromClient( $"[Interaction] → {CurrentInteractable.GameObject.Name} ({CurrentInteractable.InteractLabel})" );
        }

        // Plain targets fire on the frame of the press, while hold targets wait for release or for
        // the hold time.
        CurrentInteractable.Interact( playerGo );
    }

    InteractableBase FindBestInteractable()
    {
        var playerController = GameObject.Components.Get<PlayerController>( FindMode.InSelf | FindMode.InAncestors );
        var carried = playerController?.CarriedProp;

        // The cone test compares a cosine: FacingAngle 60 gives 0.5, so a target passes when its
        // dot with forward is at least 0.5. At 180 the threshold is -1 and every direction passes.
        float cosThreshold = MathF.Cos( FacingAngle * MathF.PI / 180f );
        // Forward is flattened to the horizontal plane. When the player looks almost straight up
        // or down it is near zero, and the cone test is skipped.
        var forward = WorldRotation.Forward.WithZ( 0f );
        bool hasForward = forward.LengthSquared > 0.0001f;
        if ( hasForward ) forward = forward.Normal;

        WagonConstructionSite bestSiteDeposit = null;
        float bestSiteDepositDist = float.MaxValue;
        SawmillBuildable bestDeposit = null;
        float bestDepositDist = float.MaxValue;
        InteractableBase best = null;
        float bestDist = float.MaxValue;

        InteractableSceneRegistry.ForEachInScene( Scene, interactable =>
        {
            if ( !interactable.Enabled )
                return;

            var toTarget = interactable.WorldPosition - WorldPosition;
            float dist = toTarget.Length;

            // The prop the player is carrying skips the range and facing tests but must still pass
            // CanInteract.
            bool heldBypass = carried != null && interactable is CarryableProp cp && cp == carried;

            if ( !heldBypass )
            {
                // Targets closer than 0.01 units are dropped along with those beyond
                // InteractRange.
                if ( dist > InteractRange || dist < 0.01f )
                    return;

                if ( hasForward )
                {
                    // Protection contre une division par zéro : on ignore ce check si trop proche
                    var toTargetFlat = toTarget.WithZ( 0f );
                    // A target almost directly above or below has no usable horizontal direction,
                    // so it passes the cone test.
                    if ( toTargetFlat.LengthSquared > 0.0001f && Vector3.Dot( forward, toTargetFlat.Normal ) < cosThreshold )
                        return;
                }
            }

            if ( !interactable.CanInteract( playerController?.GameObject ?? GameObject ) )
                return;

            // Deposit spots for the carried prop are tracked apart from the ordinary nearest
            // candidate, so a nearer plain object cannot hide them.
            if ( carried != null && interactable is WagonConstructionSite siteDepo && siteDepo.CanAcceptHeld( carried ) )
            {
                if ( dist < bestSiteDepositDist )
                {
                    bestSiteDepositDist = dist;
                    bestSiteDeposit = siteDepo;
                }
                return;
            }

            if ( carried != null && interactable is SawmillBuildable depo && depo.OffersDepositSlotForHeld( carried ) )
            {
                if ( dist < bestDepositDist )
                {
                    bestDepositDist = dist;
                    bestDeposit = depo;
                }
                return;
            }

            if ( dist >= bestDist )
                return;

            bestDist = dist;
            best = interactable;
        } );

        // Priority order: the nearest construction site that accepts the carried prop, then the
        // nearest sawmill deposit slot, then the nearest other candidate, or null if none passed.
        return bestSiteDeposit ?? bestDeposit ?? best;
    }
}

/// <summary>
/// Base class for interactables that trigger a "focus" mode: the camera moves to a
/// fixed anchor point and the player's movement is frozen until they press E / Escape
/// to exit. Inherit from this, set <span style="color: #4EC9B0;">InteractableFocused</span>.<span style="color: #DCDCDC;">CameraFocusPoint</span>,
/// and override <span style="color: #4EC9B0;">InteractableFocused</span>.<span style="color: #DCDCAA;">OnFocusUpdate</span>(<span style="color: #4EC9B0;">GameObject</span>) to handle per-frame input (e.g. lever drag).
/// </summary>
public abstract class InteractableFocused : InteractableBase
{
    /// <summary>Assign a child GameObject (or anywhere in the scene) that marks where the camera should be placed.</summary>
    [Property] public GameObject CameraFocusPoint { get; set; }

    /// <summary>Pieds du joueur à l'entrée en focus ; placer comme <span style="color: #4EC9B0;">InteractableFocused</span>.<span style="color: #DCDCDC;">CameraFocusPoint</span>. Null = aucun téléport (seulement mouvement + train).</summary>
    [Property] public GameObject PlayerStandAnchor { get; set; }

    /// <summary>Si défini avec <span style="color: #4EC9B0;">InteractableFocused</span>.<span style="color: #DCDCDC;">PlayerStandAnchor</span> : yaw du joueur suivant Forward de l'ancrage.</summary>
    [Property] public bool OrientPlayerYawToStandAnchor { get; set; }

    /// <summary>If true the PlayerController will block all movement input while focused.</summary>
    [Property, Sandbox.DefaultValue( true )] public bool FreezePlayerMovement { get; set; } = true;

    public override void Interact( GameObject interactor )
    {
        if ( !CanInteract( interactor ) ) return;

        var focus = ResolvePlayerFocusController( interactor );
        if ( focus is null )
        {
            Log.Warning( $"[InteractableFocused] {interactor.Name} has no PlayerFocusController (self, ancestors, or under PlayerController)." );
            return;
        }

        focus.EnterFocus( this );
    }

    /// <summary>InteractionSystem may live on a child GO; PlayerFocusController is usually on the same root as <span style="color: #4EC9B0;">PlayerController</span>.</summary>
    private static PlayerFocusController ResolvePlayerFocusController( GameObject interactor )
    {
        if ( interactor is null ) return null;

        var onSelf = interactor.Components.Get<PlayerFocusController>( FindMode.InSelf | FindMode.InAncestors );
        if ( onSelf is not null )
            return onSelf;

        var pc = interactor.Components.Get<PlayerController>( FindMode.InSelf | FindMode.InAncestors );
        if ( pc is null || !pc.IsValid || pc.IsProxy )
            return null;

        var existing = pc.GameObject.Components.Get<PlayerFocusController>( FindMode.InSelf | FindMode.InDescendants );
        if ( existing is not null )
            return existing;

        Log.Info( $"[InteractableFocused] PlayerFocusController manquant sur {pc.GameObject.Name}, création runtime." );
        return pc.GameObject.Components.Create<PlayerFocusController>();
    }

    /// <summary>Called once when the player enters focus on this object.</summary>
    public virtual void OnFocusEnter( GameObject player ) { }

    /// <summary>Called every Update frame while this object has focus.</summary>
    public virtual void OnFocusUpdate( GameObject player ) { }

    /// <summary>Called once when the player exits focus (E / Escape).</summary>
    public virtual void OnFocusExit( GameObject player ) { }
}

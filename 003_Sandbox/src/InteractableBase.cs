using System.Collections.Generic;

/// <summary>
/// Base class for all interactable objects (doors, chests, buttons, seats…).
/// Inherit from this and override <span style="color: #4EC9B0;">InteractableBase</span>.<span style="color: #DCDCDC;">InteractLabel</span>
/// and <span style="color: #4EC9B0;">InteractableBase</span>.<span style="color: #DCDCAA;">Interact</span>(<span style="color: #4EC9B0;">GameObject</span>).
/// Place an <span style="color: #4EC9B0;">InteractionSystem</span> on the player to trigger these automatically.
/// </summary>
public abstract class InteractableBase : Component, IInteractable
{
    private readonly List<GameObject> _outlineObjects = new();

    public abstract string InteractLabel { get; }

    /// <summary>Override to add extra conditions (locked, already open, etc.). Base implementation returns true when the component is enabled.</summary>
    public virtual bool CanInteract( GameObject interactor ) => Enabled;

    public abstract void Interact( GameObject interactor );

    /// <summary>Contour blanc interaction : crée un objet dupliqué par <span style="color: #4EC9B0;">ModelRenderer</span> avec le même modèle et le matériau <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">white_outline</code>. Le shader extrud les backfaces pour former le trait de contour sans toucher au matériau original.</summary>
    public virtual void SetInteractionHighlight( bool highlighted )
    {
        if ( !IsValid || GameObject == null || !GameObject.IsValid )
            return;

        if ( highlighted )
        {
            if ( !GameFxMaterials.TryGetWhiteOutline( out var mat ) )
                return;

            _outlineObjects.Clear();

            foreach ( var rend in GameObject.Components.GetAll<ModelRenderer>( FindMode.InSelf | FindMode.InDescendants ) )
            {
                if ( rend == null || !rend.IsValid || rend.Model == null || !rend.Enabled )
                    continue;

                var go = new GameObject( true, "_outline" );
                go.Parent = rend.GameObject;
                go.LocalPosition = Vector3.Zero;
                go.LocalRotation = Rotation.Identity;
                go.LocalScale = Vector3.One;

                var r = go.Components.Create<ModelRenderer>();
                r.Model = rend.Model;
                r.MaterialOverride = mat;

                _outlineObjects.Add( go );
            }
        }
        else
        {
            foreach ( var go in _outlineObjects )
            {
                if ( go != null && go.IsValid )
                    go.Destroy();
            }

            _outlineObjects.Clear();
        }
    }

    protected override void OnEnabled()
    {
        base.OnEnabled();
        InteractableSceneRegistry.Register( this );
    }

    protected override void OnDisabled()
    {
        SetInteractionHighlight( false );
        InteractableSceneRegistry.Unregister( this );
        base.OnDisabled();
    }

    protected override void OnDestroy()
    {
        SetInteractionHighlight( false );
        InteractableSceneRegistry.Unregister( this );
        base.OnDestroy();
    }
}

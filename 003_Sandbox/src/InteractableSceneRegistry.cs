/*
 * Keeps a per-scene list of registered InteractableBase components so callers can walk a scene's
 * interactables without searching the scene. Two dictionaries are kept in step: ByScene maps a
 * scene to its list, and ToScene maps each interactable back to the scene it was filed under.
 * InteractableBase registers itself when enabled and unregisters when disabled or destroyed, and
 * ForEachInScene reads the lists.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Liste des <span style="color: #4EC9B0;">InteractableBase</span> par scène pour éviter
/// <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">GetAllComponents&lt;InteractableBase&gt;</code> chaque frame.
/// </summary>
public static class InteractableSceneRegistry
{
    private static readonly Dictionary<Scene, List<InteractableBase>> ByScene = new();
    private static readonly Dictionary<InteractableBase, Scene> ToScene = new();

    public static void Register( InteractableBase interactable )
    {
        if ( interactable is null || !interactable.GameObject.IsValid )
            return;

        var scene = interactable.Scene;
        if ( scene is null )
            return;

        // Removing first stops a second Register call from adding a duplicate, and moves the entry
        // if the component's scene changed since it was last registered.
        Unregister( interactable );

        if ( !ByScene.TryGetValue( scene, out var list ) )
        {
            list = new List<InteractableBase>();
            ByScene[scene] = list;
        }

        list.Add( interactable );
        ToScene[interactable] = scene;
    }

    public static void Unregister( InteractableBase interactable )
    {
        if ( interactable is null )
            return;

        // Unregistering a component that was never registered, or was already removed, does
        // nothing.
        if ( !ToScene.TryGetValue( interactable, out var scene ) )
            return;

        ToScene.Remove( interactable );

        if ( !ByScene.TryGetValue( scene, out var list ) )
            return;

        list.Remove( interactable );
        // An emptied list is dropped so that a scene with no interactables leaves no entry behind.
        if ( list.Count == 0 )
            ByScene.Remove( scene );
    }

    public static void ForEachInScene( Scene scene, Action<InteractableBase> action )
    {
        if ( scene is null || action is null )
            return;

        if ( !ByScene.TryGetValue( scene, out var list ) || list.Count == 0 )
            return;

        // Entries whose GameObject is no longer valid are skipped here but stay in the list until
        // they unregister.
        for ( int i = 0; i < list.Count; i++ )
        {
            var ia = list[i];
            if ( ia is not null && ia.GameObject.IsValid )
                action( ia );
        }
    }
}

/*
 * While enabled, puts the shared shiny-pickup material as an override on each enabled
 * ModelRenderer of this object and its descendants, and clears those overrides when disabled or
 * destroyed. Pause and Resume lift and restore the override; _paused blocks ApplyOverrides and
 * makes repeated Pause or Resume calls do nothing.
 */
using System.Collections.Generic;

[Title( "Shiny Pickup Pulse" )]
public sealed class ShinyPickupPulse : Component
{
	/// <summary>
	/// Holds only the renderers that received the override, so removal touches exactly those.
	/// </summary>
	private readonly List<ModelRenderer> _renderers = new();
	private bool _paused;

	/// <summary>Retire l'override shinny (pour laisser la place au white_outline).</summary>
	public void Pause()
	{
		if ( _paused ) return;
		_paused = true;
		RemoveOverrides();
	}

	/// <summary>Réapplique l'override shinny.</summary>
	public void Resume()
	{
		if ( !_paused ) return;
		_paused = false;
		ApplyOverrides();
	}

	protected override void OnEnabled() => ApplyOverrides();
	protected override void OnDisabled() => RemoveOverrides();
	protected override void OnDestroy() => RemoveOverrides();

	private void ApplyOverrides()
	{
		// While paused, enabling the component applies nothing, and a later Resume applies it.
		if ( _paused ) return;
		if ( !GameFxMaterials.TryGetShinnyPickup( out var mat ) )
			return;
		if ( GameObject == null || !GameObject.IsValid )
			return;

		_renderers.Clear();

		foreach ( var rend in GameObject.Components.GetAll<ModelRenderer>( FindMode.InSelf | FindMode.InDescendants ) )
		{
			if ( rend == null || !rend.IsValid || !rend.Enabled )
				continue;
			rend.MaterialOverride = mat;
			_renderers.Add( rend );
		}
	}

	private void RemoveOverrides()
	{
		// Renderers destroyed since the override was applied are skipped, and emptying the list
		// makes a second call do nothing.
		foreach ( var rend in _renderers )
		{
			if ( rend != null && rend.IsValid )
				rend.ClearMaterialOverrides();
		}

		_renderers.Clear();
	}
}

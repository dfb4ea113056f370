/*
 * Each frame OnUpdate finds the local player's WagonBuildController and copies its menu-open flag
 * and selected buildable into fields. BuildHash combines those two fields, and BuildRenderTree
 * draws one button per BuildableType with its French name and cost. Clicks only call back into the
 * controller, which owns the open state and the selection. The panel therefore reflects any change
 * on the following update.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Components.Rendering;
using Sandbox;
using Sandbox.UI;

namespace Sandbox.UI;

/// <summary>
/// Menu construction (clic droit en mode construction) : une case par <see cref="BuildableType"/> avec son coût
/// (<see cref="BuildableRecipes"/>) ; un clic la choisit et ferme le menu.
/// </summary>
public class HUDBuildMenu : PanelComponent
{
	private WagonBuildController _build;
	private bool _open;
	private BuildableType _selected;

	protected override void BuildRenderTree( RenderTreeBuilder __builder )
	{
		__builder.OpenElement( 0, "root" );
		__builder.AddAttribute( 1, "class", "hud-build-menu" );
		// The root stays in the tree when closed; only its display switches between flex and none.
		__builder.AddAttribute( 2, "style", "display: " + (_open ? "flex" : "none") );
		__builder.AddMarkupContent( 3, "<label class=\"build-menu-title\">Construction</label>\n\t" );
		__builder.OpenElement( 4, "div" );
		__builder.AddAttribute( 5, "class", "build-menu-grid" );
		// Buttons follow the enum's declaration order, and each lambda captures its own
		// iteration's type.
		foreach ( var type in Enum.GetValues<BuildableType>() )
		{
			__builder.OpenElement( 6, "button" );
			__builder.AddAttribute( 7, "class", "build-menu-item" + (type == _selected ? " selected" : "") );
			// The panel never hides itself: it closes once the controller reports IsBuildMenuOpen
			// false on a later OnUpdate.
			__builder.AddAttribute( 8, "onclick", (Action)(() => {
				_build?.SelectBuildableAndCloseMenu( type );
			}) );
			__builder.OpenElement( 9, "label" );
			__builder.AddAttribute( 10, "class", "build-menu-name" );
			__builder.AddContent( 11, GetDisplayName( type ) );
			__builder.CloseElement();
			__builder.OpenElement( 12, "label" );
			__builder.AddAttribute( 13, "class", "build-menu-cost" );
			__builder.AddContent( 14, GetCostText( type ) );
			__builder.CloseElement();
			__builder.CloseElement();
		}
		__builder.CloseElement();
		__builder.OpenElement( 15, "button" );
		__builder.AddAttribute( 16, "class", "build-menu-close" );
		__builder.AddAttribute( 17, "onclick", (Action)(() => {
			_build?.CloseBuildMenu();
		}) );
		__builder.AddContent( 18, "Fermer" );
		__builder.CloseElement();
		__builder.CloseElement();
	}

	/// <summary>
	/// Only the open flag and the selection feed the hash, so the tree is rebuilt when either one
	/// changes.
	/// </summary>
	protected override int BuildHash() => HashCode.Combine( _open, _selected );

	protected override void OnUpdate()
	{
		// With no local player or no controller, _build is null, the menu stays hidden, Cube is
		// shown as selected, and clicks do nothing.
		_build = HUDHelper.GetLocalPlayer( Scene )?.Components.Get<WagonBuildController>();
		_open = _build is { IsBuildMenuOpen: true };
		_selected = _build?.SelectedBuildable ?? BuildableType.Cube;
	}

	/// <summary>
	/// Any type not listed, such as Cube, is shown as "Bloc".
	/// </summary>
	private static string GetDisplayName( BuildableType type ) => type switch
	{
		BuildableType.Sawmill => "Scierie",
		BuildableType.WoodenChest => "Coffre en bois",
		BuildableType.Workbench => "Établi",
		BuildableType.Campfire => "Feu de camp",
		BuildableType.MetalFurnace => "Four à métaux",
		_ => "Bloc",
	};

	/// <summary>« 2 Planche, 4 Bâton… » ; sans recette, le bloc se pose tout de suite.</summary>
	private static string GetCostText( BuildableType type )
	{
		// An empty material list shows "Gratuit"; otherwise the entries become, for example, "2
		// Planche, 4 Bâton".
		var materials = BuildableRecipes.GetMaterials( type );
		return materials.Count == 0
			? "Gratuit"
			: string.Join( ", ", materials.Select( m => $"{m.Count} {GameItemCatalog.GetDisplayName( m.ResourceId )}" ) );
	}
}

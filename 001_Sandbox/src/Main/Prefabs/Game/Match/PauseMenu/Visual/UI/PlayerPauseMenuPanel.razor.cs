using System;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Components.Rendering;
using Sandbox.Main.Prefabs.Game.Match.PauseMenu.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Match.PauseMenu.Visual.UI;

/// <summary>
/// The pause menu's panel with its Resume and Main Menu buttons. It is shown while the menu is
/// visible and slides down into place as PanelFraction goes from 0 to 1.
/// </summary>
public class PlayerPauseMenuPanel : PanelComponent
{
	private IPlayerPauseMenuData menuData;
	private PlayerPauseMenuController controller;

	protected override void OnUpdate()
	{
		base.OnUpdate();
		menuData ??= Scene.GetAllComponents<IPlayerPauseMenuData>().FirstOrDefault();
		controller ??= Scene.GetAllComponents<PlayerPauseMenuController>().FirstOrDefault();
	}

	protected override void BuildRenderTree( RenderTreeBuilder builder )
	{
		builder.OpenElement( 0, "root" );

		if ( IsVisible )
		{
			builder.OpenElement( 1, "div" );
			builder.AddAttribute( 2, "class", "pause-menu" );
			builder.AddAttribute( 3, "style", PanelStyle );

			builder.OpenElement( 4, "div" );
			builder.AddAttribute( 5, "class", "pause-button resume" );
			builder.AddAttribute( 6, "onclick", new Action( onResumeClick ) );
			builder.AddContent( 7, "Resume" );
			builder.CloseElement();

			builder.OpenElement( 8, "div" );
			builder.AddAttribute( 9, "class", "pause-button main-menu" );
			builder.AddAttribute( 10, "onclick", new Action( onMainMenuClick ) );
			builder.AddContent( 11, "Main Menu" );
			builder.CloseElement();

			builder.CloseElement();
		}

		builder.CloseElement();
	}

	protected override int BuildHash() => HashCode.Combine( IsVisible, (int)(PanelFraction * 100f) );

	private void onResumeClick() => controller?.onResumeClicked();

	private void onMainMenuClick() => controller?.onMainMenuClicked();

	private bool IsVisible => menuData?.IsVisible ?? false;

	private float PanelFraction => menuData?.PanelFraction ?? 0f;

	/// <summary>
	/// Fraction 0 sits a full panel height above its place and 1 in place; 0.5 gives translateY( -50% ).
	/// Invariant culture keeps a dot as the decimal separator.
	/// </summary>
	private string PanelStyle => $"transform: translateY( {((PanelFraction - 1f) * 100f).ToString( "0.#", CultureInfo.InvariantCulture )}% );";
}

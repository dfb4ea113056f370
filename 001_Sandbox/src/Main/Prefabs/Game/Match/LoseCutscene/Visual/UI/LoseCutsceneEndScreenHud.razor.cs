/*
 * Draws the lose cutscene's result panel, reading the first ILoseCutsceneData in the scene for
 * whether the end screen is active and how far it has faded in.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Components.Rendering;
using Sandbox.Main.Prefabs.Game.Match.LoseCutscene.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Match.LoseCutscene.Visual.UI;

/// <summary>
/// The result screen at the end of the lose cutscene. It fades in by EndScreenFraction and stays
/// once the cutscene has finished.
/// </summary>
public class LoseCutsceneEndScreenHud : PanelComponent
{
	private ILoseCutsceneData cutsceneData;

	protected override void OnUpdate()
	{
		base.OnUpdate();
		// Looks the data up each frame until one is found, and until then the end screen stays
		// hidden with fraction 0.
		cutsceneData ??= Scene.GetAllComponents<ILoseCutsceneData>().FirstOrDefault();
	}

	protected override void BuildRenderTree( RenderTreeBuilder builder )
	{
		builder.OpenElement( 0, "root" );

		if ( IsEndScreenActive )
		{
			builder.OpenElement( 1, "div" );
			builder.AddAttribute( 2, "class", "end-screen" );
			// Invariant culture keeps the dot, so a fraction of 0.456 is written as opacity: 0.46.
			builder.AddAttribute( 3, "style", "opacity: " + Fraction.ToString( "0.##", CultureInfo.InvariantCulture ) + ";" );
			builder.OpenElement( 4, "div" );
			builder.AddAttribute( 5, "class", "end-screen-title" );
			builder.AddContent( 6, "Time is up" );
			builder.CloseElement();
			builder.CloseElement();
		}

		builder.CloseElement();
	}

	/// <summary>
	/// The fraction enters the hash in 255 steps, so 0.5 gives 127 and smaller changes leave the
	/// hash as it is.
	/// </summary>
	protected override int BuildHash() => HashCode.Combine( IsEndScreenActive, (int)(Fraction * 255f) );

	private bool IsEndScreenActive => cutsceneData?.IsEndScreenActive ?? false;

	private float Fraction => cutsceneData?.EndScreenFraction ?? 0f;
}

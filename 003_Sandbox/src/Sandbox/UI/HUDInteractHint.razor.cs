/*
 * Shows a one-line key hint over the HUD, either anchored above the object the local player is
 * using or pinned in a fixed place while building. Each OnUpdate clears the hint, then walks a
 * priority chain: open inventory, missing local player or missing main camera hide it; build mode
 * pins it; a focused train control, sawmill or gripped interactable anchors it at its focus point;
 * otherwise the InteractionSystem's current interactable is used. BuildRenderTree only draws
 * _visible and _text, while the screen position is written straight to Panel.Style.
 */
using Sandbox;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Sandbox.UI;

/// <summary>
/// Indication "clic interactif" (touche [E]) ancrée au-dessus de l'objet visé.
/// </summary>
[Sandbox.Internal.SourceLocation("UI/HUDInteractHint.razor")]
public class HUDInteractHint : global::Sandbox.PanelComponent
{
	/// <summary>
	/// Label text shown in the hint, rebuilt from scratch on every update and left empty whenever
	/// the hint is hidden.
	/// </summary>
	[Sandbox.Internal.SourceLocation("UI/HUDInteractHint.razor")]
	private string _text = "";
	/// <summary>
	/// World-unit lift above an object's origin, used for plain interactables and for focus targets
	/// that lack a valid CameraFocusPoint.
	/// </summary>
	[Sandbox.Internal.SourceLocation("UI/HUDInteractHint.razor")]
	private const float HintOffsetWorld = 56f;
	/// <summary>
	/// Drives the root's display style; false on every early return in OnUpdate.
	/// </summary>
	[Sandbox.Internal.SourceLocation("UI/HUDInteractHint.razor")]
	private bool _visible;

	[Sandbox.Internal.SourceLocation("UI/HUDInteractHint.razor")]
	protected override string GetRenderTreeChecksum()
	{
		return "98541bf7a9954d355d6078b02f432429d54a37c0";
	}

	#pragma warning disable 1998
	[Sandbox.Internal.SourceLocation("UI/HUDInteractHint.razor")]
	protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.AddLocation("UI/HUDInteractHint.razor", 7, 0);
		__builder.OpenElement(0, "root");
		global::Microsoft.AspNetCore.Components.RazorExtensions.AddAttribute(__builder, 1, "class", "hud-interact-hint");
		// Hiding uses display none rather than removing the element, so the root and label stay in
		// the tree and only the style string changes.
		global::Microsoft.AspNetCore.Components.RazorExtensions.AddAttribute(__builder, 2, "style", "display: " + ((_visible) ? "flex" : "none"));
		__builder.AddLocation("UI/HUDInteractHint.razor", 8, 1);
		__builder.OpenElement(3, "label");
		__builder.AddContent(4, _text);
		__builder.CloseElement();
		__builder.CloseElement();
	}
	#pragma warning restore 1998
	[Sandbox.Internal.SourceLocation("UI/HUDInteractHint.razor")]
	protected override void OnUpdate()
	{
		// Resetting first means every early return below leaves the hint hidden and empty without
		// extra bookkeeping.
		_visible = false;
		_text = "";

		if (Panel is null)
			return;

		// Absolute position with fractional Left/Top lets each branch place the panel by screen
		// fraction; the reset to 0 covers paths that return without placing it.
		Panel.Style.Position = PositionMode.Absolute;
		Panel.Style.Left = global::Sandbox.UI.Length.Fraction(0f);
		Panel.Style.Top = global::Sandbox.UI.Length.Fraction(0f);

		// An open inventory suppresses every hint, including build mode.
		if (HUDHelper.IsInventoryVisible)
		{
			StateHasChanged();
			return;
		}

		global::PlayerController lp = HUDHelper.GetLocalPlayer(Scene);
		if (lp is null)
		{
			StateHasChanged();
			return;
		}

		// Only the first main camera found is considered; if that one is disabled the hint hides
		// even if another camera exists.
		CameraComponent cam = Scene?.GetAllComponents<CameraComponent>()?.FirstOrDefault(c => c != null && c.IsMainCamera);
		if (cam is null || !cam.Enabled)
		{
			StateHasChanged();
			return;
		}

		// Build mode wins over focus and interaction hints and uses a fixed screen spot, 15% from
		// the left and 84% from the top.
		WagonBuildController build = lp.GameObject.Components.Get<WagonBuildController>(false);
		if (build != null && build.BuildModeActive)
		{
			// position du sélecteur de construction, a modifier si il change de place :)
			Panel.Style.Left = global::Sandbox.UI.Length.Fraction(0.15f );
			Panel.Style.Top = global::Sandbox.UI.Length.Fraction(0.84f  );
			// An open build menu takes precedence over the selected buildable; any type not listed
			// falls back to the generic block text.
			if (build.IsBuildMenuOpen)
				_text = "Construction — clic droit : fermer menu — [B] quitter";
			else if (build.SelectedBuildable == BuildableType.Sawmill)
				_text = "Construction — [B] quitter — [R] rotation — clic droit : menu — clic gauche : poser une scierie";
			else if (build.SelectedBuildable == BuildableType.WoodenChest)
				_text = "Construction — [B] quitter — [R] rotation — clic droit : menu — clic gauche : poser un coffre";
			else if (build.SelectedBuildable == BuildableType.Workbench)
				_text = "Construction — [B] quitter — [R] rotation — clic droit : menu — clic gauche : poser un établi";
			else if (build.SelectedBuildable == BuildableType.Campfire)
				_text = "Construction — [B] quitter — [R] rotation — clic droit : menu — clic gauche : poser un feu de camp";
			else if (build.SelectedBuildable == BuildableType.MetalFurnace)
				_text = "Construction — [B] quitter — [R] rotation — clic droit : menu — clic gauche : poser un four à métaux";
			else
				_text = "Construction — [B] quitter — [R] rotation — clic droit : menu — clic gauche : poser un bloc";
			_visible = true;
			StateHasChanged();
			return;
		}

		// The three focus cases are tried in order: train control, sawmill, gripped interactable.
		// The first match returns, even when its anchor is off-screen, so later cases are not
		// reached.
		PlayerFocusController focusCtl = lp.GameObject.Components.Get<PlayerFocusController>(false);
		if (focusCtl is not null && focusCtl.IsFocused
		                         && focusCtl.CurrentFocus is TrainSpeedControl tCtl)
		{
			GameObject camPoint = tCtl.CameraFocusPoint;
			// Anchor is 28 units above the focus point when that point is valid, otherwise
			// HintOffsetWorld above the target's own position.
			Vector3 worldAnchor = camPoint != null && camPoint.IsValid
				? camPoint.WorldPosition + Vector3.Up * 28f
				: tCtl.GameObject.WorldPosition + Vector3.Up * HintOffsetWorld;

			Vector3 toAnchor = worldAnchor - cam.WorldPosition;
			// The anchor must be in front of the camera and not at its position; otherwise the
			// hint stays hidden.
			if (toAnchor.LengthSquared >= 0.0001f && Vector3.Dot(cam.WorldRotation.Forward, toAnchor) > 0f)
			{
				Vector2 uv = cam.PointToScreenNormal(worldAnchor);
				float sx, sy;
				// In-range results are used as fractions with Y flipped; anything else is treated
				// as a -1..1 range and remapped, then both axes are clamped.
				if (uv.x >= 0f && uv.x <= 1f && uv.y >= 0f && uv.y <= 1f)
				{
					sx = uv.x;
					sy = 1f - uv.y;
				}
				else
				{
					sx = uv.x * 0.5f + 0.5f;
					sy = 1f - (uv.y * 0.5f + 0.5f);
				}

				sx = Math.Clamp(sx, 0f, 1f);
				sy = Math.Clamp(sy, 0f, 1f);
				Panel.Style.Left = global::Sandbox.UI.Length.Fraction(sx);
				Panel.Style.Top = global::Sandbox.UI.Length.Fraction(sy);

				_text = $"{tCtl.InteractLabel} — clic sur la poignée, maintenir et bouger la souris — [E] quitter";
				_visible = true;
				StateHasChanged();
				return;
			}

			StateHasChanged();
			return;
		}

		PlayerFocusController sawFocus = lp.GameObject.Components.Get<PlayerFocusController>(false);
		if (sawFocus is not null && sawFocus.IsFocused
		                         && sawFocus.CurrentFocus is SawmillBuildable sw)
		{
			GameObject camPoint = sw.CameraFocusPoint;
			Vector3 worldAnchor = camPoint != null && camPoint.IsValid
				? camPoint.WorldPosition + Vector3.Up * 28f
				: sw.GameObject.WorldPosition + Vector3.Up * HintOffsetWorld;

			Vector3 toAnchor = worldAnchor - cam.WorldPosition;
			if (toAnchor.LengthSquared >= 0.0001f && Vector3.Dot(cam.WorldRotation.Forward, toAnchor) > 0f)
			{
				Vector2 uv = cam.PointToScreenNormal(worldAnchor);
				float sx, sy;
				if (uv.x >= 0f && uv.x <= 1f && uv.y >= 0f && uv.y <= 1f)
				{
					sx = uv.x;
					sy = 1f - uv.y;
				}
				else
				{
					sx = uv.x * 0.5f + 0.5f;
					sy = 1f - (uv.y * 0.5f + 0.5f);
				}

				sx = Math.Clamp(sx, 0f, 1f);
				sy = Math.Clamp(sy, 0f, 1f);
				Panel.Style.Left = global::Sandbox.UI.Length.Fraction(sx);
				Panel.Style.Top = global::Sandbox.UI.Length.Fraction(sy);

				// Shows sawing progress, e.g. 3 of 10 strokes as "(3/10)".
				_text = $"Scierie — scier haut/bas ({sw.CurrentStrokes}/{sw.StrokesPerOutput}) — [E] quitter";
				_visible = true;
				StateHasChanged();
				return;
			}

			StateHasChanged();
			return;
		}

		if (focusCtl is not null && focusCtl.IsFocused
		                         && focusCtl.CurrentFocus is InteractableGripped gripCtl)
		{
			GameObject camPoint = gripCtl.CameraFocusPoint;
			Vector3 worldAnchor = camPoint != null && camPoint.IsValid
				? camPoint.WorldPosition + Vector3.Up * 28f
				: gripCtl.GameObject.WorldPosition + Vector3.Up * HintOffsetWorld;

			Vector3 toAnchor = worldAnchor - cam.WorldPosition;
			if (toAnchor.LengthSquared >= 0.0001f && Vector3.Dot(cam.WorldRotation.Forward, toAnchor) > 0f)
			{
				Vector2 uv = cam.PointToScreenNormal(worldAnchor);
				float sx, sy;
				if (uv.x >= 0f && uv.x <= 1f && uv.y >= 0f && uv.y <= 1f)
				{
					sx = uv.x;
					sy = 1f - uv.y;
				}
				else
				{
					sx = uv.x * 0.5f + 0.5f;
					sy = 1f - (uv.y * 0.5f + 0.5f);
				}

				sx = Math.Clamp(sx, 0f, 1f);
				sy = Math.Clamp(sy, 0f, 1f);
				Panel.Style.Left = global::Sandbox.UI.Length.Fraction(sx);
				Panel.Style.Top = global::Sandbox.UI.Length.Fraction(sy);

				_text = $"{gripCtl.InteractLabel} — maintenir clic gauche — [E] quitter";
				_visible = true;
				StateHasChanged();
				return;
			}

			StateHasChanged();
			return;
		}

		// With no focus match, fall back to whatever the player's InteractionSystem currently
		// targets; a missing system, target or invalid object hides the hint.
		InteractableBase q = lp.Components.Get<InteractionSystem>(false)?.CurrentInteractable;
		GameObject go = q?.GameObject;
		if (q is null || go is null || !go.IsValid)
		{
			StateHasChanged();
			return;
		}

		Vector3 anchor = go.WorldPosition + Vector3.Up * HintOffsetWorld;
		Vector3 toObj = anchor - cam.WorldPosition;
		// Same front-of-camera test as the focus cases, written as the hiding condition.
		if (toObj.LengthSquared < 0.0001f || Vector3.Dot(cam.WorldRotation.Forward, toObj) <= 0f)
		{
			StateHasChanged();
			return;
		}

		Vector2 uv2 = cam.PointToScreenNormal(anchor);
		float x, y;
		// Example: uv2 (0.25, 0.8) lies inside 0..1, giving x 0.25 and y 0.2; uv2 (-0.6, 0.4) lies
		// outside, giving x -0.6*0.5+0.5 = 0.2 and y 1-(0.4*0.5+0.5) = 0.3.
		if (uv2.x >= 0f && uv2.x <= 1f && uv2.y >= 0f && uv2.y <= 1f)
		{
			x = uv2.x;
			y = 1f - uv2.y;
		}
		else
		{
			x = uv2.x * 0.5f + 0.5f;
			y = 1f - (uv2.y * 0.5f + 0.5f);
		}

		x = Math.Clamp(x, 0f, 1f);
		y = Math.Clamp(y, 0f, 1f);

		Panel.Style.Left = global::Sandbox.UI.Length.Fraction(x);
		Panel.Style.Top = global::Sandbox.UI.Length.Fraction(y);

		// Appends two spaces and the [E] key to the target's label.
		_text = q.InteractLabel+"  [E]";
		_visible = true;
		StateHasChanged();
	}

	/// <inheritdoc />
	[Sandbox.Internal.SourceLocation("UI/HUDInteractHint.razor")]
	protected override int BuildHash()
	{
		// Only _visible and _text feed the hash, so a rebuild happens when they change; position
		// updates go through Panel.Style and need no rebuild.
		return System.HashCode.Combine(_visible, _text);
	}
}

/*
 * Renders a full-screen encyclopedia overlay with chapter tabs on the left and a two-page book on
 * the right, where each page shows one entry. OnUpdate polls input every frame. It toggles the
 * overlay with the "Encyclopedia" action, closes it on Escape or while the escape menu is open,
 * and copies the open state to HUDHelper.IsEncyclopediaOpen. Chapters are reloaded from
 * EncyclopediaCatalog on start and on each opening, and the chapter and page indices are then
 * clamped. BuildRenderTree draws from _open, _chapterIdx and _pageIdx, and BuildHash folds those
 * values into one number that changes whenever any of them does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Sandbox;
using Sandbox.UI;

namespace Sandbox.UI;

/// <summary>
/// Overlay plein écran : colonnes à gauche, livre à droite.
/// </summary>
public class HUDEncyclopedia : Sandbox.PanelComponent
{
	/// <summary>
	/// Whether the overlay is shown; Close and ToggleOpen keep HUDHelper.IsEncyclopediaOpen equal
	/// to it.
	/// </summary>
	private bool _open;
	private List<EncyclopediaChapterView> _chapters = new();
	/// <summary>
	/// Index into _chapters. CurrentChapter still range-checks it because the list may be empty.
	/// </summary>
	private int _chapterIdx;
	/// <summary>
	/// Spread index: spread n shows entries 2n and 2n+1.
	/// </summary>
	private int _pageIdx;

	/// <summary>
	/// For example, when open with high contrast on this yields "hud-encyclopedia-root open
	/// high-contrast".
	/// </summary>
	private string RootClass =>
		"hud-encyclopedia-root"
		+ (_open ? " open" : "")
		+ (ClientLocalSettings.HighContrastUi ? " high-contrast" : "");

	private string CurrentChapterColor => CurrentChapter?.ColorRgba ?? "rgba(200,200,200,1)";
	private string CurrentChapterTitle => CurrentChapter?.Title ?? "Encyclopédie";

	/// <summary>
	/// Null when there are no chapters or the index is out of range, so its users fall back to a
	/// gray accent and the default title.
	/// </summary>
	private EncyclopediaChapterView CurrentChapter =>
		_chapters.Count > 0 && _chapterIdx >= 0 && _chapterIdx < _chapters.Count
			? _chapters[_chapterIdx]
			: null;

	/// <summary>Pages gauche/droite : 2 entrées par page.</summary>
	private int PageCount => Math.Max(1, ((CurrentChapter?.Entries?.Count ?? 0) + 1) / 2);

	/// <summary>
	/// PageCount rounds entries/2 up, with a minimum of 1. Five entries give (5+1)/2 = 3 spreads,
	/// and spread 2 then holds entry 4 on the left and a null right page; zero entries give one
	/// spread of two empty pages.
	/// </summary>
	private EncyclopediaEntryView LeftEntry => TryGetEntry(_pageIdx * 2);
	private EncyclopediaEntryView RightEntry => TryGetEntry(_pageIdx * 2 + 1);

	private string EncyclopediaHint
	{
		get
		{
			try
			{
				// An empty origin means no binding label to show, so only the Escape hint appears.
				var origin = Input.GetButtonOrigin("Encyclopedia", false);
				return string.IsNullOrEmpty(origin)
					? "Échap : fermer"
					: origin + " : ouvrir / fermer · Échap : fermer";
			}
			catch
			{
				// Any exception from the lookup falls back to the Escape-only hint, so building
				// the hint text never throws.
				return "Échap : fermer";
			}
		}
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "root", null);
		RazorExtensions.AddAttribute(builder, 1, "class", RootClass);
		// The root element is always emitted; when closed it gets display none and no children.
		RazorExtensions.AddAttribute(builder, 2, "style", "display: " + (_open ? "flex" : "none"));
		if (_open)
		{
			builder.AddMarkupContent(3, "<div class=\"hud-ency-dim\"></div>");
			builder.OpenElement(4, "div", null);
			RazorExtensions.AddAttribute(builder, 5, "class", "hud-ency-layout");

			// Onglets des chapitres
			builder.OpenElement(6, "div", null);
			RazorExtensions.AddAttribute(builder, 7, "class", "hud-ency-tabs");
			for (int i = 0; i < _chapters.Count; i++)
			{
				// Copies the loop variable, because a lambda capturing i itself would see its
				// final value and every tab would select index _chapters.Count.
				int idx = i;
				var ch = _chapters[idx];
				builder.OpenElement(8, "button", null);
				RazorExtensions.AddAttribute(builder, 9, "class", "hud-ency-tab " + (idx == _chapterIdx ? "active" : ""));
				RazorExtensions.AddAttribute(builder, 10, "style", TabAccentStyle(ch));
				RazorExtensions.AddAttribute(builder, 11, "onclick", new Action(() => SelectChapter(idx)));
				builder.AddContent(12, ch.Title);
				builder.CloseElement();
			}
			builder.CloseElement();

			// Livre
			builder.OpenElement(14, "div", null);
			RazorExtensions.AddAttribute(builder, 15, "class", "hud-ency-book");
			RazorExtensions.AddAttribute(builder, 16, "style", BookOuterStyle());

			builder.OpenElement(17, "div", null);
			RazorExtensions.AddAttribute(builder, 18, "class", "hud-ency-title-row");
			builder.OpenElement(19, "div", null);
			RazorExtensions.AddAttribute(builder, 20, "class", "hud-ency-title");
			builder.AddContent(21, CurrentChapterTitle);
			builder.CloseElement();
			builder.OpenElement(23, "div", null);
			RazorExtensions.AddAttribute(builder, 24, "class", "hud-ency-hint");
			builder.AddContent(25, EncyclopediaHint);
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(27, "div", null);
			RazorExtensions.AddAttribute(builder, 28, "class", "hud-ency-pages-row");
			// Both pages are always built; a null entry produces the placeholder page, so the
			// two-column layout stays intact.
			BuildPage(builder, LeftEntry);
			BuildPage(builder, RightEntry);
			builder.CloseElement();

			// Navigation
			builder.OpenElement(98, "div", null);
			RazorExtensions.AddAttribute(builder, 99, "class", "hud-ency-nav");
			builder.OpenElement(100, "button", null);
			// The is-disabled class only changes appearance; PrevPage and NextPage enforce the
			// bounds themselves.
			RazorExtensions.AddAttribute(builder, 101, "class", "hud-ency-nav-btn " + (_pageIdx <= 0 ? "is-disabled" : ""));
			RazorExtensions.AddAttribute(builder, 102, "onclick", new Action(PrevPage));
			builder.AddMarkupContent(103, "‹ Précédent");
			builder.CloseElement();
			builder.OpenElement(105, "div", null);
			RazorExtensions.AddAttribute(builder, 106, "class", "hud-ency-nav-label");
			builder.AddContent(107, "Pages ");
			builder.AddContent(108, _pageIdx + 1);
			builder.AddContent(109, " / ");
			builder.AddContent(110, Math.Max(1, PageCount));
			builder.CloseElement();
			builder.OpenElement(112, "button", null);
			RazorExtensions.AddAttribute(builder, 113, "class", "hud-ency-nav-btn " + (_pageIdx >= PageCount - 1 ? "is-disabled" : ""));
			RazorExtensions.AddAttribute(builder, 114, "onclick", new Action(NextPage));
			builder.AddMarkupContent(115, "Suivant ›");
			builder.CloseElement();
			builder.CloseElement();

			builder.CloseElement();
			builder.CloseElement();
		}
		builder.CloseElement();
	}

	/// <summary>Une page du livre (vide si aucune entrée).</summary>
	private void BuildPage(RenderTreeBuilder builder, EncyclopediaEntryView entry)
	{
		// Missing entry: an empty title and a dash body, with the same chapter-colored outline as
		// a filled page.
		if (entry == null)
		{
			builder.OpenElement(29, "div", null);
			RazorExtensions.AddAttribute(builder, 30, "class", "hud-ency-page empty");
			RazorExtensions.AddAttribute(builder, 31, "style", PageOuterStyle());
			builder.AddMarkupContent(32, "<div class=\"hud-ency-page-title\"></div>");
			builder.AddMarkupContent(33, "<div class=\"hud-ency-body\">—</div>");
			builder.CloseElement();
			return;
		}

		builder.OpenElement(34, "div", null);
		RazorExtensions.AddAttribute(builder, 35, "class", "hud-ency-page");
		RazorExtensions.AddAttribute(builder, 36, "style", PageOuterStyle());
		builder.OpenElement(37, "div", null);
		RazorExtensions.AddAttribute(builder, 38, "class", "hud-ency-page-title");
		builder.AddContent(39, entry.Title);
		builder.CloseElement();

		// Resource entries (matched case-insensitively) show one icon looked up by EntryId. Other
		// entries show a recipe row only if they have ingredients, each as a slot followed by
		// ×count.
		if (string.Equals(entry.Kind, "resource", StringComparison.OrdinalIgnoreCase))
		{
			var iconPath = GameItemCatalog.TryGetResourceIconPath(entry.EntryId);
			var color = GameItemCatalog.GetUiColorRgba(entry.EntryId);
			builder.OpenElement(40, "div", null);
			RazorExtensions.AddAttribute(builder, 41, "class", "hud-ency-resource-icon");
			RazorExtensions.AddAttribute(builder, 42, "style", ItemUiIcons.SlotInnerCss(color, iconPath));
			builder.CloseElement();
		}
		else if (entry.Ingredients.Count > 0)
		{
			builder.OpenElement(43, "div", null);
			RazorExtensions.AddAttribute(builder, 44, "class", "hud-ency-recipe-row");
			foreach (var ing in entry.Ingredients)
			{
				builder.OpenElement(45, "div", null);
				RazorExtensions.AddAttribute(builder, 46, "class", "hud-ency-ing-slot");
				RazorExtensions.AddAttribute(builder, 47, "style", ItemUiIcons.SlotInnerCss(ing.ColorRgba, ing.IconPath));
				builder.CloseElement();
				builder.OpenElement(49, "span", null);
				RazorExtensions.AddAttribute(builder, 50, "class", "hud-ency-ing-count");
				builder.AddMarkupContent(51, "×");
				builder.AddContent(52, ing.Count);
				builder.CloseElement();
			}
			builder.CloseElement();
		}

		// Extra and output lines are skipped when null or empty; the output line is prefixed with
		// an arrow.
		if (!string.IsNullOrEmpty(entry.ExtraLine))
		{
			builder.OpenElement(53, "div", null);
			RazorExtensions.AddAttribute(builder, 54, "class", "hud-ency-meta");
			builder.AddContent(55, entry.ExtraLine);
			builder.CloseElement();
		}

		if (!string.IsNullOrEmpty(entry.OutputLine))
		{
			builder.OpenElement(56, "div", null);
			RazorExtensions.AddAttribute(builder, 57, "class", "hud-ency-meta");
			builder.AddMarkupContent(58, "→ ");
			builder.AddContent(59, entry.OutputLine);
			builder.CloseElement();
		}

		builder.OpenElement(60, "div", null);
		RazorExtensions.AddAttribute(builder, 61, "class", "hud-ency-body");
		builder.AddContent(62, entry.Description);
		builder.CloseElement();
		builder.CloseElement();
	}

	/// <summary>
	/// Returns null for any out-of-range index. With 3 entries, index 3 (right page of spread 1)
	/// yields null.
	/// </summary>
	private EncyclopediaEntryView TryGetEntry(int index)
	{
		var ch = CurrentChapter;
		if (ch?.Entries == null || index < 0 || index >= ch.Entries.Count)
			return null;
		return ch.Entries[index];
	}

	private string TabAccentStyle(EncyclopediaChapterView ch)
	{
		if (ch == null)
			return "";
		// A blank color falls back to gray and the value is trimmed before going into the CSS. The
		// three shadows draw the left, top and bottom edges, leaving the right edge unaccented.
		var c = string.IsNullOrWhiteSpace(ch.ColorRgba) ? "rgba(200,200,200,1)" : ch.ColorRgba.Trim();
		return $"box-shadow: -2px 0 0 0 {c}, 0 -2px 0 0 {c}, 0 2px 0 0 {c};";
	}

	private string BookOuterStyle()
	{
		// High contrast replaces the chapter color with a fixed white-then-black double ring.
		if (ClientLocalSettings.HighContrastUi)
			return "box-shadow: 0 0 0 3px #fff, 0 0 0 6px #000, 0 12px 40px rgba(0,0,0,0.55);";
		return $"box-shadow: 0 0 0 2px {CurrentChapterColor}, 0 12px 40px rgba(0,0,0,0.55);";
	}

	private string PageOuterStyle()
	{
		return $"box-shadow: 0 0 0 2px {CurrentChapterColor};";
	}

	protected override void OnStart()
	{
		// Loads settings before any render reads HighContrastUi.
		ClientLocalSettings.EnsureLoaded();
		RefreshChapters();
	}

	private void RefreshChapters()
	{
		_chapters = EncyclopediaCatalog.GetChapters().ToList();
		// If the catalog shrank, the index moves to the last chapter, or 0 when it is empty.
		// ClampPage then fits the page to that chapter.
		if (_chapterIdx >= _chapters.Count)
			_chapterIdx = Math.Max(0, _chapters.Count - 1);
		ClampPage();
	}

	private void SelectChapter(int idx)
	{
		// Changing chapter always restarts at the first spread.
		_chapterIdx = Math.Clamp(idx, 0, Math.Max(0, _chapters.Count - 1));
		_pageIdx = 0;
		StateHasChanged();
	}

	private void ClampPage()
	{
		// Highest valid spread index; for example, PageCount 3 gives 2. Only overflow is
		// corrected, because PrevPage never goes below 0.
		var max = Math.Max(0, PageCount - 1);
		if (_pageIdx > max)
			_pageIdx = max;
	}

	private void PrevPage()
	{
		if (_pageIdx <= 0)
			return;
		_pageIdx--;
		StateHasChanged();
	}

	private void NextPage()
	{
		if (_pageIdx >= PageCount - 1)
			return;
		_pageIdx++;
		StateHasChanged();
	}

	private void Close()
	{
		// Does nothing when already closed, so repeated calls do not touch HUDHelper or request a
		// redraw.
		if (!_open)
			return;
		_open = false;
		HUDHelper.IsEncyclopediaOpen = false;
		StateHasChanged();
	}

	private void ToggleOpen()
	{
		_open = !_open;
		HUDHelper.IsEncyclopediaOpen = _open;
		if (_open)
		{
			// Reloads on each opening so the catalog's current chapters are shown, and shows the
			// cursor so tabs and buttons can be clicked.
			RefreshChapters();
			Mouse.Visibility = MouseVisibility.Visible;
		}
		StateHasChanged();
	}

	/// <summary>Ignorer l’input du proxy.</summary>
	private bool ShouldProcessInput()
	{
		var player = HUDHelper.GetLocalPlayer(Scene);
		// Input is skipped only for a valid proxy player; with no local player, or an invalid one,
		// it is still processed.
		return player == null || !player.IsValid || !player.IsProxy;
	}

	protected override void OnUpdate()
	{
		ClientLocalSettings.EnsureLoaded();
		if (!ShouldProcessInput())
			return;

		// The escape menu wins: it closes the overlay and returns before the toggle key is
		// checked.
		if (HUDHelper.IsEscapeMenuOpen && _open)
		{
			Close();
			return;
		}

		// Toggling is blocked while the escape menu is open, so the key cannot reopen the overlay
		// behind it.
		if (!HUDHelper.IsEscapeMenuOpen && Input.Pressed("Encyclopedia"))
			ToggleOpen();

		// Escape closes the overlay and tells HUDHelper the key was consumed by this UI.
		if (_open && Input.EscapePressed)
		{
			Close();
			HUDHelper.NotifyEscapeConsumedByOtherUi();
		}
	}

	protected override int BuildHash()
	{
		// Combines the render-relevant state, so a page flip, a chapter switch, opening or a
		// contrast change each alter the hash.
		return System.HashCode.Combine(
			_open,
			_chapterIdx,
			_pageIdx,
			ClientLocalSettings.HighContrastUi,
			_chapters.Count
		);
	}
}

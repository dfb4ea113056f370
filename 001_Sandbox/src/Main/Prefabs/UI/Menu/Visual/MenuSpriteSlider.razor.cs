/*
 * Renders a horizontal slider from sprites and turns mouse drags into a 0–1 value for one audio
 * channel. The value is read from MenuSpriteSliderController and written back through it: a press
 * sets isDragging, every OnUpdate during the drag recomputes the value from the mouse position,
 * and a release ends the drag and notifies the controller. Sprite textures are pushed onto the
 * built panels as background images, matched by CSS class. Until the track texture resolves,
 * OnUpdate keeps retrying. BuildHash includes the layout, sprites and current value, so any of
 * them changing leads to a re-render.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using System;
using System.Globalization;
using System.Linq;

namespace Sandbox.Main.Prefabs.UI.Menu.Visual;

/// <summary>
/// Sprite-backed horizontal segmented volume slider.
/// </summary>
public class MenuSpriteSlider : PanelComponent {
	[RequireComponent]
	public ScreenPanel? ScreenPanel { get; set; }
	[RequireComponent]
	public MenuSpriteSliderController? MenuSpriteSliderController { get; set; }

	[Property, Group("PLACEMENT"), Title("Left %"), Range(0f, 100f)]
	public float Left { get; set; } = 50f;
	[Property, Group("PLACEMENT"), Title("Top %"), Range(0f, 100f)]
	public float Top { get; set; } = 50f;
	[Property, Group("PLACEMENT"), Title("Width %"), Range(0f, 100f)]
	public float Width { get; set; } = 30f;
	[Property, Group("PLACEMENT"), Title("Height %"), Range(0f, 100f)]
	public float Height { get; set; } = 4f;
	[Property, Group("PLACEMENT")]
	public MenuButtonAnchor Anchor { get; set; } = MenuButtonAnchor.Center;

	[Property, Group("SPRITES"), Title("Track")]
	public Sprite? TrackSprite { get; set; }
	[Property, Group("SPRITES"), Title("Fill")]
	public Sprite? FillSprite { get; set; }
	[Property, Group("SPRITES"), Title("Knob")]
	public Sprite? KnobSprite { get; set; }

	[Property, Group("KNOB"), Title("Knob Width %"), Range(1f, 50f)]
	public float KnobWidth { get; set; } = 6f;
	[Property, Group("KNOB"), Title("Knob Height %"), Range(50f, 400f)]
	public float KnobHeight { get; set; } = 180f;

	[Property, Group("ACTION"), Title("Channel")]
	public AudioChannel Channel { get; set; } = AudioChannel.Sounds;
	[Property, Group("ACTION")]
	public bool IsEnabled { get; set; } = true;
	[Property, Group("ACTION")]
	public bool IsVisible { get; set; } = true;

	[Property, Group("APPEARANCE")]
	public bool Pixelated { get; set; } = true;

	[Property, Group("DEBUG"), Title("Show Placement Outline")]
	public bool ShowDebugOutline { get; set; } = false;

	[Property, Group("LABEL"), Title("Sprite")]
	public Sprite? LabelSprite { get; set; }
	[Property, Group("LABEL"), Title("Left %"), Range(0f, 100f)]
	public float LabelLeft { get; set; } = 50f;
	[Property, Group("LABEL"), Title("Top %"), Range(0f, 100f)]
	public float LabelTop { get; set; } = 40f;
	[Property, Group("LABEL"), Title("Width %"), Range(0f, 100f)]
	public float LabelWidth { get; set; } = 8f;
	[Property, Group("LABEL"), Title("Height %"), Range(0f, 100f)]
	public float LabelHeight { get; set; } = 8f;
	[Property, Group("LABEL")]
	public MenuButtonAnchor LabelAnchor { get; set; } = MenuButtonAnchor.Center;

	/// <summary>Visible fractions below this value are treated as empty and render at exactly zero width.</summary>
	private const float minVisibleFraction = 0.001f;

	private bool isDragging;
	private bool spritesApplied;
	private string debugPlacementInfo = string.Empty;

	protected override string GetRenderTreeChecksum() => "ef2653e23547394341450e89caac0859a4acfa2e";
	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenElement(0, "root");
		if (IsVisible)
		{
			// The catcher exists only while dragging and also calls onReleased on mouseup, so a
			// release over it, and not only over the slider, ends the drag.
			if (isDragging)
			{
				__builder.OpenElement(1, "div");
				__builder.AddAttribute(2, "class", "drag-catcher");
				__builder.AddAttribute(3, "onmouseup", (object)new Action(onReleased));
				__builder.CloseElement();
			}
			if (hasLabelSprite)
			{
				__builder.OpenElement(4, "div");
				__builder.AddAttribute(5, "class", "label-sprite");
				__builder.AddAttribute(6, "style", LabelLayoutStyle);
				__builder.CloseElement();
			}
			__builder.OpenElement(7, "div");
			__builder.AddAttribute(8, "class", getVisualStateClass());
			__builder.AddAttribute(9, "style", SliderLayoutStyle);
			__builder.AddAttribute(10, "onmousedown", (object)new Action(onPressStart));
			__builder.AddAttribute(11, "onmouseup", (object)new Action(onReleased));
			__builder.AddMarkupContent(12, "<div class=\"track\"></div>");
			// At 0.001 or below, the fill elements are not emitted at all, which matches
			// FillStyle's zero-width guard.
			if (CurrentValue > minVisibleFraction)
			{
				__builder.OpenElement(13, "div");
				__builder.AddAttribute(14, "class", "fill-clip");
				__builder.AddAttribute(15, "style", FillClipStyle);
				__builder.OpenElement(16, "div");
				__builder.AddAttribute(17, "class", "fill");
				__builder.AddAttribute(18, "style", FillStyle);
				__builder.CloseElement();
				__builder.CloseElement();
			}
			__builder.OpenElement(19, "div");
			__builder.AddAttribute(20, "class", "knob");
			__builder.AddAttribute(21, "style", KnobStyle);
			__builder.CloseElement();
			if (ShowDebugOutline)
			{
				__builder.OpenElement(22, "div");
				__builder.AddAttribute(23, "class", "debug-label");
				__builder.AddContent(24, Channel);
				__builder.AddMarkupContent(25, "\n\t\t\t\t\t");
				__builder.OpenElement(26, "span");
				__builder.AddAttribute(27, "class", "debug-url");
				__builder.AddContent(28, debugPlacementInfo);
				__builder.AddContent(29, " | value: ");
				// The value is shown as a whole percent, e.g. 0.456 becomes "46".
				__builder.AddContent(30, (CurrentValue * 100f).ToString("0", (global::System.IFormatProvider)global::System.Globalization.CultureInfo.InvariantCulture));
				__builder.AddContent(31, "%");
				__builder.CloseElement();
				__builder.CloseElement();
			}
			__builder.CloseElement();
		}
		__builder.CloseElement();
	}

	protected override void OnStart()
	{
		base.OnStart();
		// Placement text is captured once here, so later changes to Left, Top, Width, Height or
		// Anchor do not show up in the debug label.
		debugPlacementInfo = getPlacementInfo();

		// Missing sprites only log a warning; the label sprite is optional and is not checked.
		if (getSpriteTexture(TrackSprite) is null)
			Log.Warning($"MenuSpriteSlider [{GameObject.Name}]: Track Sprite is not assigned.");
		if (getSpriteTexture(FillSprite) is null)
			Log.Warning($"MenuSpriteSlider [{GameObject.Name}]: Fill Sprite is not assigned.");
		if (getSpriteTexture(KnobSprite) is null)
			Log.Warning($"MenuSpriteSlider [{GameObject.Name}]: Knob Sprite is not assigned.");
	}

	protected override void OnTreeBuilt()
	{
		base.OnTreeBuilt();
		// Sprites are applied after the tree is built because applySprite searches the panel's
		// descendants for the class names emitted in BuildRenderTree.
		applySprites();
	}

	protected override void OnUpdate()
	{
		base.OnUpdate();
		Mouse.Visibility = MouseVisibility.Auto;
		// The value follows the mouse every frame while dragging, not only on mouse events.
		if (isDragging)
			updateDragValue();
		// Retries until applySprites sees a resolved track texture, covering the case where Panel
		// was still null when the tree was built.
		if (!spritesApplied)
			applySprites();
	}

	/// <summary>
	/// HashCode.Combine accepts at most eight values, hence the nesting. Sprites contribute their
	/// resource path hash. CurrentValue is included so that a value change from the controller
	/// redraws the fill and knob.
	/// </summary>
	protected override int BuildHash() => System.HashCode.Combine(
		System.HashCode.Combine(
			System.HashCode.Combine(
				System.HashCode.Combine(
					System.HashCode.Combine(
						Left, Top, Width, Height, Anchor, Channel, IsEnabled, IsVisible),
					Pixelated, ShowDebugOutline, isDragging, KnobWidth, KnobHeight),
				getSpriteHash(TrackSprite),
				getSpriteHash(FillSprite),
				getSpriteHash(KnobSprite)),
			getSpriteHash(LabelSprite), LabelLeft, LabelTop, LabelWidth, LabelHeight,
			LabelAnchor),
		CurrentValue);

	private void onPressStart()
	{
		// Disabled sliders ignore presses. Computing the value immediately makes a plain click
		// jump to the clicked point.
		if (!IsEnabled)
			return;
		isDragging = true;
		updateDragValue();
	}

	private void onReleased()
	{
		// Both the slider and the drag catcher route mouseup here; the guard makes sure
		// onDragEnded is called once per drag.
		if (!isDragging)
			return;
		isDragging = false;
		MenuSpriteSliderController!.onDragEnded();
	}

	private void updateDragValue()
	{
		var sliderPanel = findSliderPanel();
		if (sliderPanel is null)
			return;
		// Fill direction is left→right, so the slider root's own Box.Rect is the full track width.
		var trackWidth = sliderPanel.Box.Rect.Width;
		if (trackWidth <= 0)
			return;
		var normalizedValue = Math.Clamp(sliderPanel.MousePosition.x / trackWidth, 0f, 1f);
		MenuSpriteSliderController!.onValueChanged(Channel, normalizedValue);
	}

	private Sandbox.UI.Panel? findSliderPanel()
	{
		if (Panel is null)
			return null;
		// Finds the slider root div, because getVisualStateClass always includes this class.
		return Panel.Descendants.FirstOrDefault(p => p.HasClass("menu-sprite-slider"));
	}

	private string getVisualStateClass()
	{
		// Example: disabled while dragging yields "menu-sprite-slider disabled dragging".
		var visualStateClass = "menu-sprite-slider";
		if (!IsEnabled)
			visualStateClass += " disabled";
		if (isDragging)
			visualStateClass += " dragging";
		if (ShowDebugOutline)
			visualStateClass += " debug";
		return visualStateClass;
	}

	private void applySprites()
	{
		if (Panel is null)
		{
			// Leaving the flag false makes OnUpdate try again on a later frame.
			spritesApplied = false;
			return;
		}
		applySprite("track", TrackSprite);
		applySprite("fill", FillSprite);
		applySprite("knob", KnobSprite);
		applySprite("label-sprite", LabelSprite);
		// gate the retry on the mandatory sprite only (track assigned AND its texture resolved),
		// not on "any panel got an image" — would otherwise spin forever if Track is unassigned.
		spritesApplied = getSpriteTexture(TrackSprite) is not null;
	}

	private void applySprite(string className, Sprite? sprite)
	{
		var texture = getSpriteTexture(sprite);
		// An unassigned or frameless sprite leaves any existing background on matching panels
		// untouched.
		if (texture is null)
			return;
		// Every descendant with the class is updated, not just the first.
		foreach (var descendant in Panel!.Descendants)
		{
			if (descendant.HasClass(className))
				descendant.Style.SetBackgroundImage(texture);
		}
	}

	private string getPlacementInfo()
	{
		var culture = CultureInfo.InvariantCulture;
		return $"pos: {Left.ToString(culture)}%, {Top.ToString(culture)}% "
			+ $"| size: {Width.ToString(culture)}% x {Height.ToString(culture)}% "
			+ $"| anchor: {Anchor}";
	}

	/// <summary>
	/// Converts an anchor into a translate offset of the element's own size, so that Left/Top marks
	/// that point of the element. For example, Center shifts by half the width and height. Unknown
	/// values apply no shift.
	/// </summary>
	private static string getAnchorTranslate(MenuButtonAnchor anchor) =>
		anchor switch {
			MenuButtonAnchor.TopLeft => "0, 0",
			MenuButtonAnchor.TopCenter => "-50%, 0",
			MenuButtonAnchor.TopRight => "-100%, 0",
			MenuButtonAnchor.CenterLeft => "0, -50%",
			MenuButtonAnchor.Center => "-50%, -50%",
			MenuButtonAnchor.CenterRight => "-100%, -50%",
			MenuButtonAnchor.BottomLeft => "0, -100%",
			MenuButtonAnchor.BottomCenter => "-50%, -100%",
			MenuButtonAnchor.BottomRight => "-100%, -100%",
			_ => "0, 0",
		};

	private static Texture? getSpriteTexture(Sprite? sprite)
	{
		if (sprite is null)
			return null;
		// Only the first frame of animation 0 is used. The result is null if the sprite, animation
		// or frames are missing.
		var frames = sprite.GetAnimation(0)?.Frames;
		if (frames is null || frames.Count <= 0)
			return null;
		return frames[0].Texture;
	}

	private static int getSpriteHash(Sprite? sprite)
	{
		if (sprite is null)
			return 0;
		// Null sprites and sprites without a resource path both hash to 0.
		return sprite.ResourcePath?.GetHashCode() ?? 0;
	}

	/// <summary>
	/// Without a controller the slider reads as full (1.0).
	/// </summary>
	private float CurrentValue => MenuSpriteSliderController?.getValue(Channel) ?? 1.0f;
	private bool hasLabelSprite => getSpriteTexture(LabelSprite) is not null;

	private string LabelLayoutStyle {
		get {
			// The invariant culture keeps the decimal point as '.' in style strings whatever the
			// locale, e.g. "12.5%" rather than "12,5%".
			var culture = CultureInfo.InvariantCulture;
			return $"left: {LabelLeft.ToString(culture)}%;"
				+ $" top: {LabelTop.ToString(culture)}%;"
				+ $" width: {LabelWidth.ToString(culture)}%;"
				+ $" height: {LabelHeight.ToString(culture)}%;"
				+ $" transform: translate({getAnchorTranslate(LabelAnchor)});"
				+ $" image-rendering: {(Pixelated ? "pixelated" : "auto")};";
		}
	}

	private string SliderLayoutStyle {
		get {
			var culture = CultureInfo.InvariantCulture;
			return $"left: {Left.ToString(culture)}%;"
				+ $" top: {Top.ToString(culture)}%;"
				+ $" width: {Width.ToString(culture)}%;"
				+ $" height: {Height.ToString(culture)}%;"
				+ $" transform: translate({getAnchorTranslate(Anchor)});"
				+ $" image-rendering: {(Pixelated ? "pixelated" : "auto")};";
		}
	}

	private string FillClipStyle {
		get {
			// The clip's width is the value as a percentage of the track, e.g. 0.25 gives "width:
			// 25%;", which exposes only that share of the fill.
			var v = CurrentValue;
			var culture = CultureInfo.InvariantCulture;
			return $"width: {(v * 100f).ToString(culture)}%;";
		}
	}

	// The fill is stretched back to the full track width inside its clip.
	private string FillStyle {
		get {
			var v = CurrentValue;
			var culture = CultureInfo.InvariantCulture;
			// Guards against dividing by a zero or tiny value, which would produce an infinite or
			// enormous width.
			if (v <= minVisibleFraction)
				return $"width: 0;";
			// Example: v = 0.25 gives 400% of a clip that is 25% wide, i.e. 100% of the track, so
			// the fill sprite keeps its full-track proportions rather than being squashed.
			return $"width: {(100f / v).ToString(culture)}%;";
		}
	}

	private string KnobStyle {
		get {
			var culture = CultureInfo.InvariantCulture;
			// The knob's left edge is placed at the value point, and translate(-50%, -50%) then
			// centers it on that point and on the track's midline. With the default 180% height,
			// the knob is taller than the slider.
			return $"left: {(CurrentValue * 100f).ToString(culture)}%;"
				+ $" top: 50%;"
				+ $" width: {KnobWidth.ToString(culture)}%;"
				+ $" height: {KnobHeight.ToString(culture)}%;"
				+ $" transform: translate(-50%, -50%);";
		}
	}
}

/*
 * Draws the player's inventory panel and turns mouse input on its slots into item moves. The panel
 * has a 5×5 bag grid and an equipped-weapons column, plus a 3×7 chest grid and a 4×2 workbench
 * grid with craft buttons while those storages are open. Each update re-resolves the local
 * inventory, rebuilds cached slot display data and its hash, and handles open, close, escape and
 * toggle requests coming through HUDHelper. A left press is only recorded as pending; moving past
 * a threshold or releasing turns it into a drag, and the release resolves by hit-testing slot
 * panels under the cursor. Bag and weapon changes are written straight to PlayerInventory, chest
 * and bench changes go through Rpc calls, and all handlers share the drag fields that
 * EndDragSession resets.
 */
using Sandbox;
using Sandbox.Internal;
using Sandbox.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Sandbox.UI;

/// <summary>
/// Component holding all panel state. OnUpdate runs the per-frame logic and OnMouseUp ends presses
/// and drags; the mouse-down handlers bound in the render tree only arm those two.
/// </summary>
public class HUDInventory : PanelComponent, IUpdateSubscriber
{
	/// <summary>
	/// Switching to Map hides every slot grid, so RebuildSlotMap leaves all hit-test maps empty
	/// while this tab is active.
	/// </summary>
	private enum HudPanelTab
	{
		Inventory,
		Map
	}

	/// <summary>Côté carré des slots en pixels.</summary>
	private const int SlotSizePx = 100;
	/// <summary>Colonnes de la grille principale 5×5 (sac).</summary>
	private const int GridColumns = 5;
	/// <summary>Rangées de la grille principale 5×5 (sac). Case interactive : <see cref="UiSlotCount"/> (plafonné à 25).</summary>
	private const int GridRows = 5;
	/// <summary>Bande établi : colonnes.</summary>
	private const int BenchCols = 4;
	/// <summary>Bande établi : rangées (4×2 = 8 cases utiles).</summary>
	private const int BenchRows = 2;
	/// <summary>Stockage coffre : colonnes.</summary>
	private const int ChestCols = 7;
	/// <summary>Stockage coffre : rangées.</summary>
	private const int ChestRows = 3;

	#region Références UI
	/// <summary>
	/// Captured by the render tree; RebuildSlotMap walks its rows and then their cells to map each
	/// panel to a bag index.
	/// </summary>
	private Panel _gridContainer;
	/// <summary>
	/// Unlike the grids, this column's children are the slot cells themselves, with no row level in
	/// between.
	/// </summary>
	private Panel _weaponColumnRef;
	private Panel _chestGridRef;
	private Panel _benchGridRef;
	/// <summary>
	/// The drag ghost element. UpdateGhostPosition moves it by writing its style directly, outside
	/// the render pass.
	/// </summary>
	private Panel _ghostPanel;
	/// <summary>
	/// Kept across frames and re-resolved only after it becomes null or invalid.
	/// </summary>
	private PlayerInventory _inventory;
	private PlayerWeaponController _weaponController;
	/// <summary>
	/// Mirrored into HUDHelper.IsInventoryVisible whenever it changes. It also switches pointer
	/// events and the display of the inventory root.
	/// </summary>
	private bool _inventoryVisible;
	private HudPanelTab _activeTab;
	/// <summary>
	/// Makes sure the over-cap warning in UiSlotCount is logged once per component rather than
	/// every frame.
	/// </summary>
	private bool _warnedInventorySlotCapBeyondGrid;
	#endregion

	#region Drag State
	private bool _dragging;
	/// <summary>
	/// Index inside the source container. Which container it refers to depends on the weapon, bench
	/// and chest flags; with none of them set it is a bag slot, and -1 marks a detached stack with
	/// no source.
	/// </summary>
	private int _dragSourceSlot;
	private bool _dragSourceIsWeapon;
	private bool _dragSourceIsBench;
	private bool _dragSourceIsChest;
	/// <summary>
	/// Either the very object held by the source slot, or a detached stack that no slot holds (see
	/// DragItemIsOrphan). Every move path decides between direct slot moves and placing this object
	/// based on that difference.
	/// </summary>
	private InventoryItem _dragItem;
	#endregion

	#region Pending input for click vs drag
	/// <summary>
	/// Set on mouse down over an occupied slot. It becomes a real drag when the mouse moves past
	/// InventoryDragThresholdPx in OnUpdate, or on release in OnMouseUp.
	/// </summary>
	private bool _pendingLeftPress;
	private int _pendingLeftSlot;
	private bool _pendingLeftIsWeapon;
	private bool _pendingIsBench;
	private bool _pendingIsChest;
	/// <summary>
	/// Panel-space mouse position at the press; OnUpdate measures drag distance from this point.
	/// </summary>
	private Vector2 _pendingLeftMousePanel;
	private float _lastConsumableClickTime;
	/// <summary>
	/// Slot armed by the first click of a consumable double-click; -1 means no click is armed.
	/// </summary>
	private int _lastConsumableClickSlot = -1;
	#endregion

	#region Drag constants
	/// <summary>
	/// Distance is the Euclidean length of the mouse delta. A move from (200,300) to (207,307) is
	/// about 9.9 px and stays a press, while a move to (208,307) is about 10.6 px and starts the
	/// drag.
	/// </summary>
	private const float InventoryDragThresholdPx = 10f;
	/// <summary>
	/// Seconds allowed between the two clicks, compared against Time.Now.
	/// </summary>
	private const float ConsumableDoubleClickWindow = 0.35f;
	#endregion

	#region Drop target
	/// <summary>
	/// -1 when the cursor is over no mapped slot. The flags below tell whether the index is a
	/// weapon, bench or chest slot; otherwise it is a bag slot.
	/// </summary>
	private int _dropTargetSlot = -1;
	private bool _dropTargetIsWeapon;
	private bool _dropTargetIsBench;
	private bool _dropTargetIsChest;
	/// <summary>
	/// Bag slots hovered during a drag, kept in first-visit order without duplicates. The left list
	/// feeds even distribution on left release, and the right list feeds the one-unit deposits on
	/// right release.
	/// </summary>
	private readonly List<int> _leftDragVisited = new();
	private readonly List<int> _rightDragVisited = new();

	/// <summary>
	/// Ghost coordinates in panel pixels. UpdateGhostPosition writes them, and the render tree
	/// copies them into the ghost's inline style.
	/// </summary>
	private float GhostLeft;
	private float GhostTop;

	/// <summary>
	/// Set when a right press starts a half-stack drag, so that the release of the same press does
	/// not deposit anything and the stack stays on the cursor.
	/// </summary>
	private bool _ignoreNextRightMouseUp;
	#endregion

	#region Maps (rebuild chaque frame)
	/// <summary>
	/// Cleared and refilled by every UpdateDropTargetFromCursor call, because cells can be
	/// recreated between renders. Keys are the live cell panels.
	/// </summary>
	private Dictionary<Panel, (int slotIndex, bool isWeapon)> _slotMap = new();
	private readonly Dictionary<Panel, int> _chestSlotMap = new();
	private readonly Dictionary<Panel, int> _benchSlotMap = new();
	#endregion

	#region Cached slot data
	/// <summary>
	/// Rebuilt from scratch by RefreshSlotData each update. The render tree reads these lists with
	/// index bounds checks, so a short list simply leaves cells empty.
	/// </summary>
	private readonly List<SlotDisplayData> _inventorySlotData = new();
	private readonly List<SlotDisplayData> _weaponSlotData = new();
	private readonly List<SlotDisplayData> _chestSlotData = new();
	private readonly List<SlotDisplayData> _benchSlotData = new();
	#endregion

	private class SlotDisplayData
	{
		public string Name;
		/// <summary>
		/// Filled from ItemColorHex or GetWeaponColorRgba, whose fallback is an rgba(...) string;
		/// passed to ItemUiIcons.SlotInnerCss together with the icon path.
		/// </summary>
		public string ColorHex;
		/// <summary>Chemin de l'icône utilisée comme fond du slot.</summary>
		public string IconPath;
		/// <summary>
		/// When false the cell renders with no inner element and no label.
		/// </summary>
		public bool HasItem;
	}

	/// <summary>
	/// Changes whenever any shown item's identity, count, position, icon or color changes, and also
	/// when a storage state blob changes. BuildHash folds it in.
	/// </summary>
	private int _slotDataHash;

	protected override string GetRenderTreeChecksum()
	{
		return "c83ec900cf46e6a5e90c51a2b3499aa9c60a85b1";
	}

	/// <summary>
	/// Builds, in order: the chest dock, the workbench dock, the tab strip, the tab body (bag grid
	/// and weapon column, or the map panel), and the ghost container. Slot cells bind mouse-down to
	/// the handler for their container, and bind hover in and out to a hit-test refresh.
	/// </summary>
	protected override void BuildRenderTree( Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder )
	{
		__builder.AddLocation("UI/HUDInventory.razor", 9, 0);
		__builder.OpenElement(0, "root");
		// dock-right applies only while the panel is visible and HUDHelper asks for right docking.
		// storage-side-split applies whenever the chest or workbench split is shown.
		__builder.AddAttribute(1, "class", "hud-inventory " + ((_inventoryVisible && HUDHelper.InventoryPanelPreferRightDock) ? "dock-right" : "") + " " + ((ShowChestSplit || ShowWorkbenchSplit) ? "storage-side-split" : ""));
		// With pointer-events none, the hidden HUD root does not take mouse input.
		__builder.AddAttribute(2, "style", "pointer-events: " + (_inventoryVisible ? "all" : "none"));
{
if (ShowChestSplit)
{
// The chest is read again here although ShowChestSplit already checked it, so that the dock body
// uses a non-null, valid reference.
var _chest = HUDHelper.ActiveChestForUi;
if (_chest != null && _chest.IsValid)
{
__builder.AddLocation("UI/HUDInventory.razor", 12, 2);
__builder.OpenElement(3, "div");
__builder.AddAttribute(4, "class", "chest-dock");
__builder.AddLocation("UI/HUDInventory.razor", 13, 3);
__builder.AddMarkupContent(5, "<label class=\"chest-dock-title\">Coffre</label>\n\t\t\t");
__builder.AddLocation("UI/HUDInventory.razor", 14, 3);
__builder.AddMarkupContent(6, "<label class=\"chest-slots-label\">Stockage wagon (3×7)</label>\n\t\t\t");
__builder.AddLocation("UI/HUDInventory.razor", 15, 3);
__builder.OpenElement(7, "div");
__builder.AddAttribute(8, "class", "chest-grid");
__builder.AddReferenceCapture(9, _chestGridRef, (__value) => {
_chestGridRef = __value;
}
);
{
for (int row = 0; row < ChestRows; row++)
{
// Each loop value is copied into a local so every event lambda captures its own row and cell index
// rather than the shared loop variable.
var r = row;
__builder.AddLocation("UI/HUDInventory.razor", 18, 5);
__builder.OpenElement(10, "div");
__builder.AddAttribute(11, "class", "chest-row");
{
for (int c = 0; c < ChestCols; c++)
{
// For example, row 1, column 2 gives cell 9; the lambda passes that index to OnChestSlotMouseDown.
var cidx = r * ChestCols + c;
__builder.AddLocation("UI/HUDInventory.razor", 22, 7);
__builder.OpenElement(12, "div");
__builder.AddAttribute(13, "class", "inventory-slot");
__builder.AddAttribute(14, "onmousedown", (System.Action<PanelEvent>)((e) => {
OnChestSlotMouseDown(e, cidx);
}));
__builder.AddAttribute(15, "onmouseover", (System.Action)(OnSlotMouseOver));
__builder.AddAttribute(16, "onmouseout", (System.Action)(OnSlotMouseOut));
{
// Both the bounds check and HasItem are needed: a missing entry or an empty slot leaves the cell
// blank.
if (cidx < _chestSlotData.Count && _chestSlotData[cidx].HasItem)
{
__builder.AddLocation("UI/HUDInventory.razor", 28, 9);
__builder.OpenElement(17, "div");
__builder.AddAttribute(18, "class", "slot-inner");
__builder.AddAttribute(19, "style", "" + (ItemUiIcons.SlotInnerCss(_chestSlotData[cidx].ColorHex, _chestSlotData[cidx].IconPath)) + "");
__builder.AddLocation("UI/HUDInventory.razor", 29, 10);
__builder.OpenElement(20, "label");
__builder.AddAttribute(21, "class", "slot-label");
__builder.AddContent(22, _chestSlotData[cidx].Name);
__builder.CloseElement();
__builder.CloseElement();
}
}
__builder.CloseElement();
}
}
__builder.CloseElement();
}
}
__builder.CloseElement();
__builder.CloseElement();
}
}
}
{
if (ShowWorkbenchSplit)
{
var _bench = HUDHelper.ActiveWorkbenchForUi;
if (_bench != null && _bench.IsValid)
{
__builder.AddLocation("UI/HUDInventory.razor", 41, 2);
__builder.OpenElement(23, "div");
__builder.AddAttribute(24, "class", "workbench-dock");
__builder.AddLocation("UI/HUDInventory.razor", 42, 3);
__builder.AddMarkupContent(25, "<label class=\"workbench-dock-title\">Établi</label>\n\t\t\t");
__builder.AddLocation("UI/HUDInventory.razor", 43, 3);
__builder.OpenElement(26, "div");
__builder.AddAttribute(27, "class", "workbench-craft-row");
{
// A button is emitted only for recipes the bench reports as craftable right now. recipeId is
// copied so each button's click crafts its own recipe.
foreach (var recipe in _bench.GetCraftRecipesForUi())
{
var recipeId = recipe.Id;
if (_bench.IsRecipeCraftable(recipe))
{
__builder.AddLocation("UI/HUDInventory.razor", 49, 6);
__builder.OpenElement(28, "button");
__builder.AddAttribute(29, "class", "workbench-craft-btn");
__builder.AddAttribute(30, "onclick", (System.Action)(() => {
OnCraftWorkbenchRecipe(recipeId);
}));
__builder.AddContent(31, GetWorkbenchRecipeButtonLabel(recipe));
__builder.CloseElement();
}
}
}
__builder.CloseElement();
__builder.AddLocation("UI/HUDInventory.razor", 52, 9);
__builder.AddMarkupContent(32, "\n\t\t\t");
__builder.AddLocation("UI/HUDInventory.razor", 53, 3);
__builder.AddMarkupContent(33, "<label class=\"workbench-slots-label\">Stockage (4×2)</label>\n\t\t\t");
__builder.AddLocation("UI/HUDInventory.razor", 54, 3);
__builder.OpenElement(34, "div");
__builder.AddAttribute(35, "class", "workbench-bench-grid");
__builder.AddReferenceCapture(36, _benchGridRef, (__value) => {
_benchGridRef = __value;
}
);
{
for (int row = 0; row < BenchRows; row++)
{
var r = row;
__builder.AddLocation("UI/HUDInventory.razor", 57, 5);
__builder.OpenElement(37, "div");
__builder.AddAttribute(38, "class", "workbench-bench-row");
{
for (int c = 0; c < BenchCols; c++)
{
// For example, row 1, column 3 gives bench cell 7, the last of the eight.
var bidx = r * BenchCols + c;
__builder.AddLocation("UI/HUDInventory.razor", 61, 7);
__builder.OpenElement(39, "div");
__builder.AddAttribute(40, "class", "inventory-slot");
__builder.AddAttribute(41, "onmousedown", (System.Action<PanelEvent>)((e) => {
OnBenchSlotMouseDown(e, bidx);
}));
__builder.AddAttribute(42, "onmouseover", (System.Action)(OnSlotMouseOver));
__builder.AddAttribute(43, "onmouseout", (System.Action)(OnSlotMouseOut));
{
if (bidx < _benchSlotData.Count && _benchSlotData[bidx].HasItem)
{
__builder.AddLocation("UI/HUDInventory.razor", 67, 9);
__builder.OpenElement(44, "div");
__builder.AddAttribute(45, "class", "slot-inner");
__builder.AddAttribute(46, "style", "" + (ItemUiIcons.SlotInnerCss(_benchSlotData[bidx].ColorHex, _benchSlotData[bidx].IconPath)) + "");
__builder.AddLocation("UI/HUDInventory.razor", 68, 10);
__builder.OpenElement(47, "label");
__builder.AddAttribute(48, "class", "slot-label");
__builder.AddContent(49, _benchSlotData[bidx].Name);
__builder.CloseElement();
__builder.CloseElement();
}
}
__builder.CloseElement();
}
}
__builder.CloseElement();
}
}
__builder.CloseElement();
__builder.CloseElement();
}
}
}
__builder.AddLocation("UI/HUDInventory.razor", 78, 1);
__builder.OpenElement(50, "div");
__builder.AddAttribute(51, "class", "inventory-root");
// The inventory root stays in the tree while hidden and only its display switches, so the captured
// references survive a hide.
__builder.AddAttribute(52, "style", "display: " + (_inventoryVisible ? "flex" : "none"));
__builder.AddLocation("UI/HUDInventory.razor", 79, 2);
__builder.OpenElement(53, "div");
__builder.AddAttribute(54, "class", "inventory-tabs");
__builder.AddLocation("UI/HUDInventory.razor", 80, 3);
__builder.OpenElement(55, "div");
__builder.AddAttribute(56, "class", "inventory-tab " + ((_activeTab == HudPanelTab.Inventory) ? "active" : ""));
__builder.AddAttribute(57, "onclick", (System.Action)(() => {
SetActiveTab(HudPanelTab.Inventory);
})
);
__builder.AddLocation("UI/HUDInventory.razor", 81, 65);
__builder.AddMarkupContent(58, "\n\t\t\t\tInventaire\n\t\t\t");
__builder.CloseElement();
__builder.AddLocation("UI/HUDInventory.razor", 83, 9);
__builder.AddMarkupContent(59, "\n\t\t\t");
__builder.AddLocation("UI/HUDInventory.razor", 84, 3);
__builder.OpenElement(60, "div");
__builder.AddAttribute(61, "class", "inventory-tab " + ((_activeTab == HudPanelTab.Map) ? "active" : ""));
__builder.AddAttribute(62, "onclick", (System.Action)(() => {
SetActiveTab(HudPanelTab.Map);
})
);
__builder.AddLocation("UI/HUDInventory.razor", 85, 59);
__builder.AddMarkupContent(63, "\n\t\t\t\tCarte\n\t\t\t");
__builder.CloseElement();
__builder.CloseElement();
{
if (_activeTab == HudPanelTab.Inventory)
{
__builder.AddLocation("UI/HUDInventory.razor", 91, 3);
__builder.OpenElement(64, "div");
__builder.AddAttribute(65, "class", "inventory-body");
{
if (ShowInventoryGrid)
{
__builder.AddLocation("UI/HUDInventory.razor", 94, 5);
__builder.OpenElement(66, "div");
__builder.AddAttribute(67, "class", "inventory-grid");
__builder.AddReferenceCapture(68, _gridContainer, (__value) => {
_gridContainer = __value;
}
);
{
// Always 25 cells. Indices at or beyond UiSlotCount render as inactive placeholders with no
// handlers; for example, with 12 slots, indices 12 to 24 are inactive. RebuildSlotMap still counts
// those placeholders, so mapped indices stay equal to row * 5 + col.
for (int row = 0; row < 5; row++)
{
var r = row;
__builder.AddLocation("UI/HUDInventory.razor", 97, 7);
__builder.OpenElement(69, "div");
__builder.AddAttribute(70, "class", "inventory-row");
{
for (int col = 0; col < 5; col++)
{
var idx = r * 5 + col;
{
if (idx < UiSlotCount)
{
__builder.AddLocation("UI/HUDInventory.razor", 103, 10);
__builder.OpenElement(71, "div");
__builder.AddAttribute(72, "class", "inventory-slot");
__builder.AddAttribute(73, "onmousedown", (System.Action<PanelEvent>)((e) => {
OnSlotMouseDown(e, idx, false);
}));
__builder.AddAttribute(74, "onmouseover", (System.Action)(OnSlotMouseOver));
__builder.AddAttribute(75, "onmouseout", (System.Action)(OnSlotMouseOut));
{
if (idx < _inventorySlotData.Count && _inventorySlotData[idx].HasItem)
{
__builder.AddLocation("UI/HUDInventory.razor", 109, 12);
__builder.OpenElement(76, "div");
__builder.AddAttribute(77, "class", "slot-inner");
__builder.AddAttribute(78, "style", "" + (ItemUiIcons.SlotInnerCss(_inventorySlotData[idx].ColorHex, _inventorySlotData[idx].IconPath)) + "");
__builder.AddLocation("UI/HUDInventory.razor", 110, 13);
__builder.OpenElement(79, "label");
__builder.AddAttribute(80, "class", "slot-label");
__builder.AddContent(81, _inventorySlotData[idx].Name);
__builder.CloseElement();
__builder.CloseElement();
}
}
__builder.CloseElement();
}
else
{
__builder.AddLocation("UI/HUDInventory.razor", 117, 10);
__builder.AddMarkupContent(82, "<div class=\"inventory-slot-inactive\"></div>");
}
}
}
__builder.CloseElement();
}
}
__builder.CloseElement();
}
}
if (ShowEquipmentColumn)
{
__builder.AddLocation("UI/HUDInventory.razor", 126, 5);
__builder.OpenElement(83, "div");
__builder.AddAttribute(84, "class", "weapon-column");
__builder.AddReferenceCapture(85, _weaponColumnRef, (__value) => {
_weaponColumnRef = __value;
}
);
{
// One cell per equipped-weapon slot; capturedIdx carries each cell's index into its mouse-down
// lambda.
for (int s = 0; s < PlayerInventory.EquippedWeaponCount; s++)
{
int capturedIdx = s;
__builder.AddLocation("UI/HUDInventory.razor", 130, 7);
__builder.OpenElement(86, "div");
__builder.AddAttribute(87, "class", "inventory-slot");
__builder.AddAttribute(88, "onmousedown", (System.Action<PanelEvent>)((e) => {
OnSlotMouseDown(e, capturedIdx, true);
}));
__builder.AddAttribute(89, "onmouseover", (System.Action)(OnSlotMouseOver));
__builder.AddAttribute(90, "onmouseout", (System.Action)(OnSlotMouseOut));
{
if (capturedIdx < _weaponSlotData.Count && _weaponSlotData[capturedIdx].HasItem)
{
__builder.AddLocation("UI/HUDInventory.razor", 136, 9);
__builder.OpenElement(91, "div");
__builder.AddAttribute(92, "class", "slot-inner");
__builder.AddAttribute(93, "style", "" + (ItemUiIcons.SlotInnerCss(_weaponSlotData[capturedIdx].ColorHex, _weaponSlotData[capturedIdx].IconPath)) + "");
__builder.AddLocation("UI/HUDInventory.razor", 137, 10);
__builder.OpenElement(94, "label");
__builder.AddAttribute(95, "class", "slot-label");
__builder.AddContent(96, _weaponSlotData[capturedIdx].Name);
__builder.CloseElement();
__builder.CloseElement();
}
}
__builder.CloseElement();
}
}
__builder.CloseElement();
}
}
__builder.CloseElement();
}
else
{
__builder.AddLocation("UI/HUDInventory.razor", 148, 3);
__builder.AddMarkupContent(97, "<div class=\"inventory-map-panel\"><label class=\"map-placeholder-label\">Carte</label>\n\t\t\t\t<label class=\"map-placeholder-hint\">Aperçu à brancher plus tard (minimap, image, etc.)</label></div>");
}
}
__builder.CloseElement();
__builder.AddLocation("UI/HUDInventory.razor", 153, 7);
__builder.AddMarkupContent(98, "\n\t");
__builder.AddLocation("UI/HUDInventory.razor", 154, 1);
__builder.OpenElement(99, "div");
__builder.AddAttribute(100, "class", "ghost-container");
__builder.AddLocation("UI/HUDInventory.razor", 155, 2);
__builder.OpenElement(101, "div");
__builder.AddAttribute(102, "class", "ghost-item");
__builder.AddReferenceCapture(103, _ghostPanel, (__value) => {
_ghostPanel = __value;
}
);
// The ghost is always present but shown only while dragging. The invariant culture keeps '.' as
// the decimal separator in the pixel values whatever the machine locale.
__builder.AddAttribute(104, "style", "display: " + (_dragging ? "flex" : "none") + "; left: " + GhostLeft.ToString(System.Globalization.CultureInfo.InvariantCulture) + "px; top: " + GhostTop.ToString(System.Globalization.CultureInfo.InvariantCulture) + "px");
{
if (_dragging && _dragItem != null)
{
__builder.AddLocation("UI/HUDInventory.razor", 158, 4);
__builder.OpenElement(105, "div");
__builder.AddAttribute(106, "class", "slot-inner");
// Ghost content is computed from the dragged item itself rather than the cached slot data, so a
// detached half stack shows its own count.
__builder.AddAttribute(107, "style", "" + (ItemUiIcons.SlotInnerCss(ItemColorHex(_dragItem), ItemUiIcons.TryGetIconPathForItem(_dragItem))) + "");
__builder.AddLocation("UI/HUDInventory.razor", 159, 5);
__builder.OpenElement(108, "label");
__builder.AddAttribute(109, "class", "slot-label");
__builder.AddContent(110, ItemDisplayName(_dragItem));
__builder.CloseElement();
__builder.CloseElement();
}
}
__builder.CloseElement();
__builder.CloseElement();
__builder.CloseElement();
}
/// <summary>
/// Publishes the current visibility so HUDHelper agrees with this component after it is re-enabled.
/// </summary>
protected override void OnEnabled()
{
Panel.Style.Position = PositionMode.Absolute;
HUDHelper.IsInventoryVisible = _inventoryVisible;
}

/// <summary>
/// Drops the panel references held as map keys.
/// </summary>
protected override void OnDestroy()
{
_slotMap.Clear();
_chestSlotMap.Clear();
_benchSlotMap.Clear();
}

/// <summary>
/// Order matters: references and slot data are refreshed first, so that hit-testing and rendering
/// in this frame use current contents. Open and close requests come next, then the storage distance
/// checks and Escape (each may end the frame early), then the Inventory key, then drag tracking and
/// the pending-press threshold.
/// </summary>
protected override void OnUpdate()
{
FindLocalPlayerInventory();
FindWeaponController();
RefreshSlotData();

if (HUDHelper.ConsumeHudInventoryOpenRequest())
{
// Every reset path returns a detached stack to the bag first, because clearing _dragItem would
// otherwise drop the only reference to it.
ReturnOrphanDragItemToInventory();
_inventoryVisible = true;
HUDHelper.IsInventoryVisible = true;
_activeTab = HudPanelTab.Inventory;
_dragging = false;
_dragItem = null;
_dropTargetSlot = -1;
_dropTargetIsBench = false;
_dropTargetIsChest = false;
_dragSourceIsBench = false;
_dragSourceIsChest = false;
ClearPendingLeftPress();
ClearVisitLists();
}

// Same full reset as the open request, but the panel is hidden instead of shown.
if (HUDHelper.ConsumeHudInventoryCloseRequest())
{
	ReturnOrphanDragItemToInventory();
	_inventoryVisible = false;
	HUDHelper.IsInventoryVisible = false;
	_dragging = false;
	_dragItem = null;
	_dropTargetSlot = -1;
	_dropTargetIsBench = false;
	_dropTargetIsChest = false;
	_dragSourceIsBench = false;
	_dragSourceIsChest = false;
	ClearPendingLeftPress();
	ClearVisitLists();
}

if (_inventoryVisible)
{
	var localP = HUDHelper.GetLocalPlayer(Scene);
	if (localP != null && localP.IsValid)
	{
		if (HUDHelper.IsChestStorageUiOpen)
		{
			var chest = HUDHelper.ActiveChestForUi;
			if (chest != null && chest.IsValid)
			{
				// For example, with an auto-close distance of 200 and the player 250 units from
				// the chest, the chest view closes, any drag is settled, and the rest of the frame
				// is skipped.
				var dist = (localP.WorldPosition - chest.WorldPosition).Length;
				if (dist > chest.ChestUiAutoCloseDistance)
				{
					HUDHelper.CloseChestStorageUi();
					ReturnOrphanDragItemToInventory();
					EndDragSession();
					StateHasChanged();
					return;
				}
			}
		}
		if (HUDHelper.IsWorkbenchStorageUiOpen)
		{
			var bench = HUDHelper.ActiveWorkbenchForUi;
			if (bench != null && bench.IsValid)
			{
				var dist = (localP.WorldPosition - bench.WorldPosition).Length;
				if (dist > bench.BenchUiAutoCloseDistance)
				{
					HUDHelper.CloseWorkbenchStorageUi();
					ReturnOrphanDragItemToInventory();
					EndDragSession();
					StateHasChanged();
					return;
				}
			}
		}
	}

	// Escape closes the innermost view first: the chest, else the workbench, else the whole panel.
	// Each path tells HUDHelper that the key was used here and returns early.
	if (Input.EscapePressed)
	{
		if (HUDHelper.IsChestStorageUiOpen)
		{
			HUDHelper.CloseChestStorageUi();
			ReturnOrphanDragItemToInventory();
			EndDragSession();
			HUDHelper.NotifyEscapeConsumedByOtherUi();
			StateHasChanged();
			return;
		}

		if (HUDHelper.IsWorkbenchStorageUiOpen)
		{
			HUDHelper.CloseWorkbenchStorageUi();
			ReturnOrphanDragItemToInventory();
			EndDragSession();
			HUDHelper.NotifyEscapeConsumedByOtherUi();
			StateHasChanged();
			return;
		}

		ReturnOrphanDragItemToInventory();
		_inventoryVisible = false;
		HUDHelper.IsInventoryVisible = false;
		_dragging = false;
		_dragItem = null;
		_dropTargetSlot = -1;
		_dropTargetIsBench = false;
		_dropTargetIsChest = false;
		_dragSourceIsBench = false;
		_dragSourceIsChest = false;
		ClearPendingLeftPress();
		ClearVisitLists();
		HUDHelper.NotifyEscapeConsumedByOtherUi();
		StateHasChanged();
		return;
	}
}

// The key is ignored while a modal UI is open. When a storage view is open, the key only closes
// that view and the panel stays visible.
if (Input.Pressed("Inventory") && !HUDHelper.IsAnyModalUiOpen)
{
	if (HUDHelper.IsChestStorageUiOpen)
	{
		HUDHelper.CloseChestStorageUi();
		return;
	}
	if (HUDHelper.IsWorkbenchStorageUiOpen)
	{
		HUDHelper.CloseWorkbenchStorageUi();
		return;
	}

	var wasVisible = _inventoryVisible;
	_inventoryVisible = !_inventoryVisible;
	HUDHelper.IsInventoryVisible = _inventoryVisible;
	// Only on the hidden-to-visible transition: the panel mode is forced to Both, so the bag grid
	// and the weapon column both appear, and the drag state is reset.
	if (_inventoryVisible && !wasVisible)
	{
		HUDHelper.InventoryEquipmentPanelMode = HUDHelper.HudInventoryEquipmentMode.Both;
		ReturnOrphanDragItemToInventory();
		_activeTab = HudPanelTab.Inventory;
		_dragging = false;
		_dragItem = null;
		_dropTargetSlot = -1;
		_dropTargetIsBench = false;
		_dropTargetIsChest = false;
		_dragSourceIsBench = false;
		_dragSourceIsChest = false;
		ClearPendingLeftPress();
		ClearVisitLists();
	}
}

// Idempotent: visites + drop cible (pas de drop de l'item ici)
if (_dragging)
{
	// The ghost follows the cursor every frame while a drag is active.
	if (_ghostPanel != null)
		UpdateGhostPosition();
	if (_inventoryVisible)
	{
		var invVis = _inventory;
		if (invVis != null && invVis.IsValid)
		{
			// Right visits are recorded only while the right button is held. Left visits are
			// recorded on every frame of a drag of a stackable item, whatever button is down, so a
			// half stack carried with no button held still collects slots for the next left
			// release.
			if (Input.Down("Attack2"))
				TrackRightDragVisit();
			UpdateDropTargetFromCursor();
			if (CanMultiSlotDistribute(_dragItem))
				TrackLeftDragVisit();
		}
	}
}

// A pending chest or bench press may pass this gate without a valid inventory.
// StartLeftDragFromPending then applies its own per-source checks.
if (_pendingLeftPress && !_dragging && _inventoryVisible && (((_inventory != null && _inventory.IsValid) || _pendingIsBench || _pendingIsChest)))
{
	var delta = Panel.MousePosition - _pendingLeftMousePanel;
	if (delta.Length > InventoryDragThresholdPx)
	{
		StartLeftDragFromPending();
	}
}

StateHasChanged();
}

/// <summary>
/// Mixes visibility, drag flag, slot data hash, tab, slot count, panel mode, dock side and both
/// storage state blobs, so a change in any of them changes the hash. Ghost position is left out
/// because UpdateGhostPosition styles the ghost directly.
/// </summary>
protected override int BuildHash()
{
	return System.HashCode.Combine(
		System.HashCode.Combine(_inventoryVisible, _dragging, _slotDataHash, _activeTab, UiSlotCount, (int)HUDHelper.InventoryEquipmentPanelMode, HUDHelper.InventoryPanelPreferRightDock),
		HUDHelper.ActiveWorkbenchForUi?.StagingBlob ?? "",
		HUDHelper.ActiveChestForUi?.ChestStateBlob ?? "");
}

/// <summary>Grille sac (hors colonne armes).</summary>
private bool ShowInventoryGrid =>
	HUDHelper.InventoryEquipmentPanelMode == HUDHelper.HudInventoryEquipmentMode.Both
	|| HUDHelper.InventoryEquipmentPanelMode == HUDHelper.HudInventoryEquipmentMode.InventoryOnly;

/// <summary>Deux slots armes équipées.</summary>
private bool ShowEquipmentColumn =>
	HUDHelper.InventoryEquipmentPanelMode == HUDHelper.HudInventoryEquipmentMode.Both
	|| HUDHelper.InventoryEquipmentPanelMode == HUDHelper.HudInventoryEquipmentMode.EquipmentOnly;

/// <summary>
/// All four conditions must hold: panel visible, Inventory tab active, chest view flagged open, and
/// the chest reference still valid. The workbench variant below follows the same pattern.
/// </summary>
private bool ShowChestSplit =>
	_inventoryVisible
	&& _activeTab == HudPanelTab.Inventory
	&& HUDHelper.IsChestStorageUiOpen
	&& (HUDHelper.ActiveChestForUi?.IsValid ?? false);

private bool ShowWorkbenchSplit =>
	_inventoryVisible
	&& _activeTab == HudPanelTab.Inventory
	&& HUDHelper.IsWorkbenchStorageUiOpen
	&& (HUDHelper.ActiveWorkbenchForUi?.IsValid ?? false);

/// <summary>Nombre de cases inventaire interactives dans la grille 5×5 (plafonné à 25).</summary>
private int UiSlotCount
{
	// Returns 0 without a valid inventory, so no bag cell is interactive. Otherwise the declared
	// count is clamped to the cap: with a cap of 25, a count of 30 shows 25 cells and logs one
	// warning, while 12 shows 12.
	get
	{
		if (_inventory == null || !_inventory.IsValid)
			return 0;
		var n = _inventory.InventorySlotCount;
		if (n > PlayerInventory.MaxDeclaredInventorySlots && !_warnedInventorySlotCapBeyondGrid)
		{
			_warnedInventorySlotCapBeyondGrid = true;
			Log.Warning($"[HUDInventory] InventorySlotCount={n} > 25 : seuls 25 emplacements sont affichés.");
		}
		return Math.Clamp(n, 0, PlayerInventory.MaxDeclaredInventorySlots);
	}
}
/// <summary>
/// Without an inventory, the weapon, chest and bench lists are filled with empty placeholders, the
/// bag list stays empty and the hash is 0. Otherwise the hash starts from both storage blobs and
/// mixes in each occupied slot. The index offsets 100, 200 and 300 keep weapon, chest and bench
/// positions apart from bag positions, so bag slot 0 and chest slot 0 hash differently.
/// </summary>
private void RefreshSlotData()
	{
		_inventorySlotData.Clear();
		_weaponSlotData.Clear();
		_chestSlotData.Clear();
		_benchSlotData.Clear();

		if (_inventory == null || !_inventory.IsValid)
		{
			for (int i = 0; i < PlayerInventory.EquippedWeaponCount; i++)
				_weaponSlotData.Add(new SlotDisplayData { HasItem = false });
			for (int i = 0; i < WagonChestBuildable.SlotCount; i++)
				_chestSlotData.Add(new SlotDisplayData { HasItem = false });
			for (int i = 0; i < WorkbenchInventoryCodec.SlotCount; i++)
				_benchSlotData.Add(new SlotDisplayData { HasItem = false });
			_slotDataHash = 0;
			return;
		}

		int invSlots = Math.Clamp(_inventory.InventorySlotCount, 0, PlayerInventory.MaxDeclaredInventorySlots);
		int hash = System.HashCode.Combine(HUDHelper.ActiveWorkbenchForUi?.StagingBlob ?? "", HUDHelper.ActiveChestForUi?.ChestStateBlob ?? "");

		for (int i = 0; i < invSlots; i++)
		{
			// Declared slots beyond the actual list length are treated as empty.
			var item = i < _inventory.InventorySlots.Count ? _inventory.InventorySlots[i] : null;
			var data = new SlotDisplayData
			{
				HasItem = item != null && (item.IsWeapon || item.IsAmmo || item.IsResource),
				Name = ItemDisplayName(item),
				ColorHex = ItemColorHex(item),
				IconPath = ItemUiIcons.TryGetIconPathForItem(item)
			};
			_inventorySlotData.Add(data);
			if (item != null)
			{
				hash = System.HashCode.Combine(
					hash,
					item.Weapon?.Id ?? (item.AmmoType?.ToString() ?? item.ResourceId ?? ""),
					item.IsAmmo ? item.AmmoCount : item.ResourceCount,
					i,
					data.IconPath ?? "",
					data.ColorHex ?? ""
				);
			}
		}

		for (int w = 0; w < PlayerInventory.EquippedWeaponCount; w++)
		{
			var wItem = w < _inventory.EquippedWeapons.Length ? _inventory.EquippedWeapons[w] : null;
			var data = new SlotDisplayData
			{
				HasItem = wItem?.Weapon != null,
				Name = wItem?.Weapon?.DisplayName ?? "",
				ColorHex = GameItemCatalog.GetWeaponColorRgba(wItem?.Weapon),
				IconPath = null
			};
			_weaponSlotData.Add(data);
			if (wItem?.Weapon != null)
			{
				hash = System.HashCode.Combine(hash, wItem.Weapon.Id, w + 100, data.ColorHex ?? "");
			}
		}

		// ═══ Coffre (21) ═══
		var activeChest = HUDHelper.ActiveChestForUi;
		if (activeChest != null && activeChest.IsValid)
		{
			for (int i = 0; i < WagonChestBuildable.SlotCount; i++)
			{
				var it = activeChest.GetSlotForUi(i);
				var sd = new SlotDisplayData
				{
					HasItem = it != null && (it.IsAmmo || it.IsResource || it.IsWeapon),
					Name = ItemDisplayName(it),
					ColorHex = ItemColorHex(it),
					IconPath = ItemUiIcons.TryGetIconPathForItem(it)
				};
				_chestSlotData.Add(sd);
				if (it != null)
				{
					// Chest weapons contribute their magazine ammo to the hash, so a change in
					// loaded rounds redraws the chest.
					var cnt = it.IsAmmo ? it.AmmoCount : it.IsResource ? it.ResourceCount : it.IsWeapon ? it.MagazineAmmo : 0;
					hash = System.HashCode.Combine(hash,
						it.ResourceId ?? it.Weapon?.Id ?? "",
						cnt,
						i + 200,
						sd.IconPath ?? "",
						sd.ColorHex ?? ""
					);
				}
			}
		}
		else
		{
			for (int i = 0; i < WagonChestBuildable.SlotCount; i++)
				_chestSlotData.Add(new SlotDisplayData { HasItem = false });
		}

		// ═══ Établi (8) ═══
		var activeBench = HUDHelper.ActiveWorkbenchForUi;
		if (activeBench != null && activeBench.IsValid)
		{
			for (int i = 0; i < WorkbenchInventoryCodec.SlotCount; i++)
			{
				var it = activeBench.GetSlotForUi(i);
				var sd = new SlotDisplayData
				{
					HasItem = it != null && (it.IsAmmo || it.IsResource),
					Name = ItemDisplayName(it),
					ColorHex = ItemColorHex(it),
					IconPath = ItemUiIcons.TryGetIconPathForItem(it)
				};
				_benchSlotData.Add(sd);
				if (it != null)
				{
					hash = System.HashCode.Combine(
						hash,
						it.ResourceId ?? "",
						it.IsAmmo ? it.AmmoCount : it.ResourceCount,
						i + 300,
						sd.IconPath ?? "",
						sd.ColorHex ?? ""
					);
				}
			}
		}
		else
		{
			for (int i = 0; i < WorkbenchInventoryCodec.SlotCount; i++)
				_benchSlotData.Add(new SlotDisplayData { HasItem = false });
		}

		_slotDataHash = hash;
	}

	/// <summary>
	/// Crafting runs through the bench's Rpc; a null id is sent as an empty string.
	/// </summary>
	private void OnCraftWorkbenchRecipe(string recipeId)
	{
		var activeBench = HUDHelper.ActiveWorkbenchForUi;
		if (activeBench != null && activeBench.IsValid)
		{
			activeBench.RpcHostTryCraftById(recipeId ?? "");
		}
	}

	/// <summary>
	/// Label priority: the recipe's own button label, then "Fabriquer : " followed by its display
	/// name, then plain "Fabriquer". A whitespace-only field counts as missing.
	/// </summary>
	private static string GetWorkbenchRecipeButtonLabel(WorkbenchRecipeDto recipe)
	{
		if (!string.IsNullOrWhiteSpace(recipe?.ButtonLabel))
		{
			return recipe.ButtonLabel;
		}
		if (!string.IsNullOrWhiteSpace(recipe?.DisplayName))
		{
			return $"Fabriquer : {recipe.DisplayName}";
		}
		return "Fabriquer";
	}

	/// <summary>
	/// Off the Inventory tab all three maps stay empty, so hit-testing finds no slot.
	/// </summary>
	private void RebuildSlotMap()
	{
		_slotMap.Clear();
		_chestSlotMap.Clear();
		_benchSlotMap.Clear();
		if (_activeTab != HudPanelTab.Inventory)
			return;

		if (_gridContainer?.IsValid ?? false)
		{
			int gridMax = UiSlotCount;
			// Every cell advances the counter, including inactive placeholders, but only the first
			// UiSlotCount cells are mapped. Active cells come first in the grid, so cell (row 2,
			// col 1) maps to 11.
			int visual = 0;
			foreach (var child in _gridContainer.Children)
			{
				if (child?.IsValid != true) continue;
				foreach (var cell in child.Children)
				{
					if (visual < gridMax && cell?.IsValid == true)
						_slotMap[cell] = (visual, false);
					visual++;
				}
			}
		}

		if (_weaponColumnRef?.IsValid ?? false)
		{
			int calibrated = 0;
			foreach (var child in _weaponColumnRef.Children)
			{
				if (child?.IsValid == true)
					_slotMap[child] = (calibrated++, true);
			}
		}

		// Chest cells are mapped only while the chest view flag is set. Here the counter advances
		// only for valid cells and stops at the chest's slot count; the bench block below follows
		// the same pattern.
		if (HUDHelper.IsChestStorageUiOpen && (_chestGridRef?.IsValid ?? false))
		{
			int visual = 0;
			foreach (var child in _chestGridRef.Children)
			{
				if (child?.IsValid != true) continue;
				foreach (var cell in child.Children)
				{
					if (cell?.IsValid == true && visual < WagonChestBuildable.SlotCount)
						_chestSlotMap[cell] = visual++;
				}
			}
		}

		if (HUDHelper.IsWorkbenchStorageUiOpen && (_benchGridRef?.IsValid ?? false))
		{
			int visual = 0;
			foreach (var child in _benchGridRef.Children)
			{
				if (child?.IsValid != true) continue;
				foreach (var cell in child.Children)
				{
					if (cell?.IsValid == true && visual < WorkbenchInventoryCodec.SlotCount)
						_benchSlotMap[cell] = visual++;
				}
			}
		}
	}

	/// <summary>
	/// Searches the local player object and its children. The result is kept until it becomes
	/// invalid, for example after a respawn.
	/// </summary>
	private void FindLocalPlayerInventory()
	{
		if (_inventory != null && _inventory.IsValid)
			return;

		_inventory = null;
		var player = HUDHelper.GetLocalPlayer(Scene);
		if (player != null && player.IsValid)
		{
			_inventory = player.Components.Get<PlayerInventory>(FindMode.InSelf | FindMode.InChildren);
		}
	}

	private void FindWeaponController()
	{
		if (_weaponController != null && _weaponController.IsValid)
			return;

		_weaponController = null;
		var player = HUDHelper.GetLocalPlayer(Scene);
		if (player != null && player.IsValid)
		{
			_weaponController = player.Components.Get<PlayerWeaponController>(FindMode.InSelf | FindMode.InChildren);
		}
	}

	/// <summary>
	/// Leaving for Map during a drag settles a detached stack and drops the drag. A pending press
	/// is cancelled whenever the Inventory tab is left.
	/// </summary>
	private void SetActiveTab(HudPanelTab tab)
	{
		if (tab == HudPanelTab.Map && _dragging)
		{
			ReturnOrphanDragItemToInventory();
			_dragging = false;
			_dragItem = null;
			_dropTargetSlot = -1;
			_dropTargetIsBench = false;
			_dropTargetIsChest = false;
			_dragSourceIsBench = false;
			_dragSourceIsChest = false;
			ClearVisitLists();
		}

		if (tab != HudPanelTab.Inventory)
			ClearPendingLeftPress();

		_activeTab = tab;
	}

	/// <summary>
	/// A non-mouse event counts as a left press, while a mouse event with an empty button is
	/// ignored. During a drag, further presses are swallowed. A right press tries to lift half the
	/// stack; a left press only arms a pending press over an occupied, interactive slot.
	/// </summary>
	private void OnSlotMouseDown(PanelEvent e, int slotIndex, bool isWeaponSlot)
	{
		if (!_inventoryVisible || _inventory == null) return;
		var mpe = e as MousePanelEvent;
		var button = mpe?.Button ?? "";
		if (mpe == null && string.IsNullOrEmpty(button))
			button = "mouseleft";
		if (string.IsNullOrEmpty(button)) return;

		if (_dragging)
		{
			e.StopPropagation();
			return;
		}

		// Clic droit : moitié du stack
		if (button == "mouseright")
		{
			// Propagation is stopped, and the next right release ignored, only when the half-stack
			// drag actually started.
			if (TryBeginHalfStackDrag(slotIndex, isWeaponSlot))
			{
				_ignoreNextRightMouseUp = true;
				e.StopPropagation();
			}
			return;
		}

		// Clic gauche : préparer le drag
		if (button == "mouseleft")
		{
			// The hit test is refreshed first; if the cursor is over no mapped slot, the press is
			// not armed.
			UpdateDropTargetFromCursor();
			if (_dropTargetSlot < 0)
				return;

			// Weapon slot indices skip this range test; the item lookup below bounds them against
			// the equipped array length.
			if (!isWeaponSlot && (slotIndex < 0 || slotIndex >= UiSlotCount))
				return;

			var item = isWeaponSlot
				? (slotIndex < _inventory.EquippedWeapons.Length ? _inventory.EquippedWeapons[slotIndex] : null)
				: (slotIndex < _inventory.InventorySlots.Count ? _inventory.InventorySlots[slotIndex] : null);

			if (item == null) return;

			ClearVisitLists();
			_pendingLeftPress = true;
			_pendingLeftSlot = slotIndex;
			_pendingLeftIsWeapon = isWeaponSlot;
			_pendingIsBench = false;
			_pendingIsChest = false;
			_pendingLeftMousePanel = Panel.MousePosition;
		}
	}

	/// <summary>
	/// Three branches by pending source: chest, bench, then bag or weapon. Each consumes the
	/// pending flag before checking the item, so a slot that emptied meanwhile does not retrigger
	/// every frame. The dragged item is the slot's own object, so DragItemIsOrphan stays false
	/// until that slot changes.
	/// </summary>
	private void StartLeftDragFromPending()
	{
		// The chest branch does not need the player inventory; the bench and bag branches require
		// it.
		if (_pendingIsChest)
		{
			if (!_pendingLeftPress)
				return;

			var chest = HUDHelper.ActiveChestForUi;
			if (chest == null || !chest.IsValid)
				return;

			var fromChest = chest.GetSlotForUi(_pendingLeftSlot);
			_pendingLeftPress = false;
			_pendingIsChest = false;
			if (fromChest == null)
				return;

			ClearVisitLists();
			_dragging = true;
			_dragSourceIsChest = true;
			_dragSourceIsBench = false;
			_dragSourceIsWeapon = false;
			_dragSourceSlot = _pendingLeftSlot;
			_dragItem = fromChest;
			UpdateGhostPosition();
			return;
		}

		if (_pendingIsBench)
		{
			if (!_pendingLeftPress || _inventory == null || !_inventory.IsValid)
				return;

			var bench = HUDHelper.ActiveWorkbenchForUi;
			if (bench == null || !bench.IsValid)
				return;

			var fromBench = bench.GetSlotForUi(_pendingLeftSlot);
			_pendingLeftPress = false;
			_pendingIsBench = false;
			if (fromBench == null)
				return;

			ClearVisitLists();
			_dragging = true;
			_dragSourceIsBench = true;
			_dragSourceIsChest = false;
			_dragSourceIsWeapon = false;
			_dragSourceSlot = _pendingLeftSlot;
			_dragItem = fromBench;
			UpdateGhostPosition();
			return;
		}

		if (!_pendingLeftPress || _inventory == null || !_inventory.IsValid)
			return;

		var fromPlayer = _pendingLeftIsWeapon
			? (_pendingLeftSlot < _inventory.EquippedWeapons.Length ? _inventory.EquippedWeapons[_pendingLeftSlot] : null)
			: (_pendingLeftSlot < _inventory.InventorySlots.Count ? _inventory.InventorySlots[_pendingLeftSlot] : null);

		_pendingLeftPress = false;
		if (fromPlayer == null)
			return;

		ClearVisitLists();
		_dragging = true;
		_dragSourceSlot = _pendingLeftSlot;
		_dragSourceIsWeapon = _pendingLeftIsWeapon;
		_dragSourceIsBench = false;
		_dragSourceIsChest = false;
		_dragItem = fromPlayer;
		UpdateGhostPosition();
	}

	/// <summary>
	/// Only left presses arm a chest drag, and only when the fresh hit test lands on this same
	/// chest cell. An empty chest cell is ignored.
	/// </summary>
	private void OnChestSlotMouseDown(PanelEvent e, int slotIndex)
	{
		if (!_inventoryVisible || !HUDHelper.IsChestStorageUiOpen) return;
		var chest = HUDHelper.ActiveChestForUi;
		if (chest == null || !chest.IsValid)
			return;
		var mpe = e as MousePanelEvent;
		var button = mpe?.Button ?? "";
		if (mpe == null && string.IsNullOrEmpty(button))
			button = "mouseleft";
		if (string.IsNullOrEmpty(button)) return;

		if (_dragging)
		{
			e.StopPropagation();
			return;
		}
		if (button != "mouseleft") return;

		UpdateDropTargetFromCursor();
		if (!_dropTargetIsChest || _dropTargetSlot != slotIndex)
			return;
		if (chest.GetSlotForUi(slotIndex) == null)
			return;

		ClearVisitLists();
		_pendingLeftPress = true;
		_pendingLeftSlot = slotIndex;
		_pendingLeftIsWeapon = false;
		_pendingIsBench = false;
		_pendingIsChest = true;
		_pendingLeftMousePanel = Panel.MousePosition;
	}

	/// <summary>
	/// Same rules as the chest handler, applied to the bench cell under the cursor.
	/// </summary>
	private void OnBenchSlotMouseDown(PanelEvent e, int slotIndex)
	{
		if (!_inventoryVisible || !HUDHelper.IsWorkbenchStorageUiOpen) return;
		var bench = HUDHelper.ActiveWorkbenchForUi;
		if (bench == null || !bench.IsValid)
			return;
		var mpe = e as MousePanelEvent;
		var button = mpe?.Button ?? "";
		if (mpe == null && string.IsNullOrEmpty(button))
			button = "mouseleft";
		if (string.IsNullOrEmpty(button)) return;

		if (_dragging)
		{
			e.StopPropagation();
			return;
		}
		if (button != "mouseleft") return;

		UpdateDropTargetFromCursor();
		if (!_dropTargetIsBench || _dropTargetSlot != slotIndex)
			return;
		if (bench.GetSlotForUi(slotIndex) == null)
			return;

		ClearVisitLists();
		_pendingLeftPress = true;
		_pendingLeftSlot = slotIndex;
		_pendingLeftIsWeapon = false;
		_pendingIsBench = true;
		_pendingIsChest = false;
		_pendingLeftMousePanel = Panel.MousePosition;
	}

	/// <summary>
	/// Only the flags are reset; the stored slot index and weapon flag are overwritten by the next
	/// press.
	/// </summary>
	private void ClearPendingLeftPress()
	{
		_pendingLeftPress = false;
		_pendingIsBench = false;
		_pendingIsChest = false;
	}

	/// <summary>
	/// Consommable : 2ᵉ clic gauche successif sur la même case d'inventaire sans déplacement (&lt; seuil).
	/// </summary>
	/// <returns>True si un consommable a été utilisé (double-clic), auquel cas il ne faut pas lancer le drag synthétique.</returns>
	private bool TryConsumeConsumableDoubleClick()
	{
		// Only bag slots can be consumed; presses from weapon, bench or chest slots never count as
		// consumable clicks.
		if (_pendingIsBench || _pendingIsChest)
			return false;
		if (_pendingLeftIsWeapon || _inventory == null)
			return false;
		if (_pendingLeftSlot < 0 || _pendingLeftSlot >= _inventory.InventorySlots.Count)
			return false;
		var item = _inventory.InventorySlots[_pendingLeftSlot];
		// Clicking a non-resource item disarms any armed click.
		if (item?.IsResource != true)
		{
			_lastConsumableClickSlot = -1;
			return false;
		}

		// The id is normalized once and used for the food lookup, the heal lookup and the consume
		// call. An item may be food, heal, or both.
		var rid = GameItemCatalog.NormalizeResourceId(item.ResourceId);
		var isFood = FoodValueCatalog.TryGetHungerValue(rid, out var hungerRestore);
		var isHeal = HealItemCatalog.TryGet(rid, out var healDef);
		if (!isFood && !isHeal)
		{
			_lastConsumableClickSlot = -1;
			return false;
		}

		// For example, a first click at 10.00 s arms slot 3. A second click on slot 3 at 10.30 s
		// is within 0.35 s and consumes. A second click at 10.40 s instead re-arms slot 3 with the
		// new time.
		var now = Time.Now;
		if (_lastConsumableClickSlot == _pendingLeftSlot
			&& (now - _lastConsumableClickTime) <= ConsumableDoubleClickWindow)
		{
			var player = HUDHelper.GetLocalPlayer(Scene);
			// Hunger and healing are applied only after one unit was really removed from the slot.
			// A failed removal disarms and lets the click proceed as a normal drag.
			if (player != null && player.IsValid && _inventory.TryConsumeOneResourceFromSlot(_pendingLeftSlot, rid))
			{
				// Utiliser la valeur lue AVANT consommation
				if (isFood) player.AddHunger(hungerRestore);
				if (isHeal) player.UseHealItem(healDef);
				_lastConsumableClickSlot = -1;
				return true;
			}

			_lastConsumableClickSlot = -1;
			return false;
		}

		_lastConsumableClickTime = now;
		_lastConsumableClickSlot = _pendingLeftSlot;
		return false;
	}

	/// <summary>
	/// Hover changes refresh the drop target so that mouse-down handlers and drops see the slot
	/// under the cursor.
	/// </summary>
	private void OnSlotMouseOver() => UpdateDropTargetFromCursor();
	private void OnSlotMouseOut() => UpdateDropTargetFromCursor();

	/// <summary>
	/// Centers the ghost on the cursor: a mouse at (400,250) puts its corner at (350,200). The
	/// style is written directly so the ghost moves without a re-render.
	/// </summary>
	private void UpdateGhostPosition()
	{
		if (_ghostPanel == null) return;
		var mouse = Panel.MousePosition;
		GhostLeft = mouse.x - SlotSizePx * 0.5f;
		GhostTop = mouse.y - SlotSizePx * 0.5f;
		_ghostPanel.Style.Left = Length.Pixels(GhostLeft);
		_ghostPanel.Style.Top = Length.Pixels(GhostTop);
	}

	/// <summary>
	/// A right release during a drag deposits single units. A left release with a pending press and
	/// no drag is a click: a consumable double-click is tried first, otherwise a drag is started
	/// and resolved at once against the slot under the cursor. A left release during a drag
	/// finishes the drop.
	/// </summary>
	protected override void OnMouseUp(MousePanelEvent e)
	{
		base.OnMouseUp(e);
		if (!_inventoryVisible) return;

		if (_dragging && _inventory != null && _inventory.IsValid && e.Button == "mouseright")
		{
			FinishRightButtonDragDeposit();
			return;
		}

		if (e.Button == "mouseleft" && _pendingLeftPress && !_dragging && _inventory != null && _inventory.IsValid)
		{
			if (!TryConsumeConsumableDoubleClick())
			{
				StartLeftDragFromPending();
				if (_dragging)
					FinishLeftButtonDragDrop();
			}

			// The pending press is cleared whether or not the click consumed an item.
			ClearPendingLeftPress();
			return;
		}

		if (!_dragging || _inventory == null || !_inventory.IsValid) return;
		if (e.Button != "mouseleft") return;

		FinishLeftButtonDragDrop();
	}

	private void ClearVisitLists()
	{
		_leftDragVisited.Clear();
		_rightDragVisited.Clear();
	}

	/// <summary>
	/// Drags to or from storage never collect visits. Only bag slots below UiSlotCount are
	/// recorded, each once, in first-visit order.
	/// </summary>
	private void TrackLeftDragVisit()
	{
		if (_dragSourceIsBench || _dropTargetIsBench || _dragSourceIsChest || _dropTargetIsChest)
			return;
		if (!CanMultiSlotDistribute(_dragItem))
			return;
		UpdateDropTargetFromCursor();
		if (_dropTargetSlot < 0 || _dropTargetIsWeapon)
			return;
		if (_dropTargetSlot >= UiSlotCount)
			return;
		if (!_leftDragVisited.Contains(_dropTargetSlot))
			_leftDragVisited.Add(_dropTargetSlot);
	}

	private void TrackRightDragVisit()
	{
		if (_dragSourceIsBench || _dropTargetIsBench || _dragSourceIsChest || _dropTargetIsChest)
			return;
		if (!SupportsStackFineOps(_dragItem))
			return;
		UpdateDropTargetFromCursor();
		if (_dropTargetSlot < 0 || _dropTargetIsWeapon)
			return;
		if (_dropTargetSlot >= UiSlotCount)
			return;
		if (!_rightDragVisited.Contains(_dropTargetSlot))
			_rightDragVisited.Add(_dropTargetSlot);
	}

	/// <summary>
	/// Only resources and ammo can be split, dealt one by one or spread over several slots.
	/// </summary>
	private static bool SupportsStackFineOps(InventoryItem item) =>
		item != null && (item.IsResource || item.IsAmmo);

	private static bool CanMultiSlotDistribute(InventoryItem item) =>
		SupportsStackFineOps(item);

	/// <summary>
	/// Anything that is neither resource nor ammo reports as depleted, which is why
	/// ReturnOrphanDragItemToInventory checks IsWeapon first.
	/// </summary>
	private static bool StackDepleted(InventoryItem it)
	{
		if (it == null) return true;
		if (it.IsResource) return it.ResourceCount <= 0;
		if (it.IsAmmo) return it.AmmoCount <= 0;
		return true;
	}

	/// <summary>
	/// Needs a bag stack of at least 2. The slot keeps count / 2 and the cursor carries the rest as
	/// a new detached item: a stack of 7 leaves 3 in the slot and 4 on the cursor.
	/// </summary>
	private bool TryBeginHalfStackDrag(int slotIndex, bool isWeaponSlot)
	{
		if (_inventory == null || isWeaponSlot)
			return false;
		if (slotIndex < 0 || slotIndex >= _inventory.InventorySlots.Count)
			return false;
		var src = _inventory.InventorySlots[slotIndex];
		if (src == null)
			return false;

		ClearVisitLists();

		if (src.IsResource)
		{
			if (src.ResourceCount < 2)
				return false;
			var give = src.ResourceCount / 2;
			var keep = src.ResourceCount - give;
			src.ResourceCount = give;
			if (give <= 0)
				_inventory.InventorySlots[slotIndex] = null;
			_dragItem = InventoryItem.FromResource(src.ResourceId, keep);
			_dragSourceSlot = slotIndex;
			_dragSourceIsWeapon = false;
			_dragging = true;
			UpdateGhostPosition();
			return true;
		}

		if (src.IsAmmo)
		{
			if (src.AmmoCount < 2)
				return false;
			var give = src.AmmoCount / 2;
			var keep = src.AmmoCount - give;
			src.AmmoCount = give;
			if (give <= 0)
				_inventory.InventorySlots[slotIndex] = null;
			// Ammo items are assumed to carry an ammo type here.
			_dragItem = InventoryItem.FromAmmo(src.AmmoType.Value, keep);
			_dragSourceSlot = slotIndex;
			_dragSourceIsWeapon = false;
			_dragging = true;
			UpdateGhostPosition();
			return true;
		}

		return false;
	}

	/// <summary>
	/// True when the dragged object is no longer what its source slot holds, as with half stacks or
	/// a slot changed during the drag. A missing chest or bench, or an out-of-range bag index, also
	/// counts as orphan. Weapon-sourced drags never do, and a bag drag with no inventory or no item
	/// reports false.
	/// </summary>
	private bool DragItemIsOrphan()
	{
		if (_dragSourceIsChest)
		{
			var chest = HUDHelper.ActiveChestForUi;
			if (chest == null || !chest.IsValid || _dragItem == null)
				return true;
			return !ReferenceEquals(chest.GetSlotForUi(_dragSourceSlot), _dragItem);
		}

		if (_dragSourceIsBench)
		{
			var bench = HUDHelper.ActiveWorkbenchForUi;
			if (bench == null || !bench.IsValid || _dragItem == null)
				return true;
			return !ReferenceEquals(bench.GetSlotForUi(_dragSourceSlot), _dragItem);
		}

		if (_dragSourceIsWeapon)
			return false;
		if (_inventory == null || _dragItem == null)
			return false;
		if (_dragSourceSlot < 0 || _dragSourceSlot >= _inventory.InventorySlots.Count)
			return true;
		return !ReferenceEquals(_inventory.InventorySlots[_dragSourceSlot], _dragItem);
	}

	/// <summary>
	/// Reports whether the source slot still holds the dragged object. Unlike DragItemIsOrphan,
	/// every missing case answers false.
	/// </summary>
	private bool SlotItemSameAsDrag()
	{
		if (_dragSourceIsChest)
		{
			var chest = HUDHelper.ActiveChestForUi;
			if (chest == null || !chest.IsValid || _dragItem == null)
				return false;
			return ReferenceEquals(chest.GetSlotForUi(_dragSourceSlot), _dragItem);
		}

		if (_dragSourceIsBench)
		{
			var bench = HUDHelper.ActiveWorkbenchForUi;
			if (bench == null || !bench.IsValid || _dragItem == null)
				return false;
			return ReferenceEquals(bench.GetSlotForUi(_dragSourceSlot), _dragItem);
		}

		if (_dragSourceIsWeapon)
			return false;
		if (_inventory == null || _dragItem == null)
			return false;
		if (_dragSourceSlot < 0 || _dragSourceSlot >= _inventory.InventorySlots.Count)
			return false;
		return ReferenceEquals(_inventory.InventorySlots[_dragSourceSlot], _dragItem);
	}

	/// <summary>
	/// Places exactly one unit into an empty bag slot. It fails on an occupied or out-of-range
	/// slot, an empty stack, or an item that is neither resource nor ammo. For a detached stack of
	/// 4 wood, the slot gets 1 and the cursor keeps 3.
	/// </summary>
	private bool TryDepositOneIntoEmptyInvSlot(int invSlot)
	{
		if (_inventory == null || _dragItem == null)
			return false;
		if (invSlot < 0 || invSlot >= _inventory.InventorySlots.Count)
			return false;
		if (_inventory.InventorySlots[invSlot] != null)
			return false;

		if (_dragItem.IsResource)
		{
			if (_dragItem.ResourceCount <= 0)
				return false;
			var rid = _dragItem.ResourceId;
			var sameSrc = !_dragSourceIsWeapon
				&& !_dragSourceIsBench
				&& !_dragSourceIsChest
				&& _dragSourceSlot >= 0
				&& _dragSourceSlot < _inventory.InventorySlots.Count
				&& ReferenceEquals(_inventory.InventorySlots[_dragSourceSlot], _dragItem);
			if (sameSrc)
			{
				var src = _inventory.InventorySlots[_dragSourceSlot];
				if (src == null || src.ResourceCount <= 0)
					return false;
				// src is the same object as _dragItem here, so the carried count drops with it,
				// and the source slot is cleared at zero.
				src.ResourceCount--;
				_inventory.InventorySlots[invSlot] = InventoryItem.FromResource(rid, 1);
				if (src.ResourceCount <= 0)
					_inventory.InventorySlots[_dragSourceSlot] = null;
			}
			else
			{
				_dragItem.ResourceCount--;
				_inventory.InventorySlots[invSlot] = InventoryItem.FromResource(rid, 1);
			}
			return true;
		}

		if (_dragItem.IsAmmo)
		{
			if (_dragItem.AmmoCount <= 0)
				return false;
			var at = _dragItem.AmmoType.Value;
			var sameSrc = !_dragSourceIsWeapon
				&& !_dragSourceIsBench
				&& !_dragSourceIsChest
				&& _dragSourceSlot >= 0
				&& _dragSourceSlot < _inventory.InventorySlots.Count
				&& ReferenceEquals(_inventory.InventorySlots[_dragSourceSlot], _dragItem);
			if (sameSrc)
			{
				var src = _inventory.InventorySlots[_dragSourceSlot];
				if (src == null || src.AmmoCount <= 0)
					return false;
				src.AmmoCount--;
				_inventory.InventorySlots[invSlot] = InventoryItem.FromAmmo(at, 1);
				if (src.AmmoCount <= 0)
					_inventory.InventorySlots[_dragSourceSlot] = null;
			}
			else
			{
				_dragItem.AmmoCount--;
				_inventory.InventorySlots[invSlot] = InventoryItem.FromAmmo(at, 1);
			}
			return true;
		}

		return false;
	}

	/// <summary>Drop unités par slot visité unique jusqu’à épuisement ou absence de slot vide disponible.</summary>
	private void FinishRightButtonDragDeposit()
	{
		// Drags from storage are never dealt out unit by unit.
		if (_dragSourceIsBench || _dragSourceIsChest)
			return;
		// The first right release after a half-stack press only clears this flag, leaving the
		// stack on the cursor.
		if (_ignoreNextRightMouseUp)
		{
			_ignoreNextRightMouseUp = false;
			return;
		}
		if (_dragItem == null || !SupportsStackFineOps(_dragItem))
			return;

		UpdateDropTargetFromCursor();

		// For example, visits [4,7,4,9] with slot 7 occupied become [4,7,9]: slot 4 gets one unit,
		// 7 is skipped, 9 gets one. The loop stops early once the stack runs out.
		var ordered = OrderedDistinctInventorySlots(_rightDragVisited);
		var deposited = false;
		foreach (var slot in ordered)
		{
			if (slot < 0 || slot >= UiSlotCount || slot >= _inventory.InventorySlots.Count)
				continue;
			if (_inventory.InventorySlots[slot] != null)
				continue;
			if (!TryDepositOneIntoEmptyInvSlot(slot))
				break;
			deposited = true;
			if (StackDepleted(_dragItem))
				break;
		}

		// When no visited slot took a unit, as with a right click made without moving, one unit
		// goes into the empty bag slot under the cursor if there is one.
		if (!deposited && _dropTargetSlot >= 0 && !_dropTargetIsWeapon && !_dropTargetIsBench && !_dropTargetIsChest)
			TryDepositOneIntoEmptyInvSlot(_dropTargetSlot);

		// An empty stack ends the drag. Otherwise the right list is cleared so the next right
		// sweep starts fresh while the rest stays on the cursor.
		if (StackDepleted(_dragItem))
		{
			EndDragSession();
			return;
		}

		_rightDragVisited.Clear();
	}

	/// <summary>Dépôt carburant train : lâcher un item accepté sur la zone 3D <see cref="TrainNoseFuelDropZone"/> (ex. <c>Hold_area</c>).</summary>
	private bool TryDepositFuelItemOnTrainNoseWorldDrop()
	{
		// Applies only to a bag-sourced resource drag while the train hold view is open, with an
		// id matching the tank's accepted resource case-insensitively.
		if (!_dragging || _inventory == null || _dragSourceIsWeapon || _dragSourceIsBench || _dragSourceIsChest)
			return false;
		if (!HUDHelper.IsTrainHoldUiOpen)
			return false;
		var tank = HUDHelper.ActiveFuelTankForUi;
		if (tank == null || !tank.IsValid)
			return false;
		if (_dragItem is not { IsResource: true })
			return false;
		if (!string.Equals(_dragItem.ResourceId, tank.AcceptedResourceId, StringComparison.OrdinalIgnoreCase))
			return false;

		var player = HUDHelper.GetLocalPlayer(Scene);
		if (player == null || !player.IsValid)
			return false;
		// Uses the first enabled main camera and casts up to 4000 units through the mouse,
		// skipping the player's own hierarchy and objects tagged weapon_pass. The hit must sit on
		// a nose drop zone that resolves to the very tank the UI has open.
		var cam = Scene?.GetAllComponents<CameraComponent>().FirstOrDefault(x => x != null && x.IsValid && x.Enabled && x.IsMainCamera);
		if (cam == null)
			return false;
		var ray = cam.ScreenPixelToRay(Mouse.Position);
		var tr = Scene.Trace.Ray(ray, 4000f)
			.IgnoreGameObjectHierarchy(player.GameObject)
			.WithoutTags("weapon_pass")
			.Run();
		if (!tr.Hit || tr.GameObject == null || !tr.GameObject.IsValid)
			return false;

		var nose = TrainNoseFuelDropZone.FindOnHierarchy(tr.GameObject);
		if (nose == null)
			return false;
		var target = nose.ResolveFuelTank();
		if (target == null || !target.IsValid || !ReferenceEquals(target, tank))
			return false;

		// The deposit is made by slot index, not from the dragged object; a detached dragged stack is
		// first placed in an empty bag slot. Once the tank is hit, this returns true and no world
		// drop follows.
		var depositSlot = _dragSourceSlot;
		if (DragItemIsOrphan())
		{
			// A detached stack goes into the first empty bag slot. With no empty slot this returns
			// false and the caller falls back to a world drop.
			depositSlot = _inventory.InventorySlots.IndexOf(null);
			if (depositSlot < 0)
				return false;
			_inventory.InventorySlots[depositSlot] = _dragItem;
			_dragItem = null;
		}
		tank.TryDepositFromLocalPlayerInventorySlot(depositSlot);
		return true;
	}

	/// <summary>
	/// Resolution order: even spread over visited slots, then chest source, bench source, drops
	/// onto the chest, drops onto the bench, bag and weapon slot cases, and finally the fuel tank
	/// or the world. Every path ends the drag session except a detached stack that is still carried
	/// after merging.
	/// </summary>
	private void FinishLeftButtonDragDrop()
	{
		if (!_dragging || _inventory == null)
			return;

		if (!_dragSourceIsBench && !_dragSourceIsChest && CanMultiSlotDistribute(_dragItem))
		{
			var emptyOrdered = GetEmptyVisitedOrdered(_leftDragVisited);
			// At least two empty visited slots are needed; with one or none the drop falls through
			// to the ordinary single-slot rules.
			if (emptyOrdered.Count >= 2 && DistributeEquitablyAcrossEmptySlots(emptyOrdered))
			{
				EndDragSession();
				return;
			}
		}

		// The target is captured and then cleared, so later code works from these locals rather
		// than from the live fields.
		UpdateDropTargetFromCursor();
		var fromChest = _dragSourceIsChest;
		var toChest = _dropTargetIsChest;
		var fromBench = _dragSourceIsBench;
		var toBench = _dropTargetIsBench;
		var targetSlot = _dropTargetSlot;
		var targetIsWeapon = _dropTargetIsWeapon;
		_dropTargetSlot = -1;
		_dropTargetIsBench = false;
		_dropTargetIsChest = false;

		var chestUi = HUDHelper.ActiveChestForUi;
		var benchUi = HUDHelper.ActiveWorkbenchForUi;

		if (fromChest)
		{
			if (chestUi != null && chestUi.IsValid)
			{
				// Chest to chest moves only between different cells.
				if (toChest && targetSlot >= 0)
				{
					if (_dragSourceSlot != targetSlot)
						chestUi.RpcHostChestInternalMove(_dragSourceSlot, targetSlot);
				}
				else if (!toChest && !targetIsWeapon && targetSlot >= 0 && targetSlot < _inventory.InventorySlots.Count)
				{
					// Chest to bag: an empty bag slot receives the item, and a non-weapon occupant
					// is swapped. A weapon occupant, a weapon slot, or a drop outside every grid
					// leaves the item in the chest and just ends the drag.
					var bagTarget = _inventory.InventorySlots[targetSlot];
					var fromManifest = chestUi.GetSlotForUi(_dragSourceSlot);
					if (bagTarget == null)
						chestUi.RpcHostChestToPlayerInv(_dragSourceSlot, targetSlot);
					else if (fromManifest != null && !bagTarget.IsWeapon)
						chestUi.RpcHostSwapChestAndPlayerInv(_dragSourceSlot, targetSlot);
				}
			}

			EndDragSession();
			return;
		}

		if (fromBench)
		{
			if (benchUi != null && benchUi.IsValid)
			{
				if (toBench && targetSlot >= 0)
				{
					if (_dragSourceSlot != targetSlot)
						benchUi.RpcHostBenchInternalMove(_dragSourceSlot, targetSlot);
				}
				else if (!toBench && !targetIsWeapon && targetSlot >= 0 && targetSlot < _inventory.InventorySlots.Count)
				{
					var bagTarget = _inventory.InventorySlots[targetSlot];
					var fromManifest = benchUi.GetSlotForUi(_dragSourceSlot);
					if (bagTarget == null)
						benchUi.RpcHostBenchToPlayerInv(_dragSourceSlot, targetSlot);
					else if (fromManifest != null && !bagTarget.IsWeapon)
						benchUi.RpcHostSwapBenchAndPlayerInv(_dragSourceSlot, targetSlot);
				}
			}

			EndDragSession();
			return;
		}

		// Bag to chest requires a bag-sourced item still in its slot, because the Rpc moves by
		// slot index. A detached half stack skips this and is returned to the bag below.
		if (toChest && !fromChest && chestUi != null && chestUi.IsValid && targetSlot >= 0 && _dragItem != null && !_dragSourceIsWeapon && !DragItemIsOrphan())
		{
			var manifest = chestUi.GetSlotForUi(targetSlot);
			if (manifest == null)
				chestUi.RpcHostPlayerInvToChest(_dragSourceSlot, targetSlot);
			else
				chestUi.RpcHostSwapChestAndPlayerInv(targetSlot, _dragSourceSlot);
			EndDragSession();
			return;
		}

		// The bench takes no weapons and no detached stacks, matching the bench cells that draw
		// only ammo and resources.
		if (toBench && benchUi != null && benchUi.IsValid && targetSlot >= 0)
		{
			var it = _dragItem;
			if (it != null && !it.IsWeapon && !DragItemIsOrphan())
			{
				if (benchUi.GetSlotForUi(targetSlot) == null)
					benchUi.RpcHostPlayerInvToBench(_dragSourceSlot, targetSlot);
				else
					benchUi.RpcHostSwapBenchAndPlayerInv(targetSlot, _dragSourceSlot);
				EndDragSession();
				return;
			}
		}

		if (targetSlot >= 0)
		{
			// A storage target that none of the branches above accepted returns any detached stack
			// to the bag.
			if (toChest || toBench)
			{
				ReturnOrphanDragItemToInventory();
				EndDragSession();
				return;
			}

			// Equipped weapons are swapped locally, then the host is told about the controller's
			// current slot.
			if (_dragSourceIsWeapon && targetIsWeapon)
			{
				if (_dragSourceSlot != targetSlot)
				{
					var srcItem = _inventory.EquippedWeapons[_dragSourceSlot];
					var tgtItem = _inventory.EquippedWeapons[targetSlot];
					_inventory.EquippedWeapons[_dragSourceSlot] = tgtItem;
					_inventory.EquippedWeapons[targetSlot] = srcItem;

					NotifyHostWeaponChange(_weaponController?.CurrentSlot ?? 0);
				}
			}
			else if (_dragSourceIsWeapon && !targetIsWeapon)
			{
				// After moving the weapon into the bag, the emptied equipment slot is reported so
				// the host updates the held weapon.
				_inventory.MoveToInventorySlot(_dragSourceSlot, targetSlot);
				NotifyHostWeaponChange(_dragSourceSlot);
			}
			else if (!_dragSourceIsWeapon && targetIsWeapon && (_dragItem?.IsWeapon ?? false) && !DragItemIsOrphan())
			{
				var weaponName = _dragItem.Weapon?.DisplayName ?? "?";
				Log.Info($"[HUDInventory] MoveToWeaponSlot inv={_dragSourceSlot} weapon={targetSlot} ({weaponName})");
				_inventory.MoveToWeaponSlot(_dragSourceSlot, targetSlot);
				_weaponController?.SetActiveSlot(targetSlot);
				NotifyHostWeaponChange(targetSlot);
			}
			else if (!_dragSourceIsWeapon && !targetIsWeapon)
			{
				if (DragItemIsOrphan())
				{
					// A detached stack is merged, placed or swapped into the target. If something
					// is still carried afterwards (a partial merge or a swapped-out item), the
					// drag stays open as a source-less detached stack. Carrying 40 onto 80 with a
					// limit of 100 leaves 20 on the cursor.
					TryMergeOrphanOntoInventorySlot(targetSlot);
					if (_dragItem != null)
					{
						_dragSourceSlot = -1;
						_dragSourceIsWeapon = false;
						_dragSourceIsBench = false;
						_dragSourceIsChest = false;
						ClearVisitLists();
						return;
					}
				}
				else
				{
					_inventory.MoveItem(_dragSourceSlot, targetSlot);
				}
			}
			else
			{
				// A detached stack dropped on an equipment slot goes back to the bag.
				ReturnOrphanDragItemToInventory();
			}
		}
		else
		{
			// A release outside every slot tries the train tank first, then a world drop.
			if (!TryDepositFuelItemOnTrainNoseWorldDrop())
				TryDropToWorld();
		}

		EndDragSession();
	}

	/// <summary>
	/// Repositionne l'orphelin sur un slot cible (clic). Fusion si même type/id ; sinon swap avec l'item du slot.
	/// </summary>
	private bool TryMergeOrphanOntoInventorySlot(int targetSlot)
	{
		if (_inventory == null || _dragItem == null)
			return false;
		if (targetSlot < 0 || targetSlot >= _inventory.InventorySlots.Count)
			return false;
		// An empty target simply takes the carried item.
		var dst = _inventory.InventorySlots[targetSlot];
		if (dst == null)
		{
			_inventory.InventorySlots[targetSlot] = _dragItem;
			_dragItem = null;
			return true;
		}
		if (_dragItem.IsResource && dst.IsResource
			&& string.Equals(_dragItem.ResourceId, dst.ResourceId, System.StringComparison.Ordinal))
		{
			// int.MaxValue means no limit, so the whole stack is added. With a limit of 100, a
			// target of 80 and 40 carried, 20 are added and 20 remain. A full target returns false
			// and leaves the carried stack unchanged.
			var max = ResourceStackLimits.GetMaxStack(dst.ResourceId);
			var room = max == int.MaxValue ? _dragItem.ResourceCount : Math.Max(0, max - dst.ResourceCount);
			var add = max == int.MaxValue ? _dragItem.ResourceCount : Math.Min(room, _dragItem.ResourceCount);
			if (add <= 0)
				return false;
			dst.ResourceCount += add;
			_dragItem.ResourceCount -= add;
			if (_dragItem.ResourceCount <= 0)
				_dragItem = null;
			return true;
		}
		// Ammo of the same type merges without any limit.
		if (_dragItem.IsAmmo && dst.IsAmmo && _dragItem.AmmoType == dst.AmmoType)
		{
			dst.AmmoCount += _dragItem.AmmoCount;
			_dragItem = null;
			return true;
		}
		// Anything else swaps: the slot takes the carried item and its previous occupant goes onto
		// the cursor.
		_inventory.InventorySlots[targetSlot] = _dragItem;
		_dragItem = dst;
		return true;
	}

	/// <summary>
	/// Keeps the first occurrence of each value in order: [3,5,3,1] becomes [3,5,1].
	/// </summary>
	private static List<int> OrderedDistinctInventorySlots(IEnumerable<int> raw)
	{
		var seen = new HashSet<int>();
		var ordered = new List<int>();
		foreach (var s in raw)
		{
			if (seen.Add(s))
				ordered.Add(s);
		}
		return ordered;
	}

	/// <summary>
	/// Only bag slots that are in range, interactive and empty are returned, in visit order. The
	/// source slot still holding the dragged item is therefore never included.
	/// </summary>
	private List<int> GetEmptyVisitedOrdered(IEnumerable<int> visited)
	{
		var empty = new List<int>();
		if (_inventory == null)
			return empty;
		foreach (var raw in OrderedDistinctInventorySlots(visited))
		{
			if (raw < 0 || raw >= UiSlotCount || raw >= _inventory.InventorySlots.Count)
				continue;
			if (_inventory.InventorySlots[raw] == null)
				empty.Add(raw);
		}

		return empty;
	}

	/// <summary>
	/// Source index and weapon flag are left as they are; the next drag start overwrites them.
	/// </summary>
	private void EndDragSession()
	{
		_dragging = false;
		_dragItem = null;
		_dropTargetSlot = -1;
		_dropTargetIsBench = false;
		_dropTargetIsChest = false;
		_dragSourceIsBench = false;
		_dragSourceIsChest = false;
		ClearPendingLeftPress();
		ClearVisitLists();
	}

	/// <summary>
	/// A bag-sourced dragged item held by no slot is put back into the inventory, or dropped into the
	/// world when there is no room.
	/// </summary>
	private void ReturnOrphanDragItemToInventory()
	{
		// Acts only on a detached bag-sourced item during a drag. An emptied non-weapon stack is
		// discarded. A failed TryAddItem falls back to a world drop, and the carried reference is
		// cleared either way.
		if (!_dragging || _dragItem == null || _inventory == null || !_inventory.IsValid)
			return;
		if (_dragSourceIsBench || _dragSourceIsChest || !DragItemIsOrphan())
			return;
		if (!_dragItem.IsWeapon && StackDepleted(_dragItem))
			return;
		if (!_inventory.TryAddItem(_dragItem))
			TryDropToWorld();
		_dragItem = null;
	}

	/// <summary>Répartition équitable sur les slots vides visités ; le reste retourne à la source.</summary>
	private bool DistributeEquitablyAcrossEmptySlots(List<int> emptySlots)
	{
		if (_dragItem == null || _inventory == null || emptySlots.Count < 2)
			return false;

		int total;
		string resId = null;
		global::AmmoType? ammoType = null;

		if (_dragItem.IsResource)
		{
			total = _dragItem.ResourceCount;
			resId = _dragItem.ResourceId;
		}
		else if (_dragItem.IsAmmo)
		{
			total = _dragItem.AmmoCount;
			ammoType = _dragItem.AmmoType;
		}
		else
		{
			return false;
		}

		if (total <= 0)
			return false;

		// Read before any slot is written, since clearing the source below would change the
		// answer.
		var sameAsSource = SlotItemSameAsDrag();
		var maxPerSlot = _dragItem.IsResource
			? ResourceStackLimits.GetMaxStack(resId)
			: int.MaxValue;
		var E = emptySlots.Count;
		// The limit times slot count is computed in long so large limits cannot overflow int.
		long capacity = maxPerSlot == int.MaxValue
			? total
			: (long)maxPerSlot * E;
		var sendAlloc = (int)Math.Min(total, capacity);

		// Units are dealt one at a time, round robin, skipping full slots. 10 units over 3 slots
		// with a limit of 100 gives 4,3,3, the extra unit going to the earliest visit. With a
		// limit of 3, capacity is 9, so each slot gets 3 and 1 remains.
		var alloc = new int[E];
		var remainingToAlloc = sendAlloc;
		while (remainingToAlloc > 0)
		{
			var progressed = false;
			for (var k = 0; k < E && remainingToAlloc > 0; k++)
			{
				if (maxPerSlot != int.MaxValue && alloc[k] >= maxPerSlot)
					continue;
				alloc[k]++;
				remainingToAlloc--;
				progressed = true;
			}

			if (!progressed)
				break;
		}

		var placedSum = 0;
		for (var k = 0; k < E; k++)
			placedSum += alloc[k];

		var keep = total - placedSum;

		// The source slot is cleared before placing, so the remainder can go back into it
		// afterwards.
		if (sameAsSource && _dragSourceSlot >= 0 && _dragSourceSlot < _inventory.InventorySlots.Count)
			_inventory.InventorySlots[_dragSourceSlot] = null;

		for (var k = 0; k < E; k++)
		{
			if (alloc[k] <= 0)
				continue;
			var targetSlot = emptySlots[k];
			if (_dragItem.IsResource)
				_inventory.InventorySlots[targetSlot] = InventoryItem.FromResource(resId, alloc[k]);
			else
				_inventory.InventorySlots[targetSlot] = InventoryItem.FromAmmo(ammoType.Value, alloc[k]);
		}

		// The remainder returns to the source slot when that slot still belongs to this drag and
		// is empty. Otherwise it goes through TryAddItem, and a warning is logged if no room is
		// found.
		if (keep > 0)
		{
			if (sameAsSource && _dragSourceSlot >= 0 && _dragSourceSlot < _inventory.InventorySlots.Count
				&& _inventory.InventorySlots[_dragSourceSlot] == null)
			{
				if (_dragItem.IsResource)
					_inventory.InventorySlots[_dragSourceSlot] = InventoryItem.FromResource(resId, keep);
				else
					_inventory.InventorySlots[_dragSourceSlot] = InventoryItem.FromAmmo(ammoType.Value, keep);
			}
			else
			{
				var restore = _dragItem.IsResource
					? InventoryItem.FromResource(resId, keep)
					: InventoryItem.FromAmmo(ammoType.Value, keep);
				if (!_inventory.TryAddItem(restore))
					Log.Warning("[HUDInventory] Impossible de replacer le reste après répartition équitable.");
			}
		}

		_dragItem = null;
		return true;
	}

	/// <summary>
	/// Storage-sourced drags are never dropped into the world. The item is encoded first, and an
	/// encoding failure stops the drop before any slot changes. An item still in its slot is
	/// removed through RemoveSlotForDrop, whose failure aborts the drop.
	/// </summary>
	private void TryDropToWorld()
	{
		if (_dragSourceIsBench || _dragSourceIsChest)
			return;
		if (_dragItem == null || _inventory == null) return;

		if (!global::ItemDropRpc.TryEncode(_dragItem, out var kind, out var id,
				out var resCount, out var ammoCount, out var ammoType,
				out var magAmmo, out var secExtra))
			return;

		bool orphanWorldDrop = DragItemIsOrphan();
		if (!orphanWorldDrop && !_inventory.RemoveSlotForDrop(_dragSourceSlot, _dragSourceIsWeapon, out _))
			return;

		var player = HUDHelper.GetLocalPlayer(Scene);
		if (player != null && player.IsValid)
		{
			// The host, or a game with networking inactive, spawns a clone locally. A client sends
			// the encoded fields to the host instead.
			if (!Networking.IsActive || Networking.IsHost)
				WorldPickupSpawner.SpawnInFrontOfPlayer(player, _dragItem.Clone(), 55f, 12f);
			else
				global::ItemDropRpc.HostSpawnDroppedPickup(kind, id, resCount, ammoCount, ammoType, magAmmo, secExtra);
		}

		// Only a detached item is cleared here; for slot-held items, EndDragSession clears the
		// reference.
		if (orphanWorldDrop)
			_dragItem = null;
		if (_dragSourceIsWeapon)
			NotifyHostWeaponChange(_dragSourceSlot);
	}

	/// <summary>
	/// Maps are rebuilt on every call, then the bag and weapon map, the chest map and the bench map
	/// are checked in turn. The first cell whose box contains the mouse (edges included) wins. With
	/// no hit, the target becomes -1.
	/// </summary>
	private void UpdateDropTargetFromCursor()
	{
		var mousePos = Panel?.MousePosition ?? Vector2.Zero;
		RebuildSlotMap();

		foreach (var kv in _slotMap)
		{
			if (kv.Key?.IsValid != true)
				continue;

			var rect = kv.Key.Box.Rect;
			if (mousePos.x < rect.Left || mousePos.x > rect.Right ||
				mousePos.y < rect.Top || mousePos.y > rect.Bottom)
				continue;

			_dropTargetSlot = kv.Value.slotIndex;
			_dropTargetIsWeapon = kv.Value.isWeapon;
			_dropTargetIsBench = false;
			_dropTargetIsChest = false;
			return;
		}

		foreach (var kv in _chestSlotMap)
		{
			if (kv.Key?.IsValid != true) continue;
			var rect = kv.Key.Box.Rect;
			if (mousePos.x < rect.Left || mousePos.x > rect.Right ||
				mousePos.y < rect.Top || mousePos.y > rect.Bottom)
				continue;

			_dropTargetSlot = kv.Value;
			_dropTargetIsWeapon = false;
			_dropTargetIsBench = false;
			_dropTargetIsChest = true;
			return;
		}

		foreach (var kv in _benchSlotMap)
		{
			if (kv.Key?.IsValid != true) continue;
			var rect = kv.Key.Box.Rect;
			if (mousePos.x < rect.Left || mousePos.x > rect.Right ||
				mousePos.y < rect.Top || mousePos.y > rect.Bottom)
				continue;

			_dropTargetSlot = kv.Value;
			_dropTargetIsWeapon = false;
			_dropTargetIsBench = true;
			_dropTargetIsChest = false;
			return;
		}

		_dropTargetSlot = -1;
		_dropTargetIsBench = false;
		_dropTargetIsChest = false;
	}

	/// <summary>
	/// Sends the weapon id now held by the slot, or an empty string when the slot is empty. The
	/// host spawns directly and a connected client asks the host through an Rpc; a slot index out
	/// of range does nothing.
	/// </summary>
	private void NotifyHostWeaponChange(int slot)
	{
		if (_inventory == null) return;
		if (slot < 0 || slot >= _inventory.EquippedWeapons.Length) return;

		var wdef  = _inventory.EquippedWeapons[slot];
		var wpnId = wdef?.Weapon?.Id ?? "";

		if (Networking.IsHost)
		{
			// L'hôte appelle directement
			_weaponController?.HostSpawnWeaponInternal(wpnId);
		}
		else if (Connection.Local != null)
		{
			Log.Info($"[HUDInventory] CLIENT appelle HostSpawnWeapon({wpnId})");
			global::WeaponSpawnRpc.HostSpawnWeapon(wpnId);
		}
	}

	private static string ItemDisplayName(InventoryItem item)
	{
		if (item == null) return "";
		if (item.IsWeapon) return item.Weapon?.DisplayName ?? "";
		// Stack names include the count, for example 12 of a resource shows as its display name
		// followed by " x12".
		if (item.IsAmmo) return $"{GameItemCatalog.GetAmmoTypeDisplayName(item.AmmoType!.Value)} x{item.AmmoCount}";
		if (item.IsResource) return $"{GameItemCatalog.GetDisplayName(item.ResourceId)} x{item.ResourceCount}";
		return "";
	}

	private static string ItemColorHex(InventoryItem item)
	{
		// Empty slots and unknown kinds get the same grey.
		if (item == null) return "rgba(128,128,128,1)";
		if (item.IsWeapon) return GameItemCatalog.GetWeaponColorRgba(item.Weapon);
		if (item.IsAmmo) return GameItemCatalog.GetAmmoTypeColorRgba(item.AmmoType!.Value);
		if (item.IsResource) return GameItemCatalog.GetUiColorRgba(item.ResourceId);
		return "rgba(128,128,128,1)";
	}
}

/*
 * Train station window whose open state, train presence and label are pulled each update from
 * TrainStationUIManager and the scene's GameManager. It shows a preview with the active train's
 * name when the active terminal's parking zone contains that train. When no train exists it shows
 * a spawn button, and otherwise only a no-train message. Redraws are requested only when a hash of
 * the four displayed values changes. Spawning calls the terminal directly offline, or sends an RPC
 * with the terminal's position when networking is active.
 */
using System;
using Sandbox;
using Sandbox.UI;

namespace Sandbox.UI;

public class TrainStationPanel : PanelComponent, IUpdateSubscriber
{
	private string _trainLabel = "";

	private bool _open;
	private bool _trainInZone;
	private bool _noTrainInWorld;

	/// <summary>
	/// Hash of the displayed values at the last redraw request; it starts at 0, so the first update
	/// redraws unless the hash happens to be 0.
	/// </summary>
	private int _lastUiHash;

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenElement(0, "root");
		__builder.AddAttribute(1, "class", "train-station-panel");
		// Pointer events are turned off while closed, so the hidden panel does not take mouse
		// input.
		__builder.AddAttribute(2, "style", "pointer-events: " + (_open ? "all" : "none"));
		__builder.OpenElement(3, "div");
		__builder.AddAttribute(4, "class", "train-station-backdrop");
		__builder.AddAttribute(5, "style", "display: " + (_open ? "flex" : "none"));
		__builder.OpenElement(6, "div");
		__builder.AddAttribute(7, "class", "train-station-window");
		__builder.OpenElement(8, "div");
		__builder.AddAttribute(9, "class", "train-station-top");
		__builder.OpenElement(10, "button");
		__builder.AddAttribute(11, "class", "train-station-btn");
		__builder.AddAttribute(12, "onclick", (Action)OnChangeTrainStub);
		__builder.AddContent(13, "Changer train");
		__builder.CloseElement();
		__builder.AddMarkupContent(14, "\r\n\t\t\t\t");
		__builder.OpenElement(15, "button");
		__builder.AddAttribute(16, "class", "train-station-btn");
		__builder.AddAttribute(17, "onclick", (Action)OnModifyTrainStub);
		__builder.AddContent(18, "Modifier train");
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(19, "\r\n\t\t\t");
		__builder.OpenElement(20, "div");
		__builder.AddAttribute(21, "class", "train-station-body");
		if (_trainInZone)
		{
			__builder.OpenElement(22, "div");
			__builder.AddAttribute(23, "class", "train-station-preview");
			__builder.AddMarkupContent(24, "<div class=\"train-station-preview-title\">Train d’équipe</div>\r\n\t\t\t\t\t\t");
			__builder.OpenElement(25, "div");
			__builder.AddAttribute(26, "class", "train-station-preview-placeholder");
			__builder.AddContent(27, _trainLabel);
			__builder.CloseElement();
			__builder.CloseElement();
		}
		else
		{
			__builder.AddMarkupContent(28, "<div class=\"train-station-no-train\">Pas de train détecté</div>");
			if (_noTrainInWorld)
			{
				__builder.OpenElement(29, "button");
				__builder.AddAttribute(30, "class", "train-station-btn train-station-spawn");
				__builder.AddAttribute(31, "onclick", (Action)OnSpawnClicked);
				__builder.AddMarkupContent(32, "Faire apparaître le train");
				__builder.CloseElement();
			}
		}
		__builder.CloseElement();
		__builder.AddMarkupContent(33, "\r\n\t\t\t");
		__builder.OpenElement(34, "button");
		__builder.AddAttribute(35, "class", "train-station-close");
		__builder.AddAttribute(36, "onclick", (Action)Close);
		__builder.AddContent(37, "Fermer");
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.CloseElement();
	}

	protected override int BuildHash() => HashCode.Combine(_open, _trainInZone, _noTrainInWorld, _trainLabel);

	protected override void OnUpdate()
	{
		_open = TrainStationUIManager.IsOpen;
		var trainRoot = GameManager.FindInScene(Scene)?.GetActiveTrainRoot();
		_noTrainInWorld = trainRoot == null;
		var terminal = TrainStationUIManager.ActiveTerminal;
		// Counts as in zone only with a live terminal whose parking zone exists and contains the
		// train root; a missing terminal or zone means not in zone.
		_trainInZone = trainRoot != null && terminal != null && terminal.IsValid && terminal.ParkingZone != null
			&& terminal.ParkingZone.ContainsTrainRoot(trainRoot);
		// The label is empty when there is no train or the train object is no longer valid.
		_trainLabel = trainRoot != null && trainRoot.IsValid ? trainRoot.Name : "";
		// Uses the same fields as BuildHash; comparing here avoids calling StateHasChanged on
		// every frame.
		var h = HashCode.Combine(_open, _trainInZone, _noTrainInWorld, _trainLabel);
		if (h != _lastUiHash)
		{
			_lastUiHash = h;
			StateHasChanged();
		}
	}

	private void Close()
	{
		TrainStationUIManager.Close();
	}

	private void OnChangeTrainStub()
	{
		Log.Info("[TrainStation] Changer train (à venir)");
	}

	private void OnModifyTrainStub()
	{
		Log.Info("[TrainStation] Modifier train (à venir)");
	}

	private void OnSpawnClicked()
	{
		var terminal = TrainStationUIManager.ActiveTerminal;
		if (terminal == null || !terminal.IsValid)
			return;
		var gm = GameManager.FindInScene(Scene);
		// Re-checked at click time rather than trusting the last drawn state: nothing spawns
		// without a GameManager or while a train already exists.
		if (gm == null || gm.GetActiveTrainRoot() != null)
			return;
		// Offline the terminal spawns the train itself; in a network session the request goes
		// through the RPC with the terminal's world position.
		if (!Networking.IsActive)
			terminal.HostPerformSpawnTrain(gm);
		else
			TrainStationSpawnRpc.HostSpawnTrain(terminal.WorldPosition);
	}
}

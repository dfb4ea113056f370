/*
 * Main menu that switches between a START/JOIN/LEAVE button set and a lobby browser on
 * _showLobbyList. START loads the configured world scene, LEAVE closes the game, and JOIN switches
 * to the browser and starts an asynchronous lobby query. Each listed lobby's Connect button joins
 * it by id. RefreshLobbies raises _loading around the query so the browser shows a loading line,
 * then swaps in the results or an empty list on failure.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sandbox;
using Sandbox.Network;
using Sandbox.UI;

namespace Sandbox.UI;

public class MainMenu : PanelComponent, IUpdateSubscriber
{
	/// <summary>
	/// Scene loaded by START; when it is null, START only logs a warning.
	/// </summary>
	[Property] public SceneFile WorldScene { get; set; }

	private List<LobbyInformation> _lobbies = new();
	private bool _showLobbyList;
	private bool _loading;
	private bool _clientHasLoadedWorld;
	private bool _clientLoadTimerStarted;
	private TimeSince _clientConnectedAt;

	protected override void OnStart()
	{
		// Makes the cursor visible once the menu starts, so the buttons can be clicked.
		Mouse.Visibility = MouseVisibility.Visible;
	}

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenElement(0, "root");
		__builder.AddAttribute(1, "class", "mainmenu");
		__builder.AddMarkupContent(2, "<div class=\"title\">The First Spark</div>");
		if (!_showLobbyList)
		{
			__builder.OpenElement(3, "div");
			__builder.AddAttribute(4, "class", "button-container");
			__builder.OpenElement(5, "button");
			__builder.AddAttribute(6, "class", "menu-btn");
			__builder.AddAttribute(7, "onclick", (Action)OnClickStart);
			__builder.AddContent(8, "START");
			__builder.CloseElement();
			__builder.AddMarkupContent(9, "\r\n\t\t\t");
			__builder.OpenElement(10, "button");
			__builder.AddAttribute(11, "class", "menu-btn");
			__builder.AddAttribute(12, "onclick", (Action)OnJoin);
			__builder.AddContent(13, "JOIN");
			__builder.CloseElement();
			__builder.AddMarkupContent(14, "\r\n\t\t\t");
			__builder.OpenElement(15, "button");
			__builder.AddAttribute(16, "class", "menu-btn");
			__builder.AddAttribute(17, "onclick", (Action)OnLeave);
			__builder.AddContent(18, "LEAVE");
			__builder.CloseElement();
			__builder.CloseElement();
		}
		else
		{
			__builder.OpenElement(19, "div");
			__builder.AddAttribute(20, "class", "lobby-section");
			__builder.OpenElement(21, "button");
			__builder.AddAttribute(22, "class", "menu-btn back-btn");
			__builder.AddAttribute(23, "onclick", (Action)OnBack);
			__builder.AddContent(24, "Back");
			__builder.CloseElement();
			__builder.AddMarkupContent(25, "\r\n\t\t\t");
			__builder.OpenElement(26, "button");
			__builder.AddAttribute(27, "class", "menu-btn refresh-btn");
			__builder.AddAttribute(28, "onclick", (Action)OnRefreshClick);
			__builder.AddContent(29, "Refresh");
			__builder.CloseElement();
			if (_loading)
			{
				__builder.AddMarkupContent(30, "<div class=\"lobby-loading\">Loading servers…</div>");
			}
			else
			{
				__builder.OpenElement(31, "div");
				__builder.AddAttribute(32, "class", "lobby-list");
				foreach (var lobby in _lobbies)
				{
					__builder.OpenElement(33, "div");
					__builder.AddAttribute(34, "class", "lobby-row");
					__builder.OpenElement(35, "span");
					__builder.AddAttribute(36, "class", "lobby-name");
					__builder.AddContent(37, string.IsNullOrEmpty(lobby.Name) ? "Unnamed" : lobby.Name);
					__builder.CloseElement();
					__builder.AddMarkupContent(38, "\r\n\t\t\t\t\t\t\t");
					__builder.OpenElement(39, "button");
					__builder.AddAttribute(40, "class", "menu-btn connect-btn");
					// The lambda captures the current iteration's lobby, so each Connect button
					// joins the lobby on its own row.
					__builder.AddAttribute(41, "onclick", (Action)(() => OnConnect(lobby)));
					__builder.AddContent(42, "Connect");
					__builder.CloseElement();
					__builder.CloseElement();
				}

				// Reached only after a query has finished, so an empty list means no servers
				// rather than a pending load.
				if (_lobbies.Count == 0)
				{
					__builder.AddMarkupContent(43, "<div class=\"lobby-empty\">No servers found.</div>");
				}

				__builder.CloseElement();
			}
			__builder.CloseElement();
		}
		__builder.CloseElement();
	}

	private void OnClickStart()
	{
		if (WorldScene == null)
		{
			Log.Warning("[MainMenu] WorldScene not set. Assign world scene in Inspector.");
			return;
		}
		Game.ActiveScene.Load(WorldScene);
	}

	private void OnJoin()
	{
		_showLobbyList = true;
		StateHasChanged();
		// The task is discarded: the view switches at once, and the list fills in when the query
		// completes.
		_ = RefreshLobbies();
	}

	private void OnBack()
	{
		_showLobbyList = false;
		// Drops the previous results so they are not kept around after the browser is closed.
		_lobbies.Clear();
		StateHasChanged();
	}

	private void OnLeave()
	{
		Game.Close();
	}

	private void OnRefreshClick()
	{
		_ = RefreshLobbies();
	}

	private async Task RefreshLobbies()
	{
		_loading = true;
		StateHasChanged();
		// Any exception is logged and replaced by an empty list, so the browser shows the
		// no-servers message instead of stale rows.
		try { _lobbies = await Networking.QueryLobbies(); }
		catch (Exception ex) { Log.Warning($"[MainMenu] QueryLobbies failed: {ex.Message}"); _lobbies = new List<LobbyInformation>(); }
		// Cleared on both paths, because the catch never rethrows.
		_loading = false;
		StateHasChanged();
	}

	private void OnConnect(LobbyInformation lobby)
	{
		Networking.Connect(lobby.LobbyId);
	}
}

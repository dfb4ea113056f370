/*
 * Shows the console by reading the first IDebugConsoleData and IDebugConsoleInput components in
 * the scene, looked up each frame until they are found. OnUpdate also keeps a paste-capture child
 * panel under this component's root panel, hands it the input target and a live open check, and
 * focuses it on the frame the console opens. BuildHash ties redraws to open state, buffer and a
 * summary of the lines.
 */
using Sandbox;
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces.InterfacesData;
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox.UI;
using Sandbox.Internal;

namespace Sandbox.Main.Prefabs.Game.Console.Visual.UI
{
	public partial class DebugConsolePanel : PanelComponent
	{
		private IDebugConsoleData? consoleData;
		private IDebugConsoleInput? consoleInput;
		private ConsolePasteCapturePanel? pasteCapture;
		private bool wasConsoleOpen;
		private bool pendingPasteFocus;

		protected override void OnUpdate()
		{
			base.OnUpdate();
			ensureReferences();
			ensurePasteCapture();
			if ( pasteCapture is null ) return;

			pasteCapture.ConsoleInput = consoleInput;
			pasteCapture.IsOpen = () => IsOpen;

			// Focus is requested only on the closed-to-open transition, so focus moved elsewhere
			// while the console stays open is left alone.
			if ( IsOpen )
			{
				if ( !wasConsoleOpen )
				{
					pendingPasteFocus = true;
				}
			}
			else if ( wasConsoleOpen )
			{
				pendingPasteFocus = false;
			}

			if ( pendingPasteFocus && IsOpen )
			{
				pasteCapture.Focus();
				pendingPasteFocus = false;
			}

			wasConsoleOpen = IsOpen;
		}

		private void ensureReferences()
		{
			consoleData ??= Scene.GetAllComponents<IDebugConsoleData>().FirstOrDefault();
			consoleInput ??= Scene.GetAllComponents<IDebugConsoleInput>().FirstOrDefault();
		}

		private void ensurePasteCapture()
		{
			// Panel is null until the component's panel exists, so creation is retried each frame
			// and happens only once.
			if ( pasteCapture != null || Panel == null ) return;

			pasteCapture = new ConsolePasteCapturePanel();
			pasteCapture.Parent = Panel;
		}

		private bool IsOpen => consoleData?.IsOpen == true;
		private string Buffer => consoleData?.Buffer ?? "";
		private IReadOnlyList<DebugConsoleLine> Lines => consoleData?.Lines ?? Array.Empty<DebugConsoleLine>();
		/// <summary>
		/// Summarises the lines by count plus the last line's text and kind; for example, three
		/// lines ending in the same error hash alike whatever the first two hold.
		/// </summary>
		private int LineHash
		{
			get
			{
				IReadOnlyList<DebugConsoleLine>? lines = consoleData?.Lines;
				if ( lines == null || lines.Count == 0 ) return 0;
				DebugConsoleLine last = lines[lines.Count - 1];
				return HashCode.Combine( lines.Count, last.Text, last.Kind );
			}
		}

		private static string getLineClass( DebugConsoleLineKind kind )
		{
			return kind switch
			{
				DebugConsoleLineKind.Command => "command",
				DebugConsoleLineKind.Error => "error",
				_ => "output",
			};
		}

		protected override int BuildHash() => HashCode.Combine( IsOpen, Buffer, LineHash );
	}
}

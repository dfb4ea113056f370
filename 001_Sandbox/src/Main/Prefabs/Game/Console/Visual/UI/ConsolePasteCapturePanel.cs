/*
 * Hidden focusable panel that receives paste events and passes the pasted text to the console
 * input, but only while the IsOpen callback returns true.
 */
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces.Commands;
using Sandbox.UI;

namespace Sandbox.Main.Prefabs.Game.Console.Visual.UI;

public sealed class ConsolePasteCapturePanel : Panel
{
	public IDebugConsoleInput ConsoleInput { get; set; }

	/// <summary>Обёртка bound: захват вставки работает только при открытой консоли отладки.</summary>
	public System.Func<bool> IsOpen { get; set; }

	public ConsolePasteCapturePanel()
	{
		AcceptsFocus = true;
		Style.Display = DisplayMode.None;
	}

	public override void OnPaste( string text )
	{
		// A missing callback counts as closed, so nothing is pasted until IsOpen is assigned.
		if ( IsOpen?.Invoke() != true )
			return;

		ConsoleInput?.pasteText( text );
	}
}

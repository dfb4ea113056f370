using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.GameState.Controller.Input;

/// <summary>
/// Gates choosing on the enemy board: a choice is accepted only while the
/// board input is armed (see <see cref="CanSelect"/>).
/// </summary>
[Title( "Enemy Board Input Controller" )]
[Category( "GameState" )]
public sealed class EnemyBoardInputController : Component, IEnemyBoardInputGate
{
	[Property, Title( "Действие клика" ), DefaultValue( "Attack1" )]
	public string ClickAction { get; set; } = "Attack1";

	[Property, Title( "Пауза между кликами для активации (сек)" ), DefaultValue( 0.35f )]
	public float InputSettleTime { get; set; } = 0.35f;

	// Board source; resolved from the scene.
	private IEnemyBoardData boardData;

	// The last seen board state.
	private bool boardWasOpen;

	// True while a board choice is accepted.
	private bool inputArmed;

	// Real time since the latest click of the current input window.
	private RealTimeSince timeSinceLastClick;

	/// <summary>True only while the current board can be completed by clicking.</summary>
	public bool CanSelect => inputArmed;

	protected override void OnUpdate()
	{
		ensureReferences();
		var boardOpen = boardData?.HasBoard == true;

		// A board that has just opened starts disarmed, with a fresh settle window.
		if ( boardOpen && !boardWasOpen )
			timeSinceLastClick = 0;

		boardWasOpen = boardOpen;

		// Every click restarts the window, so the spam clicks of the hammer cannot pick an upgrade.
		if ( Sandbox.Input.Pressed( ClickAction ) )
			timeSinceLastClick = 0;

		inputArmed = boardOpen && timeSinceLastClick >= InputSettleTime;
	}

	/// <summary>
	/// Resolves the board source lazily. Until some IEnemyBoardData component exists, the scene
	/// search repeats on every call.
	/// </summary>
	private void ensureReferences()
	{
		// With several board sources in the scene, only the first one returned is kept.
		boardData ??= Scene.GetAllComponents<IEnemyBoardData>().FirstOrDefault();
	}
}

/*
 * Holds the match's current mode and exposes it as read-only checks; `setMode` logs only when the
 * mode actually changes, and the mode starts as the enum's default value.
 */
using Sandbox;
using Sandbox.Main.Prefabs.Game.Match.Flow.BusinessLogic.Interfaces;
using Sandbox.Main.Prefabs.Game.Match.Flow.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Match.Flow.BusinessLogic;

[Title( "Game Mode" )]
[Category( "Match" )]
public sealed class GameMode : Component,
	IGameModeData,
	IGameModeCommands
{
	private GameModeType currentMode;

	public void setMode( GameModeType mode )
	{
		if ( currentMode == mode )
			return;

		currentMode = mode;
		Log.Info( $"[GameMode] switched to {mode}" );
	}

	public GameModeType CurrentMode => currentMode;

	public bool IsAttackMode => currentMode == GameModeType.Attack;
	public bool IsBossMode => currentMode == GameModeType.Boss;
}

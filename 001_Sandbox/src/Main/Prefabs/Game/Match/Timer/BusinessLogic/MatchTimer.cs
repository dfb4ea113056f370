using System;
using Sandbox.Main.Prefabs.Game.Match.Timer.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Match.Timer.BusinessLogic;

/// <summary>
/// Counts the match down in game time, so it stands still while the game is paused or a cutscene
/// plays. When it reaches zero the match is lost.
/// </summary>
[Title( "Match Timer" )]
[Category( "Match" )]
public sealed class MatchTimer : Component,
	ITimerData
{
	[Property, Range( 1f, 3600f ), Title( "Duration (seconds)" ), DefaultValue( 300f )]
	public float Duration { get; set; } = 300f;

	protected override void OnUpdate()
	{
		if ( GameplayPause.IsActive( Scene ) || CutscenePause.IsActive( Scene ) )
			return;

		elapsed += Time.Delta;
	}

	public float RemainingSeconds => MathF.Max( Duration - elapsed, 0f );

	/// <summary>
	/// Whole seconds are rounded up, so "0:00" shows only once the time is up. For example, 61.5 s
	/// left shows "1:02".
	/// </summary>
	public string DisplayTime
	{
		get
		{
			var seconds = (int)MathF.Ceiling( RemainingSeconds );
			return $"{seconds / 60}:{seconds % 60:00}";
		}
	}

	public bool IsFinished => RemainingSeconds <= 0f;

	private float elapsed;
}

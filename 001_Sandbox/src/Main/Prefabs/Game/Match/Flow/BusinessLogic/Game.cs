/*
 * Each frame, watches the match for its end and loads the win or lose scene. A "player"-tagged
 * hero dying, or vanishing after once being present, starts a death cutscene that leads to a win.
 * A finished timer starts a lose cutscene that leads to a loss. Cutscene and timer components are
 * looked up lazily, and a missing cutscene resolves the match at once. After `resolved` is set,
 * updates do nothing; on start, a `GamePause` is added if the scene has none.
 */
using System.Linq;
using Sandbox.Main.Prefabs.Game.Match.DeathCutscene.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.Match.DeathCutscene.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Match.Flow.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.Match.LoseCutscene.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.Match.LoseCutscene.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Match.Timer.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Match.Flow.BusinessLogic;

public sealed class Game : Component,
	IGameWinCommands
{
	[Property, Title( "Win Scene" )] public SceneFile WinScene { get; set; }
	[Property, Title( "Lose Scene" )] public SceneFile LoseScene { get; set; }

	private ITimerData timerData;
	private ILoseCutsceneCommands loseCutsceneCommands;
	private ILoseCutsceneData loseCutsceneData;
	private bool loseCutsceneStarted;
	private IDeathCutsceneCommands deathCutsceneCommands;
	private IDeathCutsceneData deathCutsceneData;
	private bool deathCutsceneStarted;
	/// <summary>
	/// Set once any "player"-tagged object has existed, so a hero disappearing counts as a death,
	/// but a scene that never had one does not win at once.
	/// </summary>
	private bool heroSeen;
	private bool resolved;

	protected override void OnStart()
	{
		ensurePause();
	}

	protected override void OnUpdate()
	{
		if ( resolved )
			return;

		ensureReferences();

		// While a cutscene runs, only its end is checked, so the hero and timer checks cannot
		// start the other outcome.
		if ( deathCutsceneStarted )
		{
			if ( deathCutsceneData == null || deathCutsceneData.IsFinished )
			win();
			return;
		}

		if ( loseCutsceneStarted )
		{
			if ( loseCutsceneData == null || loseCutsceneData.IsFinished )
			lose();
			return;
		}

		// Checked before the timer, so if the hero dies in the same frame the timer ends, the
		// match is won.
		if ( isHeroDead() || ( heroSeen && !hasHero() ) )
		{
			startWin();
			return;
		}

		if ( timerData != null && timerData.IsFinished )
		startLose();
	}

	public void win()
	{
		if ( resolved )
			return;

		// Set before the scene check, so a missing scene still stops all further updates instead
		// of retrying every frame.
		resolved = true;

		if ( WinScene == null )
		{
			Log.Warning( "Game: WinScene is not assigned in the inspector." );
			return;
		}

		Scene.Load( WinScene );
	}

	public void lose()
	{
		if ( resolved )
			return;

		resolved = true;

		if ( LoseScene == null )
		{
			Log.Warning( "Game: LoseScene is not assigned in the inspector." );
			return;
		}

		// The credits request is made before loading, so it applies to the scene load that
		// follows.
		MainMenuLogic.requestCreditsOnNextLoad();
		Scene.Load( LoseScene );
	}

	private void startWin()
	{
		deathCutsceneCommands ??= Scene.GetAllComponents<IDeathCutsceneCommands>().FirstOrDefault();
		deathCutsceneData ??= Scene.GetAllComponents<IDeathCutsceneData>().FirstOrDefault();

		// Without both cutscene parts there is nothing to wait for, so the match resolves
		// immediately.
		if ( deathCutsceneCommands == null || deathCutsceneData == null )
		{
			win();
			return;
		}

		deathCutsceneCommands.play();
		deathCutsceneStarted = true;
	}

	private bool isHeroDead()
	{
		foreach ( var hero in Scene.FindAllWithTag( "player" ) )
		{
			if ( hero == null || !hero.IsValid() )
				continue;

			// Health may sit on a child object, so descendants are searched too; a hero with no
			// health component never counts as dead.
			var health = hero.Components.Get<IHealthData>( FindMode.EverythingInSelfAndDescendants );
			if ( health?.IsDead == true )
				return true;
		}

		return false;
	}

	private void startLose()
	{
		loseCutsceneCommands ??= Scene.GetAllComponents<ILoseCutsceneCommands>().FirstOrDefault();
		loseCutsceneData ??= Scene.GetAllComponents<ILoseCutsceneData>().FirstOrDefault();

		// The cutscene component may not be part of this scene - fall back to losing.
		if ( loseCutsceneCommands == null || loseCutsceneData == null )
		{
			lose();
			return;
		}

		loseCutsceneCommands.play();
		loseCutsceneStarted = true;
	}

	private void ensureReferences()
	{
		timerData ??= Scene.GetAllComponents<ITimerData>().FirstOrDefault();

		if ( hasHero() )
			heroSeen = true;
	}

	private void ensurePause()
	{
		if ( Scene.GetAllComponents<GamePause>().Any() )
			return;

		Components.Create<GamePause>();
	}

	private bool hasHero()
	{
		return Scene.FindAllWithTag( "player" ).Any();
	}
}

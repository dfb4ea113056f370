/*
 * Draws the player's HUD: progress, health and enemy bars, both levels, and a boss-summon charge
 * bar with a summon button ringed by sparks when ready. Each frame OnUpdate looks up the scene
 * components that feed it until all are found. Values reach the markup through the computed
 * properties at the end, which use defaults while a reference is null, and BuildHash combines the
 * same values so the panel rebuilds only when one changes.
 */
using Sandbox;
using Sandbox.UI;
using System;
using System.Linq;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic.Interfaces;
using Sandbox.Main.Prefabs.Game.Match.Flow.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Hero.Visual.UI;

public class Hud : PanelComponent
{
	private IHeroHealthData healthData;
	private IHeroProgressionData progressionData;
	private IEnemyPointsData enemyPointsData;
	private IEnemyBoardData enemyBoardData;
	private IBossSummonData summonData;
	private IBossSummonInput summonInput;
	private IGameModeData gameModeData;
	/// <summary>
	/// Spark count. With the 20-degree step in getSparkStyle, 18 sparks close exactly one
	/// 360-degree ring, and getSparkDelay also uses it as its modulus.
	/// </summary>
	private const int sparkCount = 18;

	/// <summary>
	/// Sequence numbers are fixed per source position so rebuilds can match elements; the spark
	/// loop reuses 41 to 46 on every pass.
	/// </summary>
	protected override void BuildRenderTree( RenderTreeBuilder builder )
	{
		builder.OpenElement( 0, "root", null );

		if ( IsEnemyBoardOpen )
		{
			builder.AddMarkupContent( 1, "<div class=\"screen-dim\"></div>" );
		}

		builder.OpenElement( 2, "div", null );
		builder.AddAttribute( 3, "class", "points" );
		builder.OpenElement( 4, "div", null );
		builder.AddAttribute( 5, "class", "points-fill" );
		builder.AddAttribute( 6, "style", "width: " + PointsPercent + "%;" );
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement( 8, "div", null );
		builder.AddAttribute( 9, "class", "health" );
		builder.OpenElement( 10, "div", null );
		builder.AddAttribute( 11, "class", "health-fill" );
		builder.AddAttribute( 12, "style", "width: " + HealthPercent + "%;" );
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement( 14, "div", null );
		builder.AddAttribute( 15, "class", "level" );
		builder.AddContent( 16, "LVL " );
		builder.AddContent( 17, Level );
		builder.CloseElement();

		builder.OpenElement( 19, "div", null );
		builder.AddAttribute( 20, "class", "enemy-level" );
		builder.AddContent( 21, "LVL " );
		builder.AddContent( 22, EnemyLevel );
		builder.CloseElement();

		builder.OpenElement( 24, "div", null );
		builder.AddAttribute( 25, "class", "enemy-points" );
		builder.OpenElement( 26, "div", null );
		builder.AddAttribute( 27, "class", "enemy-points-fill" );
		builder.AddAttribute( 28, "style", "width: " + EnemyPointsPercent + "%;" );
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement( 30, "div", null );
		builder.AddAttribute( 31, "class", "boss-summon" );

		builder.OpenElement( 32, "div", null );
		builder.AddAttribute( 33, "class", "boss-bar" );
		builder.OpenElement( 34, "div", null );
		builder.AddAttribute( 35, "class", "boss-bar-fill" );
		builder.AddAttribute( 36, "style", "width: " + BossBarWidth + "%;" );
		builder.CloseElement();
		builder.CloseElement();

		if ( !IsBossFight )
		{
			builder.OpenElement( 37, "div", null );
			builder.AddAttribute( 38, "class", "boss-button-wrap" );

			if ( CanSummonBoss )
			{
				builder.OpenElement( 39, "div", null );
				builder.AddAttribute( 40, "class", "boss-sparks" );

				for ( int i = 0; i < sparkCount; i++ )
				{
					builder.OpenElement( 41, "div", null );
					builder.AddAttribute( 42, "class", "spark" );
					builder.AddAttribute( 43, "style", getSparkStyle( i ) );
					builder.OpenElement( 44, "div", null );
					builder.AddAttribute( 45, "class", "spark-dot" );
					builder.AddAttribute( 46, "style", getSparkDelay( i ) );
					builder.CloseElement();
					builder.CloseElement();
				}

				builder.CloseElement();
			}

			builder.OpenElement( 47, "div", null );
			// The button keeps its click handler even when locked; only the ready or locked class
			// shows whether summoning is possible.
			builder.AddAttribute( 48, "class", "boss-button-pulse " + (CanSummonBoss ? "ready" : "") );
			builder.OpenElement( 49, "div", null );
			builder.AddAttribute( 50, "class", "boss-button " + (CanSummonBoss ? "ready" : "locked") );
			builder.AddAttribute( 51, "onclick", new Action( onSummonBossClick ) );
			builder.AddMarkupContent( 52, "💀" );
			builder.CloseElement();
			builder.CloseElement();

			builder.CloseElement();
		}

		builder.CloseElement();

		builder.CloseElement();
	}

	protected override void OnUpdate()
	{
		base.OnUpdate();
		Mouse.Visibility = MouseVisibility.Auto;
		Mouse.CursorType = "arrow";
		ensureReferences();
	}

	protected override int BuildHash()
	{
		// HashCode.Combine takes at most eight values, so the five bar and level values are
		// combined first and that result joined with the other four.
		return HashCode.Combine( HashCode.Combine( HealthPercent, PointsPercent, EnemyPointsPercent, Level, EnemyLevel ), BossBarHash, CanSummonBoss, IsBossFight, IsEnemyBoardOpen );
	}

	private void onSummonBossClick()
	{
		// Re-checked because a locked button can still be clicked; summonInput is null when the
		// found component does not implement IBossSummonInput, and then nothing happens.
		if ( summonData is null || !summonData.CanSummon )
		{
			return;
		}

		summonInput?.summon();
	}

	private string getSparkStyle( int index )
	{
		// Spark i sits at i times 20 degrees on a radius of 34, 43 or 52 px (cycling with i % 3),
		// shifted -6 px on y. For i = 3: 60 degrees and radius 34 give translate( 17.0px, 23.4px
		// ).
		float angle = index * 20f * MathF.PI / 180f;
		float radius = 34f + (index % 3) * 9f;
		float x = MathF.Cos( angle ) * radius;
		float y = MathF.Sin( angle ) * radius - 6f;

		return $"transform: translate( {x.ToString( "0.0", CultureInfo.InvariantCulture )}px, {y.ToString( "0.0", CultureInfo.InvariantCulture )}px );";
	}

	private string getSparkDelay( int index )
	{
		// Since 7 and 18 share no factor, (index * 7) % 18 hits each slot 0 to 17 once, spreading
		// delays up to about 1.04 s in scrambled order. For index 5: 35 % 18 = 17, and 17 / 18 *
		// 1.1 gives "1.04s".
		float delay = ((index * 7) % sparkCount) / (float)sparkCount * 1.1f;
		return "animation-delay: " + delay.ToString( "0.00", CultureInfo.InvariantCulture ) + "s;";
	}

	private void ensureReferences()
	{
		// Looked up apart from the early return below, which does not check it; the first match is
		// used.
		if ( summonData is null )
		{
			foreach ( var component in Scene.GetAllComponents<IBossSummonData>() )
			{
				summonData = component;
				summonInput = component as IBossSummonInput;
				break;
			}
		}

		if ( healthData is not null && progressionData is not null && enemyPointsData is not null && enemyBoardData is not null && gameModeData is not null )
		{
			return;
		}

		// Only the first object tagged player is examined. Its health data is fetched if missing,
		// then progression data, and the loop breaks either way; with no tagged player the lookups
		// run again next frame.
		foreach ( var player in Scene.FindAllWithTag( "player" ) )
		{
			if ( healthData is null )
			{
				healthData = player.Components.Get<IHeroHealthData>( FindMode.EverythingInSelfAndDescendants );
			}

			if ( progressionData is not null )
			{
				break;
			}

			progressionData = player.Components.Get<IHeroProgressionData>( FindMode.EverythingInSelfAndDescendants );
			break;
		}

		if ( enemyPointsData is null )
		{
			foreach ( var component in Scene.GetAllComponents<IEnemyPointsData>() )
			{
				enemyPointsData = component;
				break;
			}
		}

		if ( enemyBoardData is null )
		{
			foreach ( var component in Scene.GetAllComponents<IEnemyBoardData>() )
			{
				enemyBoardData = component;
				break;
			}
		}

		if ( gameModeData is null )
		{
			gameModeData = Scene.GetAllComponents<IGameModeData>().FirstOrDefault();
		}
	}

	/// <summary>
	/// Health shows a full bar until its data is found, while the other bars and levels default to
	/// zero. Fractions round to whole percent, e.g. 0.456 gives 46.
	/// </summary>
	private int HealthPercent => (int)MathF.Round( (healthData?.HealthFraction ?? 1f) * 100f );

	private int PointsPercent => (int)MathF.Round( (progressionData?.ProgressFraction ?? 0f) * 100f );

	private int EnemyPointsPercent => (int)MathF.Round( (enemyPointsData?.ProgressFraction ?? 0f) * 100f );

	private int Level => progressionData?.Level ?? 0;

	private int EnemyLevel => enemyBoardData?.Level ?? 0;

	/// <summary>
	/// One decimal is kept, e.g. charge 0.4567 gives "45.7". BossBarHash scales the same charge to
	/// 457, so any change visible at that precision triggers a rebuild.
	/// </summary>
	private string BossBarWidth => ((summonData?.ChargeFraction ?? 0f) * 100f).ToString( "0.0", CultureInfo.InvariantCulture );

	private int BossBarHash => (int)MathF.Round( (summonData?.ChargeFraction ?? 0f) * 1000f );

	private bool CanSummonBoss => summonData?.CanSummon ?? false;

	private bool IsBossFight => (gameModeData?.IsBossMode ?? false) || (summonData?.IsBossActive ?? false);

	private bool IsEnemyBoardOpen => enemyBoardData?.HasBoard ?? false;
}

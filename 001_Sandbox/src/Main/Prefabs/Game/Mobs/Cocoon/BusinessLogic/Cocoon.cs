/*
 * A breakable cocoon counts hits. Once enough hits build up, it gives its stored points to the
 * scene's EnemyPoints and destroys itself; if that never happens, it expires Lifetime seconds
 * after start. setup must be called before any hit counts. Player hits come in through
 * registerPlayerHit, which also raises the CocoonPlayerHit event, and other hits come in through
 * registerHit; both share applyHit. The isDestroyed flag stops the break path, the lifetime timer
 * and the expire animation from destroying the cocoon twice.
 */
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Cocoon.BusinessLogic.Events;
using Sandbox.Main.Prefabs.Game.Mobs.Cocoon.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Mobs.Cocoon.Visual.Effects;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic.Events;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;

namespace Sandbox.Main.Prefabs.Game.Mobs.Cocoon.BusinessLogic;

public class Cocoon : Component, ICocoonHitData
{
	[Property] public float Lifetime { get; set; } = 10.0f;
	[Property] public int ClicksRequired { get; set; } = 3;

	protected override void OnStart()
	{
		scheduleDestroy();
	}

	/// <summary>
	/// Resets clickCount so the cocoon can be armed again, but it does not clear isDestroyed.
	/// </summary>
	public void setup( int pointsForEnemies )
	{
		storedPoints = pointsForEnemies;
		clickCount = 0;
		isSetup = true;
	}

	public void registerPlayerHit( int damage )
	{
		// The player-hit event is raised only when the hit counted, so ignored hits and hits with
		// non-positive damage stay silent.
		if ( !applyHit( damage ) )
			return;

		notifyPlayerHit();
	}

	public void registerHit( int damage )
	{
		applyHit( damage );
	}

	public int ClickCount => clickCount;
	public bool IsSetup => isSetup;

	/// <summary>
	/// Raises CocoonPlayerHit, for the player's hits only.
	/// </summary>
	[CocoonPlayerHit]
	private void notifyPlayerHit()
	{
		EventSystem.onEventCall( new WrappedMethod
		{
			Object = this,
			Attributes = [new CocoonPlayerHitAttribute()],
			Resume = () => { }
		} );
	}

	/// <summary>
	/// Returns false with no change when the cocoon is not set up, is already destroyed, or damage
	/// is zero or below. Damage adds straight to clickCount, so with ClicksRequired 3 a single hit
	/// of damage 3 breaks the cocoon at once.
	/// </summary>
	private bool applyHit( int damage )
	{
		if ( !isSetup || isDestroyed )
		{
			Log.Info( "[Cocoon] Hit ignored (not setup or destroyed)" );
			return false;
		}

		if ( damage <= 0 )
			return false;

		addHitClicks( damage );

		if ( clickCount >= ClicksRequired )
		{
			awardPointsToEnemies();
			destroyCocoon();
		}

		return true;
	}

	private void addHitClicks( int damage )
	{
		clickCount += damage;
		Log.Info( $"[Cocoon] Hit +{damage} ({clickCount}/{ClicksRequired}), stored points: {storedPoints}" );
	}

	[PickPoint]
	private void awardPointsToEnemies()
	{
		// The award logic runs in Resume, which is handed to EventSystem.onEventCall together with
		// a PickPointAttribute.
		EventSystem.onEventCall( new WrappedMethod
		{
			Object = this,
			Attributes = [new PickPointAttribute()],
			Resume = () =>
			{
				if ( storedPoints <= 0 )
				{
					Log.Info( "[Cocoon] No enemy points awarded (stored points is 0)" );
					return;
				}

				var foundEnemyPoints = false;

				// Only the first EnemyPoints found receives the points, because the return leaves
				// after one; foundEnemyPoints matters only when there are none.
				foreach ( EnemyPoints enemyPoints in Scene.GetAllComponents<EnemyPoints>() )
				{
					foundEnemyPoints = true;

					Log.Info( $"[Cocoon] Awarding {storedPoints} points to EnemyPoints" );
					enemyPoints.addPoints( storedPoints );
				
					return;
				}

				if ( !foundEnemyPoints )
				{
					Log.Warning( "[Cocoon] EnemyPoints component not found in scene" );
				}
			}
		} );
	}

	private void scheduleDestroy()
	{
		Invoke( Lifetime, () =>
		{
			// The cocoon may already have broken or been removed by the time the timer fires.
			if ( !GameObject.IsValid() || isDestroyed )
				return;

			destroyCocoon( true );
		} );
	}

	private void destroyCocoon( bool expiredByLifetime = false )
	{
		if ( isDestroyed )
			return;

		// On expiry, if an expire visual accepts the animation, the actual destroy is deferred to
		// finishDestroy. isDestroyed is set now so that hits and repeat destroys are ignored while
		// the animation plays.
		if ( expiredByLifetime && tryPlayLifetimeExpireAnimation() )
		{
			isDestroyed = true;
			return;
		}

		isDestroyed = true;
		GameObject.Destroy();
	}

	private bool tryPlayLifetimeExpireAnimation()
	{
		var expireEffect = Components.Get<CocoonLifetimeExpireVisual>( FindMode.EnabledInSelfAndDescendants );

		if ( expireEffect == null )
			return false;

		return expireEffect.beginExpire( finishDestroy );
	}

	private void finishDestroy()
	{
		// The object may already be gone by the time the animation calls back.
		if ( !GameObject.IsValid() )
			return;

		GameObject.Destroy();
	}

	private int storedPoints = 0;
	private int clickCount;
	private bool isSetup;
	private bool isDestroyed;
}

using System.Linq;
using Sandbox;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.Hero.Visual.Animation;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;

namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic;

public class HeroHealth : Health,
	IHeroHealthData, IHeroHealthCommands
{
	/// <summary>Base passive regeneration in health per second; 5 means +5 health per second, scaled by the regeneration multiplier.</summary>
	[Property, DefaultValue( 5f )] public float BaseRegenPerSecond { get; set; } = 5f;

	[EventAttributes.Death]
	protected override void death()
	{
		// The isDead guard makes a repeated death call do nothing, so death is notified only once.
		EventSystem.onEventCall( new WrappedMethod
		{
			Object = this,
			Attributes = [new EventAttributes.DeathAttribute()],
			Resume = () =>
			{
				if ( isDead || !GameObject.IsValid() )
				{
					return;
				}

				isDead = true;
				notifyDied();

				// When a HeroDeathVisual is present, the object is not destroyed here.
				if ( !hasHeroDeathVisual() )
				{
					destroyAfterDeath();
				}
			}
		} );
	}

	protected override void OnUpdate()
	{
		applyRegeneration();
	}

	/// <summary>
	/// Multiplies the passive regeneration rate: +10% per level stacks into
	/// 1.1 * 1.1 * 1.1 ... over levels.
	/// multiplierPerLevel is the relative increase per level, e.g. 0.1 for +10%.
	/// </summary>
	public void multiplyRegenerationRate( float multiplierPerLevel )
	{
		if ( multiplierPerLevel <= 0f ) return;

		// Example: three calls with 0.1 give 1.1, 1.21 and then 1.331, so the base 5 becomes about
		// 6.66 health per second.
		var multiplier = 1f + multiplierPerLevel;
		// The first bonus starts from 0, meaning no regeneration, and replaces it instead of
		// multiplying into zero.
		if ( regenerationMultiplier <= 0f )
		{
			regenerationMultiplier = multiplier;
		}
		else
		{
			regenerationMultiplier *= multiplier;
		}
	}

	/// <summary>Current/max health fraction on a [0,1] scale; 0 when the hero has no valid max health.</summary>
	public float HealthFraction
	{
		get
		{
			if ( MaxHealth <= 0f ) return 0f;
			// Example: 75 of 100 gives 0.75. Values outside [0,1] are clamped.
			return ((float)currentHealth / MaxHealth).Clamp( 0f, 1f );
		}
	}

	/// <summary>Current passive regeneration rate in health per second, including granted bonuses.</summary>
	public float RegenerationPerSecond => BaseRegenPerSecond * regenerationMultiplier;

	/// <summary>
	/// Passive health regeneration multiplier: accumulates from granted regeneration bonuses
	/// (composing multiplicatively). 0 means no passive regeneration yet.
	/// </summary>
	private float regenerationMultiplier;

	private void applyRegeneration()
	{
		// Until a regeneration bonus has been granted, the hero does not regenerate at all.
		if ( regenerationMultiplier <= 0f ) return;
		if ( IsDead ) return;
		if ( currentHealth >= MaxHealth ) return;

		// Per-frame amount: at 6 health per second and 60 frames per second, each update heals
		// 0.1.
		float delta = RegenerationPerSecond * Time.Delta;
		heal( delta );
	}

	private bool hasHeroDeathVisual()
	{
		return Components.Get<HeroDeathVisual>( FindMode.EnabledInSelfAndDescendants ) is not null;
	}
}

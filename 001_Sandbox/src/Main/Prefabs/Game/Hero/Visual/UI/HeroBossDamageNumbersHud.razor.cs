/*
 * Pops up floating damage numbers over the hero when a hit is traced to a boss-tagged attacker.
 * Each update the component looks up the hero by tag until one is found, then subscribes to its
 * damage event. Each qualifying hit adds an entry anchored at a randomly offset world point above
 * the hero. Each update then moves every entry by its screen-space velocity and gravity, fades it
 * once it starts falling, re-projects its anchor so it follows the hero, and rebuilds its inline
 * style. BuildHash folds the entries' rounded values together so the panel re-renders as they
 * move.
 */
using System;
using System.Collections.Generic;
using Sandbox;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;

namespace Sandbox.Main.Prefabs.Game.Hero.Visual.UI;

/// <summary>
/// Показывает всплывающие цифры урона, когда босс бьёт героя.
/// </summary>
public partial class HeroBossDamageNumbersHud : PanelComponent
{
	[Property]
	public string HeroTag { get; set; } = "player";

	[Property, Title( "Тег атакующего босса" )]
	public string BossAttackerTag { get; set; } = "boss";

	[Property]
	public Vector3 WorldOffset { get; set; } = new Vector3( 0f, 0f, 80f );

	[Property, Group( "Motion" )]
	public float HorizontalSpread { get; set; } = 55f;

	[Property, Group( "Motion" )]
	public float LaunchVelocityMin { get; set; } = 170f;

	[Property, Group( "Motion" )]
	public float LaunchVelocityMax { get; set; } = 290f;

	[Property, Group( "Motion" )]
	public float Gravity { get; set; } = 620f;

	[Property, Group( "Appearance" )]
	public float FontSizeMin { get; set; } = 26f;

	[Property, Group( "Appearance" )]
	public float FontSizeMax { get; set; } = 46f;

	[Property, Group( "Appearance" )]
	public float FadeDuration { get; set; } = 0.55f;

	[Property, Group( "Appearance" )]
	public float MaxLifetime { get; set; } = 1.35f;

	GameObject heroObject;
	Health heroHealth;
	/// <summary>
	/// Tracks whether onHeroDamage is registered on heroObject, so it is added once and removed
	/// only when it was added.
	/// </summary>
	bool isSubscribed;
	readonly List<DamageNumberEntry> activeNumbers = new();

	protected override void OnStart()
	{
		base.OnStart();
		ensureHeroReference();
	}

	protected override void OnDestroy()
	{
		unsubscribeFromHero();
		base.OnDestroy();
	}

	protected override void OnUpdate()
	{
		base.OnUpdate();

		// Retried every frame, so a hero that spawns later, or that replaces a destroyed one, is
		// picked up.
		ensureHeroReference();
		updateNumbers();
	}

	protected override int BuildHash()
	{
		// Seeding with the count makes adding or removing an entry change the hash.
		var hash = activeNumbers.Count;

		foreach ( var number in activeNumbers )
		{
			hash = HashCode.Combine( hash, number.BuildHash );
		}

		return hash;
	}

	void ensureHeroReference()
	{
		if ( heroObject is not null && heroObject.IsValid() && heroHealth is not null )
		{
			return;
		}

		// isSubscribed is cleared even when the old hero was already invalid and unsubscribe
		// returned early, so the newly found hero always gets subscribed.
		unsubscribeFromHero();
		isSubscribed = false;

		// The first valid tagged object wins, and its Health may sit on the object itself or on
		// any descendant.
		foreach ( var candidate in Scene.FindAllWithTag( HeroTag ) )
		{
			if ( candidate is null || !candidate.IsValid() ) continue;

			heroObject = candidate;
			heroHealth = candidate.Components.Get<Health>( FindMode.EverythingInSelfAndDescendants );
			break;
		}

		if ( heroObject is null || !heroObject.IsValid() || heroHealth is null )
		{
			return;
		}

		if ( isSubscribed )
		{
			return;
		}

		EventSystem.subscribe<EventAttributes.DamageAttribute>( heroObject, onHeroDamage );
		isSubscribed = true;
	}

	void onHeroDamage( object[] args )
	{
		if ( heroHealth is null || heroObject is null || !heroObject.IsValid() ) return;
		// The attacker comes from heroHealth.LastAttacker, not from the event arguments.
		if ( !isBossAttacker( heroHealth.LastAttacker ) ) return;

		// Only a boxed float in the first argument counts, and zero or negative damage shows
		// nothing.
		if ( args is null || args.Length == 0 || args[0] is not float damage ) return;
		if ( damage <= 0f ) return;

		spawnNumber( damage );
	}

	void spawnNumber( float damageValue )
	{
		var camera = Scene.Camera;
		if ( camera is null ) return;

		var worldPos = heroObject.WorldPosition + WorldOffset;
		worldPos.x += Sandbox.Game.Random.Float( -HorizontalSpread, HorizontalSpread );
		// The depth spread is 0.35 of the sideways spread: with 55, x varies by ±55 and y by
		// ±19.25.
		worldPos.y += Sandbox.Game.Random.Float( -HorizontalSpread * 0.35f, HorizontalSpread * 0.35f );

		// Normalized screen coordinates times 100 become the left/top percentages.
		var screenPos = camera.PointToScreenNormal( worldPos );
		var angle = Sandbox.Game.Random.Float( 0f, MathF.PI * 2f );
		var speed = Sandbox.Game.Random.Float( LaunchVelocityMin, LaunchVelocityMax );

		var entry = new DamageNumberEntry
		{
			Text = $"-{MathF.Round( damageValue ).ToString( System.Globalization.CultureInfo.InvariantCulture )}",
			AnchorX = screenPos.x * 100f,
			AnchorY = screenPos.y * 100f,
			OffsetX = 0f,
			OffsetY = 0f,
			VelocityX = MathF.Cos( angle ) * speed,
			VelocityY = MathF.Sin( angle ) * speed,
			FontSize = Sandbox.Game.Random.Float( FontSizeMin, FontSizeMax ),
			Opacity = 1f,
			Elapsed = 0f,
			FallElapsed = 0f,
			IsFalling = false,
			Jitter = worldPos - heroObject.WorldPosition - WorldOffset
		};

		entry.RefreshStyle();
		activeNumbers.Add( entry );
	}

	void unsubscribeFromHero()
	{
		if ( !isSubscribed || heroObject is null || !heroObject.IsValid() )
		{
			return;
		}

		EventSystem.unsubscribe<EventAttributes.DamageAttribute>( heroObject, onHeroDamage );
		isSubscribed = false;
	}

	void updateNumbers()
	{
		if ( activeNumbers.Count == 0 )
		{
			return;
		}

		var deltaTime = Time.Delta;
		var camera = Scene.Camera;

		for ( var i = activeNumbers.Count - 1; i >= 0; i-- )
		{
			var entry = activeNumbers[i];
			entry.Elapsed += deltaTime;

			// Positive Y points down the screen, so gravity adds to VelocityY. A number launched
			// at an angle with a positive sine is falling from its first frame.
			entry.VelocityY += Gravity * deltaTime;
			entry.OffsetX += entry.VelocityX * deltaTime;
			entry.OffsetY += entry.VelocityY * deltaTime;

			// Fading starts at the apex. With FadeDuration 0.55, opacity is 0.5 after 0.275 s of
			// falling.
			if ( !entry.IsFalling && entry.VelocityY > 0f )
			{
				entry.IsFalling = true;
				entry.FallElapsed = 0f;
			}

			if ( entry.IsFalling )
			{
				entry.FallElapsed += deltaTime;
				// A near-zero fade time hides the number at once instead of dividing by it.
				if ( FadeDuration <= 0.001f )
				{
					entry.Opacity = 0f;
				}
				else
				{
					var t = MathF.Min( 1f, entry.FallElapsed / FadeDuration );
					entry.Opacity = 1f - t;
				}
			}

			if ( camera is not null && heroObject is not null && heroObject.IsValid() )
			{
				var worldPos = heroObject.WorldPosition + WorldOffset + entry.Jitter;
				var screenPos = camera.PointToScreenNormal( worldPos );
				entry.AnchorX = screenPos.x * 100f;
				entry.AnchorY = screenPos.y * 100f;
			}

			entry.RefreshStyle();

			// An entry is removed at MaxLifetime or once it is invisible. The loop runs backwards
			// so RemoveAt does not skip the next entry.
			if ( entry.Elapsed >= MaxLifetime || entry.Opacity <= 0.01f )
			{
				activeNumbers.RemoveAt( i );
			}
		}
	}

	bool isBossAttacker( GameObject attacker )
	{
		if ( attacker is null || !attacker.IsValid() ) return false;
		if ( string.IsNullOrWhiteSpace( BossAttackerTag ) ) return false;

		while ( attacker is not null && attacker.IsValid() )
		{
			// Walking up the parents also matches an attacker object nested under a boss-tagged
			// ancestor.
			if ( attacker.Tags.Has( BossAttackerTag ) ) return true;
			attacker = attacker.Parent;
		}

		return false;
	}

	sealed class DamageNumberEntry
	{
		public string Text { get; set; }
		public float AnchorX { get; set; }
		public float AnchorY { get; set; }
		public float OffsetX { get; set; }
		public float OffsetY { get; set; }
		public float VelocityX { get; set; }
		public float VelocityY { get; set; }
		public float FontSize { get; set; }
		public float Opacity { get; set; }
		public float Elapsed { get; set; }
		public float FallElapsed { get; set; }
		public bool IsFalling { get; set; }
		public Vector3 Jitter { get; set; }
		public string Style { get; private set; }

		/// <summary>
		/// Values are rounded first: anchors to 0.1 percent, offsets to whole pixels and opacity to
		/// hundredths. Sub-threshold motion therefore leaves the hash unchanged.
		/// </summary>
		public int BuildHash => HashCode.Combine( Text, (int)(AnchorX * 10f), (int)(AnchorY * 10f), (int)OffsetX, (int)OffsetY, (int)(FontSize * 10f), (int)(Opacity * 100f) );

		public void RefreshStyle()
		{
			// The first translate centers the text on the anchor point, and the second adds the
			// pixel offset from the motion.
			Style =
				$"left: {AnchorX.ToString( System.Globalization.CultureInfo.InvariantCulture )}%; " +
				$"top: {AnchorY.ToString( System.Globalization.CultureInfo.InvariantCulture )}%; " +
				$"transform: translate(-50%, -50%) translate({OffsetX.ToString( System.Globalization.CultureInfo.InvariantCulture )}px, {OffsetY.ToString( System.Globalization.CultureInfo.InvariantCulture )}px); " +
				$"font-size: {FontSize.ToString( System.Globalization.CultureInfo.InvariantCulture )}px; " +
				$"opacity: {Opacity.ToString( System.Globalization.CultureInfo.InvariantCulture )};";
		}
	}
}

/*
 * Shows camera-facing fire sprites under this object while the scene's lose-cutscene data reports
 * the rocket burning, and pulses their size. Each frame OnUpdate finds the data component and, on
 * a burning frame with no flames yet, builds them. It enables or disables them to match the flag
 * and rescales them while burning. The flames are children owned by this component and are
 * destroyed with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox.Main.Prefabs.Game.Match.LoseCutscene.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Match.LoseCutscene.Visual.Effects;

[Title( "Lose Cutscene Rocket Fire" )]
[Category( "Match" )]
public sealed class LoseCutsceneRocketFireVisual : Component, Component.IUpdateSubscriber
{
	[Property, Group( "Fire" ), Title( "Fire Sprites" )]
	public List<Sprite> FireSprites { get; set; } = new();
	[Property, Group( "Fire" ), Range( 1, 10 ), Title( "Flame Count" ), DefaultValue( 3 )]
	public int FlameCount { get; set; } = 3;
	[Property, Group( "Fire" ), Title( "Flame Offsets (optional)" )]
	public List<Vector3> FlameOffsets { get; set; } = new();
	[Property, Group( "Fire" ), Title( "Base Offset" )]
	public Vector3 BaseOffset { get; set; } = new( 0f, 0f, -40f );
	[Property, Group( "Fire" ), Title( "Flame Radius" ), DefaultValue( 20f )]
	public float FlameRadius { get; set; } = 20f;
	[Property, Group( "Fire" ), Title( "Flame Size" ), DefaultValue( 36f )]
	public float FlameSize { get; set; } = 36f;
	[Property, Group( "Flicker" ), Range( 0f, 1f ), Title( "Flicker Amount" ), DefaultValue( 0.25f )]
	public float FlickerAmount { get; set; } = 0.25f;
	[Property, Group( "Flicker" ), Title( "Flicker Speed" ), DefaultValue( 14f )]
	public float FlickerSpeed { get; set; } = 14f;

	/// <summary>
	/// One spawned flame: its object, its renderer for resizing, and a random phase so the flames
	/// do not pulse in step.
	/// </summary>
	private sealed class Flame
	{
		public GameObject GameObject;
		public SpriteRenderer Renderer;
		public float FlickerPhase;
	}

	private readonly List<Flame> flames = new();
	/// <summary>
	/// Looked up lazily; while no such component exists, the rocket counts as not burning.
	/// </summary>
	private ILoseCutsceneData cutsceneData;

	protected override void OnUpdate()
	{
		EnsureReferences();

		var burning = cutsceneData?.IsRocketBurning ?? false;
		// Flames are built only while the list is empty, so a burn that stops and starts again
		// reuses the same flames.
		if ( burning && flames.Count == 0 )
			CreateFlames();

		SetFlamesVisible( burning );

		if ( burning )
			UpdateFlicker();
	}

	protected override void OnDestroy()
	{
		DestroyFlames();
	}

	private void EnsureReferences()
	{
		if ( cutsceneData is null )
			cutsceneData = Scene.GetAllComponents<ILoseCutsceneData>().FirstOrDefault();
	}

	private void CreateFlames()
	{
		if ( FireSprites is null || FireSprites.Count == 0 )
		{
			Log.Warning( "LoseCutsceneRocketFireVisual: no fire sprites assigned in the inspector." );
			return;
		}

		foreach ( var offset in GetFlameOffsets() )
		{
			// Null entries in FireSprites are skipped, leaving that offset without a flame.
			var sprite = FireSprites[Sandbox.Game.Random.Int( 0, FireSprites.Count - 1 )];
			if ( sprite is null )
				continue;

			var go = new GameObject( true, "RocketFlame" );
			go.SetParent( GameObject, false );
			go.LocalPosition = offset;

			var renderer = go.Components.Create<SpriteRenderer>();
			renderer.Sprite = sprite;
			renderer.Size = new Vector2( FlameSize, FlameSize );
			renderer.TextureFilter = Rendering.FilterMode.Point;
			renderer.Billboard = SpriteRenderer.BillboardMode.CameraFacing;
			renderer.Lighting = false;
			renderer.Opaque = false;
			renderer.Shadows = false;

			flames.Add( new Flame { GameObject = go, Renderer = renderer, FlickerPhase = Sandbox.Game.Random.Float( 0f, MathF.PI * 2f ) } );
		}
	}

	private List<Vector3> GetFlameOffsets()
	{
		// Explicit offsets, each added to BaseOffset, replace the random layout entirely, and
		// FlameCount is then ignored.
		if ( FlameOffsets is not null && FlameOffsets.Count > 0 )
			return FlameOffsets.Select( offset => BaseOffset + offset ).ToList();

		var result = new List<Vector3>();
		// At least one flame is made even if FlameCount is zero or negative.
		var count = Math.Max( FlameCount, 1 );

		for ( var i = 0; i < count; i++ )
		{
			if ( FlameRadius <= 0 )
			{
				result.Add( BaseOffset );
				continue;
			}

			var angle = Sandbox.Game.Random.Float( 0f, MathF.PI * 2f );
			// The square root spreads points evenly over the disk: a random 0.25 gives radius 0.5
			// × 20 = 10.
			var radius = FlameRadius * MathF.Sqrt( Sandbox.Game.Random.Float( 0f, 1f ) );
			var local = new Vector3( MathF.Cos( angle ) * radius, MathF.Sin( angle ) * radius, 0f );

			result.Add( BaseOffset + local );
		}

		return result;
	}

	private void SetFlamesVisible( bool visible )
	{
		foreach ( var flame in flames )
		{
			// Enabled is written only when it differs, so steady frames change nothing.
			if ( flame.GameObject is not null && flame.GameObject.IsValid() && flame.GameObject.Enabled != visible )
				flame.GameObject.Enabled = visible;
		}
	}

	private void UpdateFlicker()
	{
		if ( FlickerAmount <= 0f )
			return;

		foreach ( var flame in flames )
		{
			if ( flame.Renderer is null || !flame.Renderer.IsValid() )
				continue;

			var wave = MathF.Sin( Time.Now * FlickerSpeed + flame.FlickerPhase );
			var jitter = Sandbox.Game.Random.Float( -0.35f, 0.35f );
			// With FlickerAmount 0.25, the scale stays within 1 ± 0.125 × 1.35, about 0.83 to
			// 1.17, so a 36 flame ranges from about 29.9 to 42.1.
			var scale = 1f + (FlickerAmount * 0.5f * (wave + jitter));

			flame.Renderer.Size = new Vector2( FlameSize * scale, FlameSize * scale );
		}
	}

	private void DestroyFlames()
	{
		foreach ( var flame in flames )
		{
			if ( flame.GameObject is not null && flame.GameObject.IsValid() )
				flame.GameObject.Destroy();
		}

		flames.Clear();
	}
}

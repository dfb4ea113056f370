namespace Sandbox003.Example.Scenes;

public static partial class WorldScene
{
	/// <summary>Side of the square terrain, centred on the rail loop (the loop spans 4000 x 2000 units).</summary>
	public const float TerrainSize = 6000f;

	/// <summary>
	/// The rail's two track strips (TrainRailTrackVisual) and the gravel painted under it (RailTerrainPainter) on a grass
	/// terrain whose second material is gravel.
	/// </summary>
	private static void BuildTrack( TrainRailPath rail )
	{
		rail.Components.Create<TrainRailTrackVisual>().StepAlongRail = 200f;
		rail.Components.Create<RailTerrainPainter>().RailPath = rail;

		var terrain = GameScenes.Object( "Terrain", position: new Vector3( -TerrainSize * 0.5f, -TerrainSize * 0.5f, 0f ) ).Components.Create<Terrain>();
		terrain.Storage = new TerrainStorage
		{
			Resolution = 256,
			TerrainSize = TerrainSize,
			ControlMap = new uint[256 * 256],
			Materials = [new TerrainMaterial { ResourcePath = "materials/environment/grass.tmat" }, new TerrainMaterial { ResourcePath = "materials/environment/gravel.tmat" }],
		};
	}
}

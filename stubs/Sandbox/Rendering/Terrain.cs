// Stand-in for the game engine: a terrain and its painted material layers. Nothing is drawn: the storage holds
// the control map the games read and paint.
namespace Sandbox;

public class Terrain : Component
{
	[Property] public TerrainStorage Storage { get; set; }

	/// <summary>Sends the changed maps to the GPU; there is none here, and readers use Storage directly.</summary>
	public void SyncGPUTexture()
	{
	}
}

public class TerrainStorage
{
	/// <summary>Resolution x Resolution entries, row by row; the low 5 bits are the index into Materials.</summary>
	public uint[] ControlMap { get; set; }

	[Property] public int Resolution { get; set; }

	/// <summary>Width of the square terrain in world units.</summary>
	[Property] public float TerrainSize { get; set; }

	[Property] public List<TerrainMaterial> Materials { get; set; } = new();
}

public class TerrainMaterial : Resource
{
}

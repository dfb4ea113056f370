using Sandbox;

/// <summary>Catégories de biome.</summary>
public enum BiomeType
{
	Plains,
	Forest,
	Gravel,
}

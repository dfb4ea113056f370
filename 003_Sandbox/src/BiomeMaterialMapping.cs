using Sandbox;

/// <summary>
/// <see cref="BiomeType"/> ←→ mot-clé dans le chemin du <c>.tmat</c> (ex. <c>"forest"</c> dans <c>materials/environment/forest.tmat</c>).
/// </summary>
[Title( "Biome Material Mapping" )]
[Description( "Association entre un mot-clé dans le chemin du <em>Terrain Material</em> (.tmat) et un type de biome." )]
public sealed class BiomeMaterialMapping
{
	/// <summary>
	/// Sous-chaîne recherchée dans le chemin du fichier .tmat peint sur le terrain
	/// (ex. <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">forest</code>
	/// → correspondra à <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">materials/environment/forest.tmat</code>).
	/// Comparaison insensible à la casse.
	/// </summary>
	[Property, DefaultValue( "" )]
	[Description( "Sous-chaîne recherchée dans le chemin du fichier .tmat peint sur le terrain (ex. <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">forest</code> → correspondra à <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">materials/environment/forest.tmat</code>). Comparaison insensible à la casse." )]
	public string MaterialContains { get; set; } = "";

	/// <summary>Biome retourné quand le matériau correspond.</summary>
	[Property, DefaultValue( BiomeType.Forest )]
	[Description( "Biome retourné quand le matériau correspond." )]
	public BiomeType Biome { get; set; } = BiomeType.Forest;
}

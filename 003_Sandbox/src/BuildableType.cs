/// <summary>Id en PlayerData.Buildables (séparé des ressources de craft).</summary>
public enum BuildableType
{
	Cube,
	Sawmill,
	WoodenChest,
	Workbench,
	Campfire,
	MetalFurnace,
}

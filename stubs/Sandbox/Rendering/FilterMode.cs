// Stand-in for the game engine: how a texture is sampled when drawn.
namespace Sandbox.Rendering;

public enum FilterMode
{
	Point
}

// Stand-in for the game engine: namespaces the games import without using any of their types.
namespace Sandbox.Mounting
{
	internal static class Placeholder
	{
	}
}

namespace Sandbox.Filesystem
{
	internal static class Placeholder
	{
	}
}

namespace Sandbox.Engine
{
	internal static class Placeholder
	{
	}
}

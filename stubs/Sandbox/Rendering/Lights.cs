// Stand-in for the game engine: lights. Nothing is lit here; the games only look them up.
namespace Sandbox;

public class DirectionalLight : Component
{
}

public class PointLight : Component
{
}

public class SpotLight : Component
{
}

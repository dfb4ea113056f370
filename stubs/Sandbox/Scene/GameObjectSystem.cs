// Stand-in for the game engine: scene-wide systems (one instance of each per scene) and scene event interfaces.
namespace Sandbox;

/// <summary>Every non-abstract subclass in the loaded game code is created with each scene (see Scene.GetSystem).</summary>
public abstract class GameObjectSystem
{
	protected GameObjectSystem( Scene scene ) => Scene = scene;

	public Scene Scene { get; }
}

public abstract class GameObjectSystem<T> : GameObjectSystem where T : GameObjectSystem<T>
{
	protected GameObjectSystem( Scene scene ) : base( scene )
	{
	}
}

/// <summary>Called on a scene's systems by Scene.Load: before the scene is built, then after it.</summary>
public interface ISceneStartup
{
	void OnHostPreInitialize( SceneFile scene );
	void OnHostInitialize();
	void OnClientInitialize();
}

/// <summary>Components implementing it are called around each fixed step.</summary>
public interface IScenePhysicsEvents
{
	void PrePhysicsStep() { }
	void PostPhysicsStep() { }
}

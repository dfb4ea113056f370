// Stand-in for the game engine: the scene, root of the GameObject hierarchy, and its frame loop.
// Engine scene files are not read: Scene.Load builds the named scene with a builder registered in code.
using System.Threading;
using static Sandbox.Internal.GlobalGameNamespace;

namespace Sandbox;

public partial class Scene : GameObject
{
	internal const float FixedDelta = 1f / 60f;

	private static readonly Dictionary<string, Action<Scene>> builders = new( StringComparer.OrdinalIgnoreCase );

	private readonly List<(Component Owner, float Due, Action Action, CancellationToken Token)> timers = new();
	private readonly Queue<Action> deferred = new();
	private readonly List<GameObjectSystem> systems = new();
	private SceneFile pendingLoad;
	private float fixedTime;

	/// <summary>An empty scene for a new game: it becomes the active scene, where new GameObjects go.</summary>
	public Scene() : base( null, true, "Scene" )
	{
		Scene = this;
		Game.ActiveScene = this;
		Game.IsClosing = false;
		Networking.Disconnect();
		CreateSystems();
	}

	/// <summary>A prefab's content (SceneUtility.GetPrefabScene): never active; cloning it clones the prefab's root.</summary>
	internal Scene( GameObject prefabRoot ) : base( null, false, prefabRoot.Name )
	{
		Scene = this;
		PrefabRoot = prefabRoot;
	}

	internal GameObject PrefabRoot { get; }

	/// <summary>Registers the code that builds the scene named <paramref name="name"/> (a SceneFile's ResourcePath).</summary>
	public static void Register( string name, Action<Scene> build ) => builders[name] = build;

	public float TimeScale { get; set; } = 1f;

	/// <summary>True while a frame runs; Destroy and Load are applied at its end.</summary>
	internal bool InFrame { get; private set; }

	public GameObject CreateObject( bool enabled = true ) => new( this, enabled, "Object" );

	/// <summary>Components of the active objects (the components themselves may be disabled); T may be an interface.</summary>
	public IEnumerable<T> GetAllComponents<T>() =>
		ActiveObjects().SelectMany( go => go.Components.list ).Where( c => !c.destroyed ).OfType<T>().ToList();

	/// <summary>Every object below the scene; only the active ones when <paramref name="enabled"/>.</summary>
	public IEnumerable<GameObject> GetAllObjects( bool enabled ) =>
		(enabled ? ActiveObjects() : SelfAndDescendants().Skip( 1 ).Where( go => !go.destroyed )).ToList();

	public IEnumerable<GameObject> FindAllWithTag( string tag ) => ActiveObjects().Where( go => go.Tags.Has( tag ) ).ToList();

	public T GetSystem<T>() where T : GameObjectSystem => systems.OfType<T>().FirstOrDefault();

	/// <summary>
	/// Replaces the content of this scene with the registered scene of that name: at the end of the frame when
	/// called during one, else at once. False when no builder is registered under that name.
	/// </summary>
	public bool Load( SceneFile file )
	{
		if ( file is null || !builders.ContainsKey( file.ResourcePath ?? "" ) )
		{
			Log.Warning( $"Scene.Load: no scene registered as '{file?.ResourcePath}'" );
			return false;
		}
		if ( InFrame )
			pendingLoad = file;
		else
			ApplyLoad( file );
		return true;
	}

	private void ApplyLoad( SceneFile file )
	{
		foreach ( var child in Children.ToList() )
			child.Destroy();
		deferred.Clear();
		timers.Clear();
		TimeScale = 1f;
		fixedTime = 0f;
		Game.ActiveScene = this;
		CreateSystems();

		var startups = systems.OfType<ISceneStartup>().ToList();
		foreach ( var startup in startups )
			startup.OnHostPreInitialize( file );
		builders[file.ResourcePath]( this );
		foreach ( var startup in startups )
			startup.OnHostInitialize();
		foreach ( var startup in startups )
			startup.OnClientInitialize();
	}

	private void CreateSystems()
	{
		systems.Clear();
		foreach ( var type in Internal.TypeLibraryAccessor.AllTypes() )
		{
			if ( !type.IsAbstract && !type.ContainsGenericParameters && typeof( GameObjectSystem ).IsAssignableFrom( type ) )
				systems.Add( (GameObjectSystem)Activator.CreateInstance( type, this ) );
		}
	}

	/// <summary>
	/// One frame of <paramref name="delta"/> real seconds: time advances (scaled by TimeScale), new components
	/// start, fixed steps of 1/60 s run, then timers, OnUpdate and OnPreRender; destroys and a scene load are
	/// applied at the end.
	/// </summary>
	public void Tick( float delta = FixedDelta )
	{
		InFrame = true;
		try
		{
			RealTime.Delta = delta;
			RealTime.Now += delta;
			var scaled = delta * TimeScale;
			Time.Delta = scaled;
			Time.Now += scaled;

			StartNewComponents();

			fixedTime += scaled;
			while ( fixedTime >= FixedDelta - 1e-5f )
			{
				fixedTime -= FixedDelta;
				Time.Delta = FixedDelta;
				FixedStep();
				Time.Delta = scaled;
			}

			RunTimers();
			foreach ( var component in Running() )
			{
				if ( component.on )
					component.OnUpdate();
			}
			foreach ( var component in Running() )
			{
				if ( component.on )
					component.OnPreRender();
			}
			UpdatePanels();

			while ( deferred.TryDequeue( out var action ) )
				action();
			Input.EndFrame();
		}
		finally
		{
			InFrame = false;
		}

		if ( pendingLoad is not null )
		{
			var file = pendingLoad;
			pendingLoad = null;
			ApplyLoad( file );
		}
	}

	private void FixedStep()
	{
		foreach ( var events in Running().OfType<IScenePhysicsEvents>() )
			events.PrePhysicsStep();
		foreach ( var component in Running() )
		{
			if ( component.on )
				component.OnFixedUpdate();
		}
		StepPhysics( FixedDelta );
		foreach ( var events in Running().OfType<IScenePhysicsEvents>() )
			events.PostPhysicsStep();
	}

	/// <summary>Part 2 (physics): rigidbodies, character controllers and trigger overlaps, once per fixed step.</summary>
	partial void StepPhysics( float delta );

	/// <summary>Part 2 (UI): PanelComponents rebuild their Panel trees, once per frame after OnPreRender.</summary>
	partial void UpdatePanels();

	/// <summary>OnStart for every enabled component that has not started, including the ones those create.</summary>
	private void StartNewComponents()
	{
		while ( true )
		{
			var pending = ActiveObjects().SelectMany( go => go.Components.list ).Where( c => c.on && !c.started ).ToList();
			if ( pending.Count == 0 )
				return;
			foreach ( var component in pending )
			{
				if ( !component.on || component.started )
					continue;
				component.started = true;
				component.OnStart();
			}
		}
	}

	/// <summary>Enabled, started components, in hierarchy order.</summary>
	private List<Component> Running() =>
		ActiveObjects().SelectMany( go => go.Components.list ).Where( c => c.on && c.started ).ToList();

	private List<GameObject> ActiveObjects()
	{
		var list = new List<GameObject>();
		void Walk( GameObject go )
		{
			foreach ( var child in go.Children )
			{
				if ( !child.Enabled || child.destroyed )
					continue;
				list.Add( child );
				Walk( child );
			}
		}
		Walk( this );
		return list;
	}

	internal void AddTimer( Component owner, float seconds, Action action, CancellationToken token ) =>
		timers.Add( (owner, Time.Now + seconds, action, token) );

	private void RunTimers()
	{
		var due = timers.Where( t => Time.Now >= t.Due - 1e-4f ).ToList();
		timers.RemoveAll( due.Contains );
		foreach ( var timer in due )
		{
			if ( !timer.Token.IsCancellationRequested && timer.Owner.IsValid )
				timer.Action();
		}
	}

	/// <summary>Runs <paramref name="action"/> at the end of the frame, or now outside a frame.</summary>
	internal void Defer( Action action )
	{
		if ( InFrame )
			deferred.Enqueue( action );
		else
			action();
	}
}

public class SceneFile
{
	public SceneFile( string resourcePath ) => ResourcePath = resourcePath;

	/// <summary>The name the scene's builder is registered under (Scene.Register).</summary>
	public string ResourcePath { get; }

	public override string ToString() => ResourcePath;
}

// Stand-in for the game engine: an object of the scene, a node of the hierarchy that holds components.
// Transforms are local to the parent; top-level objects have the Scene as parent.
namespace Sandbox;

public class GameObject : IValid
{
	private GameObject parent;
	private bool enabled;
	private Vector3 localPosition;
	private Rotation localRotation = Rotation.Identity;
	private Vector3 localScale = Vector3.One;
	private Connection owner;

	internal bool destroyed;

	/// <summary>Set while a clone is put together: its components stay asleep until it is complete.</summary>
	internal bool building;

	/// <summary>A new object at the top of the active scene.</summary>
	public GameObject( bool enabled = true, string name = "Object" ) : this( Game.ActiveScene, enabled, name )
	{
	}

	internal GameObject( GameObject parent, bool enabled, string name )
	{
		this.enabled = enabled;
		Name = name;
		Components = new ComponentList( this );
		Transform = new GameTransform( this );
		Network = new NetworkAccessor( this );
		Scene = parent?.Scene;
		this.parent = parent;
		parent?.Children.Add( this );
	}

	public string Name { get; set; }
	public Scene Scene { get; internal set; }
	public ComponentList Components { get; }
	public List<GameObject> Children { get; } = new();
	public GameTags Tags { get; } = new();
	public GameTransform Transform { get; }
	public NetworkAccessor Network { get; }
	public NetworkMode NetworkMode { get; set; }
	/// <summary>
	/// IsProxy is fixed to false in this stub, whereas in s&amp;box it is true for a networked
	/// object that another connection controls, so code guarded by IsProxy always runs here.
	/// </summary>
	public bool IsProxy => false;

	public virtual bool IsValid => !destroyed;

	public bool Enabled
	{
		get => enabled;
		set
		{
			if ( enabled == value )
				return;
			enabled = value;
			UpdateActiveState();
		}
	}

	/// <summary>Enabled, and every parent enabled too.</summary>
	public bool Active => enabled && !destroyed && (parent is null || parent.Active);

	public GameObject Parent
	{
		get => parent;
		set => SetParent( value );
	}

	/// <summary>The top-most object below the scene.</summary>
	public GameObject Root
	{
		get
		{
			var go = this;
			while ( go.parent is not null && go.parent is not Sandbox.Scene )
				go = go.parent;
			return go;
		}
	}

	/// <summary>A null parent puts the object at the top of its scene.</summary>
	public void SetParent( GameObject value, bool keepWorldPosition = true )
	{
		value ??= Scene;
		if ( value == parent || value == this || this is Sandbox.Scene )
			return;

		var world = WorldTransform;
		parent?.Children.Remove( this );
		parent = value;
		value?.Children.Add( this );
		if ( keepWorldPosition )
			WorldTransform = world;
		UpdateActiveState();
	}

	public Vector3 LocalPosition
	{
		get => localPosition;
		set => localPosition = value;
	}

	public Rotation LocalRotation
	{
		get => localRotation;
		set => localRotation = value;
	}

	public Vector3 LocalScale
	{
		get => localScale;
		set => localScale = value;
	}

	public Transform WorldTransform
	{
		get
		{
			var local = new Transform { Position = localPosition, Rotation = localRotation, Scale = localScale };
			if ( parent is null )
				return local;
			var p = parent.WorldTransform;
			return new Transform { Position = p.PointToWorld( localPosition ), Rotation = p.Rotation * localRotation, Scale = p.Scale * localScale };
		}
		set
		{
			WorldPosition = value.Position;
			WorldRotation = value.Rotation;
			WorldScale = value.Scale;
		}
	}

	public Vector3 WorldPosition
	{
		get => WorldTransform.Position;
		set => localPosition = parent is null ? value : parent.WorldTransform.PointToLocal( value );
	}

	public Rotation WorldRotation
	{
		get => WorldTransform.Rotation;
		set => localRotation = parent is null ? value : parent.WorldRotation.Conjugate * value;
	}

	public Vector3 WorldScale
	{
		get => WorldTransform.Scale;
		set => localScale = parent is null ? value : value / parent.WorldScale;
	}

	/// <summary>Bounds of the components that have any (colliders, renderers), else a point at the object.</summary>
	public BBox GetBounds()
	{
		BBox? total = null;
		foreach ( var component in AllComponents( false ) )
		{
			if ( component.GetWorldBounds() is not BBox b )
				continue;
			total = total is not BBox t ? b : new BBox(
				new Vector3( MathF.Min( t.Mins.x, b.Mins.x ), MathF.Min( t.Mins.y, b.Mins.y ), MathF.Min( t.Mins.z, b.Mins.z ) ),
				new Vector3( MathF.Max( t.Maxs.x, b.Maxs.x ), MathF.Max( t.Maxs.y, b.Maxs.y ), MathF.Max( t.Maxs.z, b.Maxs.z ) ) );
		}
		return total ?? new BBox( WorldPosition, WorldPosition );
	}

	/// <summary>Destroys the object and everything below it at the end of the frame; IsValid is false at once.</summary>
	public void Destroy()
	{
		if ( destroyed )
			return;
		foreach ( var go in SelfAndDescendants() )
			go.destroyed = true;
		foreach ( var component in AllComponents( false ) )
			component.destroyed = true;
		if ( Scene is null )
			TearDown();
		else
			Scene.Defer( TearDown );
	}

	internal void TearDown()
	{
		foreach ( var component in AllComponents( false ) )
			component.TearDown();
		parent?.Children.Remove( this );
		parent = null;
	}

	public bool NetworkSpawn() => NetworkSpawn( Connection.Local );

	/// <summary>
	/// NetworkSpawn here only records the owner and always returns true; nothing is sent to other
	/// connections, unlike the engine, where it spawns the object on the network.
	/// </summary>
	public bool NetworkSpawn( Connection owner )
	{
		this.owner = owner;
		return true;
	}

	public GameObject Clone() => Clone( null, null, true );

	public GameObject Clone( Vector3 position, Rotation rotation ) =>
		Clone( null, new Transform { Position = position, Rotation = rotation, Scale = localScale }, true );

	public GameObject Clone( in CloneConfig config ) => Clone( config.Parent, null, config.StartEnabled );

	/// <summary>
	/// Deep copy of this object, its children and every component's [Property] values; references to objects or
	/// components inside the copied hierarchy point at their copies. The copy wakes up once it is complete.
	/// </summary>
	private GameObject Clone( GameObject newParent, Transform? world, bool startEnabled )
	{
		if ( this is Sandbox.Scene { PrefabRoot: { } prefabRoot } )
			return prefabRoot.Clone( newParent, world, startEnabled );
		newParent ??= Game.ActiveScene ?? Scene;
		var map = new Dictionary<object, object>( ReferenceEqualityComparer.Instance );
		var copy = CopyTree( this, newParent, map );
		copy.enabled = startEnabled;
		if ( world is Transform w )
			copy.WorldTransform = w;

		foreach ( var (source, target) in map )
		{
			if ( source is Component from )
				PropertyCopier.Copy( from, (Component)target, map );
		}

		foreach ( var go in copy.SelfAndDescendants() )
			go.building = false;
		copy.UpdateActiveState();
		return copy;
	}

	private static GameObject CopyTree( GameObject source, GameObject parent, Dictionary<object, object> map )
	{
		var go = new GameObject( parent, source.enabled, source.Name )
		{
			building = true,
			localPosition = source.localPosition,
			localRotation = source.localRotation,
			localScale = source.localScale,
			NetworkMode = source.NetworkMode,
		};
		go.Tags.CopyFrom( source.Tags );
		map[source] = go;

		foreach ( var component in source.Components.list )
		{
			if ( component.destroyed )
				continue;
			map[component] = go.Components.Add( component.GetType(), component.Enabled );
		}

		foreach ( var child in source.Children )
		{
			if ( !child.destroyed )
				CopyTree( child, go, map );
		}
		return go;
	}

	internal IEnumerable<GameObject> SelfAndDescendants()
	{
		yield return this;
		foreach ( var child in Children.ToList() )
		{
			foreach ( var go in child.SelfAndDescendants() )
				yield return go;
		}
	}

	internal List<Component> AllComponents( bool skipDestroyed )
	{
		var list = new List<Component>();
		foreach ( var go in SelfAndDescendants() )
			list.AddRange( skipDestroyed ? go.Components.list.Where( c => !c.destroyed ) : go.Components.list );
		return list;
	}

	/// <summary>Wakes, enables or disables the components below after Enabled or Parent changed.</summary>
	internal void UpdateActiveState() => Component.UpdateStates( AllComponents( true ) );

	public override string ToString() => Name;

	public sealed class NetworkAccessor
	{
		private readonly GameObject go;

		internal NetworkAccessor( GameObject go ) => this.go = go;

		public Connection Owner => go.owner ?? Connection.Local;
		/// <summary>
		/// IsOwner is fixed to true in this stub, whereas in the engine it is true only on the
		/// connection that owns the object.
		/// </summary>
		public bool IsOwner => true;

		/// <summary>
		/// TakeOwnership and DropOwnership only change the stored owner and always return true,
		/// without the network messages the engine sends.
		/// </summary>
		public bool TakeOwnership()
		{
			go.owner = Connection.Local;
			return true;
		}

		public bool DropOwnership()
		{
			go.owner = null;
			return true;
		}
	}
}

public struct CloneConfig
{
	public GameObject Parent;
	public bool StartEnabled;
}

public sealed class GameTransform
{
	private readonly GameObject go;

	internal GameTransform( GameObject go ) => this.go = go;

	public Transform Local
	{
		get => new() { Position = go.LocalPosition, Rotation = go.LocalRotation, Scale = go.LocalScale };
		set
		{
			go.LocalPosition = value.Position;
			go.LocalRotation = value.Rotation;
			go.LocalScale = value.Scale;
		}
	}
}

public sealed class GameTags
{
	private readonly HashSet<string> tags = new( StringComparer.OrdinalIgnoreCase );

	public bool Has( string tag ) => tag is not null && tags.Contains( tag );

	public void Add( string tag )
	{
		if ( !string.IsNullOrEmpty( tag ) )
			tags.Add( tag );
	}

	internal void CopyFrom( GameTags other ) => tags.UnionWith( other.tags );

	public override string ToString() => string.Join( ",", tags );
}

public enum NetworkMode
{
	Never,
	Object
}

// Stand-in for the game engine: a component of a GameObject and its lifecycle.
// OnAwake (once, when its object is first active) -> OnEnabled -> OnStart (next frame start) -> OnFixedUpdate /
// OnUpdate / OnPreRender each frame -> OnDisabled -> OnDestroy. The Scene's frame calls the per-frame methods.
using System.Reflection;
using System.Threading;

namespace Sandbox;

public abstract partial class Component : IValid
{
	internal bool enabled = true;
	internal bool awake;
	internal bool on;
	internal bool started;
	internal bool destroyed;
	private bool tornDown;

	public GameObject GameObject { get; internal set; }
	public Scene Scene => GameObject?.Scene;
	public ComponentList Components => GameObject?.Components;
	public GameObject.NetworkAccessor Network => GameObject?.Network;
	public bool IsProxy => false;

	public virtual bool IsValid => !destroyed && GameObject is not null;

	public bool Enabled
	{
		get => enabled;
		set
		{
			if ( enabled == value )
				return;
			enabled = value;
			UpdateEnabledState();
		}
	}

	public Transform WorldTransform
	{
		get => GameObject.WorldTransform;
		set => GameObject.WorldTransform = value;
	}

	public Vector3 WorldPosition
	{
		get => GameObject.WorldPosition;
		set => GameObject.WorldPosition = value;
	}

	public Rotation WorldRotation
	{
		get => GameObject.WorldRotation;
		set => GameObject.WorldRotation = value;
	}

	public Vector3 WorldScale
	{
		get => GameObject.WorldScale;
		set => GameObject.WorldScale = value;
	}

	public Vector3 LocalPosition
	{
		get => GameObject.LocalPosition;
		set => GameObject.LocalPosition = value;
	}

	public Rotation LocalRotation
	{
		get => GameObject.LocalRotation;
		set => GameObject.LocalRotation = value;
	}

	public Vector3 LocalScale
	{
		get => GameObject.LocalScale;
		set => GameObject.LocalScale = value;
	}

	protected internal virtual void OnAwake() { }
	protected internal virtual void OnEnabled() { }
	protected internal virtual void OnStart() { }
	protected internal virtual void OnFixedUpdate() { }
	protected internal virtual void OnUpdate() { }
	protected internal virtual void OnPreRender() { }
	protected internal virtual void OnDisabled() { }
	protected internal virtual void OnDestroy() { }
	protected virtual void OnValidate() { }
	protected virtual void DrawGizmos() { }

	/// <summary>World bounds of this component, for GameObject.GetBounds (colliders and renderers give theirs).</summary>
	internal virtual BBox? GetWorldBounds() => null;

	/// <summary>Removes the component at the end of the frame; IsValid is false at once.</summary>
	public void Destroy()
	{
		if ( destroyed )
			return;
		destroyed = true;
		if ( Scene is null )
			TearDown();
		else
			Scene.Defer( TearDown );
	}

	/// <summary>Runs <paramref name="action"/> after <paramref name="seconds"/> of scene time, unless cancelled or destroyed first.</summary>
	public void Invoke( float seconds, Action action, CancellationToken ct = default ) =>
		Scene?.AddTimer( this, seconds, action, ct );

	internal void TearDown()
	{
		if ( tornDown )
			return;
		tornDown = true;
		destroyed = true;
		if ( on )
		{
			on = false;
			OnDisabled();
		}
		if ( awake )
			OnDestroy();
		GameObject.Components.list.Remove( this );
	}

	/// <summary>OnAwake once the object is active: [RequireComponent] properties are filled first.</summary>
	internal void Wake()
	{
		if ( awake || destroyed || GameObject.building || !GameObject.Active )
			return;
		awake = true;
		FillRequiredComponents();
		OnAwake();
	}

	/// <summary>Calls OnEnabled or OnDisabled when the component's effective state changed.</summary>
	internal void UpdateEnabledState()
	{
		Wake();
		var shouldBeOn = awake && enabled && !destroyed && !GameObject.building && GameObject.Active;
		if ( shouldBeOn == on )
			return;
		on = shouldBeOn;
		if ( on )
			OnEnabled();
		else
			OnDisabled();
	}

	/// <summary>Wakes all of them first, then enables or disables each.</summary>
	internal static void UpdateStates( List<Component> components )
	{
		foreach ( var component in components )
			component.Wake();
		foreach ( var component in components )
			component.UpdateEnabledState();
	}

	private void FillRequiredComponents()
	{
		for ( var type = GetType(); type != typeof( Component ); type = type.BaseType )
		{
			foreach ( var property in type.GetProperties( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly ) )
			{
				if ( property.GetCustomAttribute<RequireComponentAttribute>() is null || !property.CanWrite || property.GetValue( this ) is Component { IsValid: true } )
					continue;
				var found = GameObject.Components.Find( FindMode.EverythingInSelf ).FirstOrDefault( property.PropertyType.IsInstanceOfType )
					?? GameObject.Components.Add( property.PropertyType, true );
				property.SetValue( this, found );
			}
		}
	}

	public override string ToString() => $"{GameObject?.Name}/{GetType().Name}";

	public interface IUpdateSubscriber : Sandbox.Internal.IUpdateSubscriber { }
	public interface IFixedUpdateSubscriber : Sandbox.Internal.IFixedUpdateSubscriber { }
	public interface IPreRenderSubscriber : Sandbox.Internal.IPreRenderSubscriber { }
	public interface ITriggerListener : Sandbox.Internal.ITriggerListener { }

	/// <summary>Collision callbacks; their members (OnCollisionStart/OnCollisionUpdate(Collision)) come with the physics stand-in.</summary>
	public partial interface ICollisionListener { }

	/// <summary>Called when networking becomes active (Networking.CreateLobby) for the host's own connection.</summary>
	public interface INetworkListener
	{
		void OnActive( Connection connection );
		void OnDisconnected( Connection connection );
	}

	/// <summary>Marker: the component also runs in the editor.</summary>
	public interface ExecuteInEditor { }
}

// Stand-in for the game engine: the components of one GameObject, and searches through its hierarchy.
namespace Sandbox;

/// <summary>
/// Where to search and which components match. A mask with neither Enabled nor Disabled matches both; a
/// component is enabled when it and its object's whole parent chain are enabled.
/// </summary>
[Flags]
public enum FindMode
{
	Enabled = 1,
	Disabled = 2,
	InSelf = 4,
	InParent = 8,
	InAncestors = 16,
	InChildren = 32,
	InDescendants = 64,

	EnabledInSelf = Enabled | InSelf,
	EnabledInSelfAndDescendants = Enabled | InSelf | InDescendants,
	EverythingInSelf = Enabled | Disabled | InSelf,
	EverythingInSelfAndAncestors = Enabled | Disabled | InSelf | InAncestors,
	EverythingInSelfAndDescendants = Enabled | Disabled | InSelf | InDescendants,
	InSelfAndAncestors = InSelf | InAncestors,
	InSelfAndDescendants = InSelf | InDescendants,
}

public sealed class ComponentList
{
	private readonly GameObject owner;
	internal readonly List<Component> list = new();

	internal ComponentList( GameObject owner ) => this.owner = owner;

	public T Create<T>( bool startEnabled = true ) where T : Component => (T)Add( typeof( T ), startEnabled );

	public Component Create( TypeDescription type, bool startEnabled = true ) => Add( type.TargetType, startEnabled );

	/// <summary>The first match in self, then parents, then children (depth first).</summary>
	public T Get<T>( FindMode find ) => GetAll<T>( find ).FirstOrDefault();

	/// <summary>On this object only.</summary>
	public T Get<T>( bool includeDisabled = false ) => Get<T>( includeDisabled ? FindMode.EverythingInSelf : FindMode.EnabledInSelf );

	public IEnumerable<T> GetAll<T>( FindMode find ) => Find( find ).OfType<T>().ToList();

	public T GetInAncestorsOrSelf<T>( bool includeDisabled = false ) =>
		Get<T>( FindMode.InSelf | FindMode.InAncestors | (includeDisabled ? 0 : FindMode.Enabled) );

	public T GetInDescendantsOrSelf<T>( bool includeDisabled = false ) =>
		Get<T>( FindMode.InSelf | FindMode.InDescendants | (includeDisabled ? 0 : FindMode.Enabled) );

	/// <summary>Adds a new component; it wakes and is enabled at once if its object is active.</summary>
	internal Component Add( Type type, bool startEnabled )
	{
		var component = (Component)Activator.CreateInstance( type, true );
		component.GameObject = owner;
		component.enabled = startEnabled;
		list.Add( component );
		component.UpdateEnabledState();
		return component;
	}

	internal IEnumerable<Component> Find( FindMode find )
	{
		var objects = new List<GameObject>();
		if ( find.HasFlag( FindMode.InSelf ) )
			objects.Add( owner );
		if ( find.HasFlag( FindMode.InParent ) && !find.HasFlag( FindMode.InAncestors ) && owner.Parent is not null )
			objects.Add( owner.Parent );
		if ( find.HasFlag( FindMode.InAncestors ) )
		{
			for ( var go = owner.Parent; go is not null; go = go.Parent )
				objects.Add( go );
		}
		if ( find.HasFlag( FindMode.InChildren ) && !find.HasFlag( FindMode.InDescendants ) )
			objects.AddRange( owner.Children );
		if ( find.HasFlag( FindMode.InDescendants ) )
			objects.AddRange( owner.SelfAndDescendants().Skip( 1 ) );

		var both = !find.HasFlag( FindMode.Enabled ) && !find.HasFlag( FindMode.Disabled );
		foreach ( var go in objects )
		{
			foreach ( var component in go.Components.list.ToList() )
			{
				if ( component.destroyed )
					continue;
				var isEnabled = component.enabled && go.Active;
				if ( both || (isEnabled ? find.HasFlag( FindMode.Enabled ) : find.HasFlag( FindMode.Disabled )) )
					yield return component;
			}
		}
	}
}

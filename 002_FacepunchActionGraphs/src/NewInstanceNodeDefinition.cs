/*
 * Provides the "new" node, which creates an instance of the type held in its required `_type`
 * property. OnBind strips that property from the surface and hands the rest to a MethodBinder
 * loaded with the type's constructors. It then renames the result to "New " plus the type's
 * display title and puts `_type` first in the property list. Binders are cached per type under a
 * lock on the dictionary, and clearing the reflection cache empties them. OnBuildExpression maps
 * the bound constructor back to its declaring type to find the same binder.
 */
using System.Collections.Immutable;
using System.Linq.Expressions;
using System.Reflection;
using Facepunch.ActionGraphs.Compilation;

namespace Facepunch.ActionGraphs;

/// <summary>
/// A node definition that creates new instances of a given type.
/// </summary>
public class NewInstanceNodeDefinition : NodeDefinition
{
	/// <inheritdoc />
	public override DisplayInfo DisplayInfo { get; } = new DisplayInfo( "Call Method", "Calls a named method on a given target.", "Common", "directions_run", true );

	/// <summary>
	/// Result is declared as object and appears only in the default binding. Bound bindings take
	/// their outputs from the binder.
	/// </summary>
	protected OutputDefinition Result { get; } = new OutputDefinition( "_result", typeof(object), OutputFlags.None,
		new DisplayInfo( "Result", "The newly created instance.", null, null, false ) );

	/// <summary>
	/// There is one binder per type, holding all of that type's constructors. Every access locks on
	/// this dictionary.
	/// </summary>
	private Dictionary<Type, MethodBinder> BinderCache { get; } =
		new Dictionary<Type, MethodBinder>();

	/// <summary>
	/// CTOR
	/// </summary>
	public NewInstanceNodeDefinition( NodeLibrary nodeLibrary ) : base( nodeLibrary, "new" )
	{
		// This is Required because no input can supply the type to construct.
		DeclaringType = new PropertyDefinition( "_type", typeof( Type ), PropertyFlags.Required,
			new DisplayInfo( "Declaring Type", "Type to create an instance of.", null, null, false ) );

		DefaultBinding = NodeBinding.Create( DisplayInfo,
			properties: [DeclaringType],
			outputs: [Result] );
	}

	protected PropertyDefinition DeclaringType { get; }

	protected NodeBinding DefaultBinding { get; }

	protected override void OnClearReflectionCache()
	{
		lock ( BinderCache )
		{
			BinderCache.Clear();
		}
	}

	/// <summary>
	/// Create a method binder for the given constructor.
	/// </summary>
	public MethodBinder GetBinder( Type declaringType )
	{
		lock ( BinderCache )
		{
			if ( BinderCache.TryGetValue( declaringType, out var binder ) )
			{
				return binder;
			}

			binder = new MethodBinder( NodeLibrary );

			IEnumerable<ConstructorInfo> constructors;

			// If loading the constructors throws, an empty binder is still cached. The type is not
			// retried until the cache is cleared.
			try
			{
				constructors = NodeLibrary.TypeLoader.GetConstructors( declaringType );
			}
			catch
			{
				constructors = [];
			}

			foreach ( var constructor in constructors )
			{
				binder.AddOverload( constructor );
			}

			BinderCache[declaringType] = binder;
			return binder;
		}
	}

	protected override NodeBinding OnBind( BindingSurface surface )
	{
		var properties = surface.Properties;

		// If the property is missing or does not hold a Type, only the fixed Result output and the
		// property are shown.
		if ( properties.TryGetValue( DeclaringType.Name, out var typeInstance ) is false
			 || typeInstance is not Type declaringType )
		{
			return DefaultBinding;
		}

		var binder = GetBinder( declaringType );
		var boundBinding = binder.Bind( surface with
		{
			Properties = properties.Where( x => x.Key != DeclaringType.Name )
				.ToDictionary( x => x.Key, x => x.Value )
		} );

		var declaringTypeDisplay = DisplayInfo.FromAttributes( declaringType );

		// For example, a type whose display title is "Vector3" becomes "New Vector3". The icon is
		// the binder's if set, otherwise the type's, otherwise "add_circle_outline".
		return boundBinding with
		{
			DisplayInfo = boundBinding.DisplayInfo with
			{
				Title = "New " + declaringTypeDisplay.Title,
				Icon = boundBinding.DisplayInfo.Icon ?? declaringTypeDisplay.Icon ?? "add_circle_outline"
			},
			Properties =
			[
				DeclaringType, ..boundBinding.Properties
			]
		};
	}

	protected override Expression OnBuildExpression( INodeExpressionBuilder builder )
	{
		var constructor = builder.GetBindingTarget<ConstructorInfo>();
		// The `!` asserts that the constructor's declaring type is non-null. That type is the key
		// OnBind used for the same binder.
		var binder = GetBinder( constructor.DeclaringType! );

		return binder.BuildExpression( builder );
	}
}

/*
 * Provides the "call" node, which invokes a method picked by the declaring type, method name and
 * static-flag properties. OnBind works out the declaring type from the `_type` property or, for
 * instance calls, from the type connected to the Target input. It then fetches a cached
 * MethodBinder holding every matching overload and lets that binder produce the binding. Finally
 * it puts this node's own three properties at the front of the result. OnBuildExpression gets the
 * bound MethodInfo back from the builder and reaches the same cache through GetBinder. Access to
 * the cache is locked on the dictionary itself, and clearing the reflection cache empties it.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq.Expressions;
using System.Reflection;
using Facepunch.ActionGraphs.Compilation;

namespace Facepunch.ActionGraphs;

/// <summary>
/// A node definition that can call methods on a target.
/// </summary>
public class MethodCallNodeDefinition : NodeDefinition
{
	/// <inheritdoc />
	public override DisplayInfo DisplayInfo { get; } = new DisplayInfo( "Call Method", "Calls a named method on a given target.", "Common", "directions_run", true );

	/// <summary>
	/// The key includes the static flag, so static and instance methods that share a name get
	/// separate binders. Every access locks on this dictionary.
	/// </summary>
	private Dictionary<(Type, string, bool), MethodBinder> BinderCache { get; } =
		new Dictionary<(Type, string, bool), MethodBinder>();

	/// <summary>
	/// CTOR
	/// </summary>
	public MethodCallNodeDefinition( NodeLibrary nodeLibrary ) : base( nodeLibrary, "call" )
	{
		// This is not Required because instance calls can take the declaring type from the Target
		// input instead.
		DeclaringType = new PropertyDefinition( "_type", typeof( Type ), PropertyFlags.None,
			new DisplayInfo( "Declaring Type", "Type containing the method to call.", null, null, false ) );

		MemberName = new PropertyDefinition( "_name", typeof( string ), PropertyFlags.Required,
			new DisplayInfo( "Method Name", "Name of the method to call.", null, null, false ) );

		IsStatic = new PropertyDefinition( "_isStatic", typeof( bool ), PropertyFlags.None,
			new DisplayInfo( "Is Static",
				"If true, the called method is static rather than an instance method.", null, null, false ),
			false );

		InputSignal = InputDefinition.PrimarySignal( "Run", "Triggers the method call." );
		// The with-expression replaces whatever flags the Target helper set, leaving only
		// InputFlags.Target.
		Target = InputDefinition.Target( typeof( object ), null, "Target", "Object to call the method on." ) with
			{Flags = InputFlags.Target};
		OutputSignal = OutputDefinition.PrimarySignal( "Done", "Fires when this node has finished calling the method." );

		// This binding is returned whenever no method can be resolved, so the node still shows its
		// fixed pins and properties.
		DefaultBinding = NodeBinding.Create( DisplayInfo,
			properties: [DeclaringType, MemberName, IsStatic],
			inputs: [InputSignal, Target],
			outputs: [OutputSignal] );
	}

	protected InputDefinition InputSignal { get; }
	protected OutputDefinition OutputSignal { get; }

	protected PropertyDefinition DeclaringType { get; }
	protected PropertyDefinition MemberName { get; }
	protected PropertyDefinition IsStatic { get; }
	
	protected InputDefinition Target { get; }
	
	protected NodeBinding DefaultBinding { get; }

	protected override void OnClearReflectionCache()
	{
		lock ( BinderCache )
			BinderCache.Clear();
	}

	/// <summary>
	/// Create a method binder for the given method.
	/// </summary>
	public MethodBinder GetBinder( MethodInfo method ) => GetBinder( method.DeclaringType, method.Name, method.IsStatic );

	/// <summary>
	/// A cache hit returns the stored binder. Otherwise the binder is filled with each method of
	/// that name on the type whose static-ness matches, then stored.
	/// </summary>
	private MethodBinder GetBinder( Type declaringType, string memberName, bool isStatic )
	{
		lock ( BinderCache )
		{
			if ( BinderCache.TryGetValue( (declaringType, memberName, isStatic), out var binder ) )
				return binder;

			binder = new MethodBinder( NodeLibrary );

			IEnumerable<MethodInfo> methods;
			// If the type loader throws, an empty binder is cached. Lookup is not retried until
			// OnClearReflectionCache runs.
			try
			{
				methods = NodeLibrary.TypeLoader.GetMethods( declaringType, memberName )
					.Where( x => x.IsStatic == isStatic );
			}
			catch
			{
				methods = [];
			}

			foreach ( var method in methods )
				binder.AddOverload( method );

			BinderCache[(declaringType, memberName, isStatic)] = binder;
			return binder;
		}
	}

	protected override NodeBinding OnBind( BindingSurface surface )
	{
		var properties = surface.Properties;
		var inputs = surface.InputTypes;

		// A missing or non-string method name makes binding impossible, so the default binding is
		// returned unchanged.
		if ( properties.TryGetValue( MemberName.Name, out var name ) is false
			 || name is not string memberName )
		{
			return DefaultBinding;
		}

		var isStatic = IsStatic.GetValueOrDefault<bool>( properties );

		Type? declaringType = null;

		if ( properties.TryGetValue( DeclaringType.Name, out var typeInstance )
			 && typeInstance is Type typeInstanceType )
		{
			declaringType = typeInstanceType;
		}

		// For instance calls, the Target input's type fills in a missing declaring type. If
		// `_type` holds a type with open generic parameters, it is replaced by
		// GetGenericInstanceType's result for the target type, when that result is non-null.
		if ( isStatic is false && inputs.TryGetValue( Target.Name, out var targetType ) && targetType is not null )
		{
			if ( declaringType is null )
			{
				declaringType = targetType;
			}
			else if ( declaringType.ContainsGenericParameters
					  && targetType.GetGenericInstanceType( declaringType ) is { } genericInstanceType )
			{
				declaringType = genericInstanceType;
			}
		}

		if ( declaringType is null )
		{

			// The error is attached to the DeclaringType property. Its text depends on whether the
			// call is static.
			return DefaultBinding with
			{
				Messages =
				[
					new NodeBinding.ValidationMessage( DeclaringType, MessageLevel.Error,
						isStatic
							? $"Static method calls require '{DeclaringType.Name}' to be provided."
							: $"Either '{Target.Name}' or '{DeclaringType.Name}' must be provided." )
				]
			};
		}

		var binder = GetBinder( declaringType, memberName, isStatic );
		// `_type` and `_name` are removed so that the binder only sees the properties that belong
		// to the method itself.
		var boundBinding = binder.Bind( surface with
		{
			Properties = properties.Where( x => x.Key != DeclaringType.Name && x.Key != MemberName.Name )
				.ToDictionary( x => x.Key, x => x.Value )
		} );

		// If there is no icon, Action nodes get "directions_run" and all other kinds get
		// "functions".
		if ( boundBinding.DisplayInfo.Icon is null )
		{
			boundBinding = boundBinding with
			{
				DisplayInfo = boundBinding.DisplayInfo with
				{
					Icon = boundBinding.DisplayInfo.Icon ??
						   (boundBinding.Kind == NodeKind.Action ? "directions_run" : "functions")
				}
			};
		}

		// This node's properties are listed first, followed by any properties the binder added.
		return boundBinding with
		{
			Properties =
			[
				DeclaringType, MemberName, IsStatic, ..boundBinding.Properties
			]
		};
	}

	protected override Expression OnBuildExpression( INodeExpressionBuilder builder )
	{
		// GetBinder(MethodInfo) builds its key from the method's DeclaringType, Name and IsStatic.
		// This hits the entry OnBind created when the declaring types agree.
		var method = builder.GetBindingTarget<MethodInfo>();
		var binder = GetBinder( method );

		return binder.BuildExpression( builder );
	}
}

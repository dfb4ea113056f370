/*
 * Binds a node to the best of a set of candidate method or constructor overloads, then builds the
 * LINQ expression that calls the bound target. Overloads are registered with AddOverload, and each
 * one's default NodeBinding is built on first use and cached. Bind(BindingSurface) takes the known
 * property values and input types and scores every overload, inferring generic type arguments
 * first where needed. It then sorts the scores and merges the bindings of the overloads tied for
 * best. BuildExpression expects a builder whose binding targets a MethodBase, and maps each
 * parameter by name to a property, input or output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Facepunch.ActionGraphs.Compilation;

namespace Facepunch.ActionGraphs;

/// <summary>
/// Binds method overloads to nodes.
/// </summary>
public class MethodBinder
{
	/// <summary>
	/// Score for one overload against a surface, where a lower count in each field is better.
	/// Sorting these with Order() puts the best candidate first, using CompareTo.
	/// </summary>
	private readonly record struct ResolvedMethod( MethodBase Method,
		int MissingRequiredParameters,
		int MissingOptionalParameters,
		int UnexpectedParameters,
		int IncorrectTypes,
		int ImplicitConversions ) : IComparable<ResolvedMethod>, IEquatable<ResolvedMethod>
	{
		/// <summary>
		/// Missing optional parameters and implicit conversions lower a candidate's rank but never
		/// make it invalid.
		/// </summary>
		public bool IsValid => MissingRequiredParameters == 0
			&& UnexpectedParameters == 0
			&& IncorrectTypes == 0;

		/// <summary>
		/// Fields are compared in strict priority: missing required, then unexpected, then
		/// incorrect types, then missing optional, then conversions. For example, a candidate with
		/// 0 missing optional and 1 conversion sorts before one with 1 missing optional and 0
		/// conversions.
		/// </summary>
		public int CompareTo( ResolvedMethod other )
		{
			var comparison = MissingRequiredParameters.CompareTo( other.MissingRequiredParameters );
			if ( comparison != 0 ) return comparison;

			comparison = UnexpectedParameters.CompareTo( other.UnexpectedParameters );
			if ( comparison != 0 ) return comparison;

			comparison = IncorrectTypes.CompareTo( other.IncorrectTypes );
			if ( comparison != 0 ) return comparison;

			comparison = MissingOptionalParameters.CompareTo( other.MissingOptionalParameters );
			if ( comparison != 0 ) return comparison;

			comparison = ImplicitConversions.CompareTo( other.ImplicitConversions );
			return comparison;
		}

		/// <summary>
		/// Considers only unexpected parameters and incorrect types, so candidates that differ just
		/// in missing parameters or conversions compare as equal.
		/// </summary>
		public int CompareToRelaxed( ResolvedMethod other )
		{
			var comparison = UnexpectedParameters.CompareTo( other.UnexpectedParameters );
			if ( comparison != 0 ) return comparison;

			comparison = IncorrectTypes.CompareTo( other.IncorrectTypes );
			return comparison;
		}
	}

	/// <summary>
	/// Pairs an overload with its default binding, which is built from the method itself and does
	/// not depend on any surface.
	/// </summary>
	private record OverloadInfo( MethodBase Method, NodeBinding Binding )
	{
		/// <summary>
		/// Each call to `with` returns an updated copy, so the method must be returned and
		/// reassigned by the caller. An argument whose type getter returns null counts as missing
		/// rather than mistyped.
		/// </summary>
		private static ResolvedMethod ResolveParameters<T>( ResolvedMethod method, IReadOnlyCollection<T> parameters,
			Func<string, Type?> getArgType )
			where T : IParameterDefinition
		{
			var methodParams = method.Method.GetParameters();

			foreach ( var definition in parameters )
			{
				var argType = getArgType( definition.Name );
				if ( argType is null )
				{
					method = definition.IsRequired
						? method with { MissingRequiredParameters = method.MissingRequiredParameters + 1 }
						: method with { MissingOptionalParameters = method.MissingOptionalParameters + 1 };

					continue;
				}

				var parameter = methodParams.FirstOrDefault( x => x.Name == definition.Name );
				// Uses the declared type from the binding definition when the method has no
				// parameter with this name.
				var parameterType = parameter?.GetSimpleParameterType() ?? definition.Type;

				if ( !argType.IsAssignableToExtended( parameterType, true ) )
				{
					method = method with { IncorrectTypes = method.IncorrectTypes + 1 };
					continue;
				}

				var conversions = GetImplicitConversionCount( argType, parameterType );
				if ( conversions > 0 )
				{
					method = method with { ImplicitConversions = method.ImplicitConversions + conversions };
				}
			}

			return method;
		}

		/// <summary>
		/// Gives a rough cost for passing `from` where `to` is expected, used only to rank
		/// overloads that both accept the argument. The check here is plain reflection
		/// assignability, so a conversion that only the extended check allows costs 1.
		/// </summary>
		private static int GetImplicitConversionCount( Type from, Type to )
		{
			if ( from == to || from == typeof(Null) )
			{
				return 0;
			}

			if ( !from.IsAssignableTo( to ) )
			{
				return 1;
			}

			if ( to.IsInterface )
			{
				return 1;
			}

			if ( !from.IsValueType && !to.IsValueType )
			{
				// Not a perfect heuristic, and doesn't handle explicit interfaces.
				var inheritance = 1;
				// Counts base-type steps until `to` is reached or the chain ends. For C : B : A,
				// going from C to A gives 2, and going from string to object gives 1.
				while ( from.BaseType is { } parent && parent != to )
				{
					++inheritance;
					from = parent;
				}

				return inheritance;
			}

			if ( from.IsValueType && to is { IsConstructedGenericType: true }
				&& to.GetGenericTypeDefinition() == typeof(Nullable<>) )
			{
				// Wrapping an int as int? costs 1. Any other value type assignable to a Nullable<>
				// costs 2.
				return from == to.GetGenericArguments()[0] ? 1 : 2;
			}

			return 1;
		}

		/// <summary>
		/// Unresolved type arguments are counted as missing required parameters. A generic method
		/// that fails to construct counts its type arguments as incorrect types. Properties are
		/// scored by the runtime type of their value, so a property that holds null counts as
		/// missing.
		/// </summary>
		public ResolvedMethod Resolve( BindingSurface surface )
		{
			MethodInfo? method = null;

			var (missingTypeArgs, declaredTypeArgs) = Method is MethodInfo { IsGenericMethodDefinition: true } genericMethod
				? MethodBinder.TryResolveTypeArguments( genericMethod, surface, out method )
				: default;

			// Scores the constructed generic method when inference succeeded, so parameter types
			// contain no open generic parameters.
			var resolved = new ResolvedMethod( method ?? Method, missingTypeArgs, 0, 0, declaredTypeArgs, 0 );

			resolved = ResolveParameters( resolved, Binding.Properties,
				name => surface.Properties.TryGetValue( name, out var value ) ? value?.GetType() : null );

			resolved = ResolveParameters( resolved, Binding.Inputs, name => surface.InputTypes.GetValueOrDefault( name ) );
			return resolved;
		}
	}

	/// <summary>
	/// A null value means the overload is known but its binding has not been built yet, or has been
	/// invalidated. GetKnownOverloadInfo fills it in lazily.
	/// </summary>
	private readonly Dictionary<MethodBase, OverloadInfo?> _overloads = new();

	/// <param name="library">Library that this overload group belongs to.</param>
	public MethodBinder( NodeLibrary library )
	{
		Library = library;
	}

	/// <summary>
	/// Library that this overload group belongs to.
	/// </summary>
	public NodeLibrary Library { get; }

	/// <summary>
	/// The total number of method overloads known about.
	/// </summary>
	public int OverloadCount => _overloads.Count;

	/// <summary>
	/// Add an overload that this node may bind to, if valid.
	/// </summary>
	/// <param name="method">The method to try binding to.</param>
	public void AddOverload( MethodBase method )
	{
		// Adding an overload that is already present also discards its cached binding.
		_overloads[method] = null;
	}

	/// <summary>
	/// Remove all overloads that belong to a certain assembly.
	/// </summary>
	/// <param name="assembly">The assembly to remove all overloads for.</param>
	/// <returns><see langword="true"/> if any overloads were removed, <see langword="false"/> otherwise.</returns>
	public bool RemoveOverloads( Assembly assembly )
	{
		// Takes a snapshot with ToArray before removing, because the dictionary cannot change
		// while its keys are being enumerated.
		var methods = _overloads.Keys.Where( x => x.Module.Assembly == assembly ).ToArray();
		if ( methods.Length == 0 )
		{
			return false;
		}

		foreach ( var method in methods )
		{
			_overloads.Remove( method );
		}

		return true;
	}

	internal void DefaultBindingsInvalidated()
	{
		// Snapshots the keys so that values can be reset to null without disturbing the
		// enumeration. Each binding is then rebuilt on its next use.
		foreach ( var method in _overloads.Keys.ToArray() )
		{
			_overloads[method] = null;
		}
	}

	/// <summary>
	/// Bind to a specific overload. If the method is <see langword="null"/>, an error binding is returned.
	/// </summary>
	/// <param name="method">The overload to use.</param>
	/// <returns>The relevant node binding.</returns>
	public NodeBinding Bind( MethodBase? method )
	{
		if ( method is null )
		{
			return NodeBinding.Create( DisplayInfo.Unknown, null!, null!, null, [
				new NodeBinding.ValidationMessage( null, MessageLevel.Error, "Unable to resolve method.", null )
			], null, false, null );
		}

		// Registered overloads reuse the cached binding. Any other method gets a fresh binding
		// that is not stored.
		if ( GetKnownOverloadInfo( method ) is { } info )
		{
			return info.Binding;
		}

		return NodeBinding.FromMethodBase( method, Library );
	}

	private OverloadInfo? GetKnownOverloadInfo( MethodBase? method )
	{
		if ( method is null ||
			!_overloads.TryGetValue( method, out var info ) )
		{
			return null;
		}

		// Builds the binding and stores it in both the local and the dictionary, so later calls
		// return the same instance.
		info ??= _overloads[method] = new OverloadInfo( method, NodeBinding.FromMethodBase( method, Library ) );
		return info;
	}

	/// <summary>
	/// Bind a suitable method overload based on known arguments.
	/// If nothing is known, default bindings are returned.
	/// </summary>
	/// <param name="surface">The set of known input types.</param>
	/// <returns>The relevant node binding.</returns>
	public NodeBinding Bind( BindingSurface surface )
	{
		// With no registered overloads, the result is the error binding from Bind(null).
		if ( _overloads.Count == 0 )
		{
			return Bind( null );
		}

		// Every key comes from the dictionary, so GetKnownOverloadInfo never returns null here.
		// Order() sorts ascending using ResolvedMethod.CompareTo, which puts the best score at
		// index 0.
		var overloads = _overloads.Keys.Select( GetKnownOverloadInfo )
			.Select( x => x!.Resolve( surface ) )
			.Order().ToArray();

		if ( overloads.Length == 0 )
		{
			// Retries with the empty surface, and returns the error binding if the surface was
			// already empty.
			return surface == BindingSurface.Empty
				? Bind( null )
				: Bind( BindingSurface.Empty );
		}

		if ( overloads[0].IsValid )
		{
			// Merges every valid overload that ties exactly with the best one, so that ambiguous
			// matches produce a combined binding.
			var validMethods = overloads
				.Where( x => x.CompareTo( overloads[0] ) == 0 )
				.Select( x => Bind( x.Method ) );

			return NodeBinding.Merge( [.. validMethods] );
		}

		// When even the best candidate is invalid, overloads tied with it on unexpected parameters
		// and incorrect types are merged. This lets the node still show a binding while it has
		// missing inputs.
		var kindaValidMethods = overloads
			.Where( x => x.CompareToRelaxed( overloads[0] ) == 0 )
			.Select( x => Bind( x.Method ) );

		return NodeBinding.Merge( [.. kindaValidMethods] );
	}

	/// <summary>
	/// A property takes precedence over an input with the same name, even when the property's value
	/// is null.
	/// </summary>
	private static Type? GetArgumentType( BindingSurface surface, string name )
	{
		return surface.Properties.TryGetValue( name, out var value )
			? value?.GetType()
			: surface.InputTypes.GetValueOrDefault( name );
	}

	/// <summary>
	/// Type arguments come first from properties named after the generic parameter whose values are
	/// Types, then from argument types, then from constraints on other type arguments. It returns
	/// (missing, 0) with a null method when any stay unknown, (0, count) when construction fails,
	/// and (0, 0) with the constructed method on success.
	/// </summary>
	private static (int MissingTypeArgs, int DeclaredTypeArgs) TryResolveTypeArguments( MethodInfo method,
		BindingSurface surface, out MethodInfo? resolved )
	{
		if ( !method.IsGenericMethodDefinition )
		{
			resolved = method;
			return (0, 0);
		}

		var parameterTypes = method.GetParameters().Select( x => x.GetSimpleParameterType() ).ToArray();
		var argumentTypes = method.GetParameters().Select( x => GetArgumentType( surface, x.Name ) ).ToArray();

		var genericToSpecific = new Dictionary<Type, Type>();
		var genericArguments = method.GetGenericArguments();

		foreach ( var genericArgument in genericArguments )
		{
			// Property values that are not Types are ignored, which leaves that type argument to
			// be inferred.
			if ( surface.Properties.TryGetValue( genericArgument.Name, out var value ) )
			{
				if ( value is not Type type )
				{
					continue;
				}

				genericToSpecific[genericArgument] = type;
				continue;
			}
		}

		for ( var i = 0; i < parameterTypes.Length; ++i )
		{
			var parameterType = parameterTypes[i];
			var argumentType = argumentTypes[i];

			if ( argumentType is null )
			{
				continue;
			}

			// Explicit entries from properties win here, because TraverseTypes never overwrites an
			// existing mapping.
			TraverseTypes( genericToSpecific, parameterType, argumentType );
		}

		var resolvedTypes = new List<Type>();
		var missingTypeArgCount = 0;
		foreach ( var generic in genericArguments )
		{
			// Results are added in the method's generic-argument order, which MakeGenericMethod
			// requires.
			if ( genericToSpecific.TryGetValue( generic, out var specific ) )
			{
				resolvedTypes.Add( specific );
			}
			else if ( InferTypeFromInterfaces( genericToSpecific, generic, genericArguments, out specific ) )
			{
				resolvedTypes.Add( specific );
			}
			else
			{
				++missingTypeArgCount;
			}
		}

		if ( missingTypeArgCount > 0 )
		{
			resolved = null;
			return (missingTypeArgCount, 0);
		}

		var types = resolvedTypes.ToArray();
		try
		{
			// MakeGenericMethod throws when an inferred type breaks a generic constraint, and the
			// catch turns that into a scored failure rather than an error.
			resolved = method.MakeGenericMethod( types );
			return (0, 0);
		}
		catch
		{
			Helpers.Assert( types.Length > 0 );

			resolved = null;
			return (0, types.Length);
		}
	}

	/// <summary>
	/// Matches the shape of a parameter type against an argument type, recording the first concrete
	/// type found for each generic parameter. For parameter IEnumerable&lt;T&gt; and argument
	/// List&lt;int&gt;, IEnumerable&lt;int&gt; is found among List&lt;int&gt;'s interfaces, and
	/// recursion then maps T to int.
	/// </summary>
	private static void TraverseTypes( Dictionary<Type, Type> genericToSpecific, Type parameterType, Type argumentType )
	{
		if ( parameterType.IsGenericParameter )
		{
			var hadType = genericToSpecific.ContainsKey( parameterType );
			if ( hadType )
			{
				return;
			}

			genericToSpecific[parameterType] = argumentType;
			return;
		}

		// Arrays are matched on their element types, so T[] against string[] maps T to string.
		if ( parameterType.IsArray && argumentType.IsArray )
		{
			var paramElementType = parameterType.GetElementType();
			var argElementType = argumentType.GetElementType();
			if ( paramElementType is not null &&
				 argElementType is not null )
			{
				TraverseTypes( genericToSpecific, paramElementType, argElementType );
				return;
			}
		}

		if ( parameterType.IsGenericType )
		{
			var parameterTypeArgs = parameterType.GetGenericArguments();
			var knownArgs = GetKnownArguments( parameterTypeArgs, genericToSpecific );
			var genericDef = parameterType.GetGenericTypeDefinition();

			// Narrows the argument to its own constructed form of the parameter's generic
			// definition. When nothing matches, nothing is inferred.
			var constructedType = FindMatchingConstructedGenericTypes( argumentType, genericDef, knownArgs )
				.SingleOrDefault();

			if ( constructedType is null )
			{
				return;
			}

			argumentType = constructedType;
		}

		if ( !parameterType.IsGenericType || !argumentType.IsGenericType )
		{
			return;
		}

		// Identical types contain nothing left to learn.
		if ( parameterType == argumentType )
		{
			return;
		}

		var paramGenericDef = parameterType.GetGenericTypeDefinition();
		var argGenericDef = argumentType.GetGenericTypeDefinition();

		if ( paramGenericDef != argGenericDef )
		{
			return;
		}

		var paramComponents = parameterType.GetGenericArguments();
		var argComponents = argumentType.GetGenericArguments();

		for ( var i = 0; i < paramComponents.Length; ++i )
		{
			var paramComponent = paramComponents[i];
			var argComponent = argComponents[i];

			TraverseTypes( genericToSpecific, paramComponent, argComponent );
		}
	}

	/// <summary>
	/// Infers a type argument from a constraint on another type argument that is already resolved.
	/// For M&lt;TList, TItem&gt; where TList : IList&lt;TItem&gt; and TList is List&lt;string&gt;,
	/// IList&lt;string&gt; is found on List&lt;string&gt;, so TItem is string.
	/// </summary>
	private static bool InferTypeFromInterfaces( Dictionary<Type, Type> genericToSpecific, Type genericArgument,
		Type[] genericArguments, [NotNullWhen( true )] out Type? specificType )
	{
		foreach ( var constraintType in genericArguments )
		{
			if ( constraintType == genericArgument )
			{
				continue;
			}

			if ( !genericToSpecific.TryGetValue( constraintType, out var specific ) )
			{
				continue;
			}

			foreach ( var constraint in constraintType.GetGenericParameterConstraints() )
			{
				if ( !constraint.IsConstructedGenericType )
				{
					continue;
				}

				var constraintArgs = constraint.GetGenericArguments();
				var constraintIndex = Array.IndexOf( constraintArgs, genericArgument );

				if ( constraintIndex == -1 )
				{
					continue;
				}

				var constraintKnownArgs = GetKnownArguments( constraintArgs, genericToSpecific );
				var constraintDef = constraint.GetGenericTypeDefinition();

				// Reads the type at the constraint's position from each matching constructed type,
				// and accepts only a single distinct candidate.
				var candidate = FindMatchingConstructedGenericTypes( specific, constraintDef, constraintKnownArgs )
					.Select( x => x.GetGenericArguments()[constraintIndex] )
					.Distinct()
					.SingleOrDefault();

				if ( candidate is null )
				{
					continue;
				}

				specificType = candidate;
				return true;
			}
		}

		specificType = null;
		return false;
	}

	/// <summary>
	/// Concrete types are kept as they are, resolved generic parameters are replaced, and
	/// unresolved ones become null, which acts as a wildcard in IsMatchingGenericType.
	/// </summary>
	private static Type?[] GetKnownArguments( Type[] genericArguments, Dictionary<Type, Type> genericToSpecific )
	{
		return genericArguments
			.Select( x => x.IsGenericParameter
					? genericToSpecific.TryGetValue( x, out var value ) ? value : null
					: x )
			.ToArray();
	}

	private static bool IsMatchingGenericType( Type type, Type genericTypeDef, Type?[] genericArguments )
	{
		if ( !type.IsConstructedGenericType || type.GetGenericTypeDefinition() != genericTypeDef )
		{
			return false;
		}

		var args = type.GetGenericArguments();

		for ( var i = 0; i < args.Length; ++i )
		{
			if ( genericArguments[i] is null )
			{
				continue;
			}

			// A known argument must be assignable, by the extended check, to the candidate's
			// argument in the same position. Null entries match any type.
			if ( !genericArguments[i]!.IsAssignableToExtended( args[i], true ) )
			{
				return false;
			}
		}

		return true;
	}

	private static IEnumerable<Type> FindMatchingConstructedGenericTypes( Type type, Type genericTypeDef,
		Type?[] genericArguments )
	{
		// For an interface definition, the argument itself is returned if it matches; otherwise
		// every matching implemented interface is returned. Class definitions walk the base chain,
		// starting with the type itself.
		if ( genericTypeDef.IsInterface )
		{
			if ( type.IsInterface &&
				IsMatchingGenericType( type, genericTypeDef, genericArguments ) )
			{
				yield return type;
				yield break;
			}

			foreach ( var iface in type.GetInterfaces() )
			{
				if ( IsMatchingGenericType( iface, genericTypeDef, genericArguments ) )
				{
					yield return iface;
				}
			}

			yield break;
		}

		Type? current = type;
		do
		{
			if ( IsMatchingGenericType( current, genericTypeDef, genericArguments ) )
			{
				yield return current;
			}

			current = current.BaseType;
		} while ( current is not null );
	}

	/// <summary>
	/// Each parameter is resolved by name against properties first, then inputs, then outputs. A
	/// parameter that matches none of them throws NotImplementedException.
	/// </summary>
	private static Expression[] PrepareArguments( INodeExpressionBuilder builder )
	{
		var binding = builder.Binding;
		var parameters = ((MethodBase)binding.Target!).GetParameters();
		var arguments = new Expression[parameters.Length];

		for ( var i = 0; i < parameters.Length; ++i )
		{
			var param = parameters[i];
			var name = param.Name;

			if ( binding.Properties.FirstOrDefault( x => x.Name == name ) is { } property )
			{
				arguments[i] = builder.GetPropertyValue( property );
				continue;
			}

			if ( binding.Inputs.FirstOrDefault( x => x!.Name == name ) is { } input )
			{
				// Input<T> parameters are built through a non-public constructor taking Func<T>,
				// so the input is read lazily inside the callee rather than evaluated before the
				// call.
				arguments[i] = param.ParameterType.IsGenericType && param.ParameterType.GetGenericTypeDefinition() == typeof(Input<>)
					? Expression.New( param.ParameterType
						.GetConstructor( BindingFlags.NonPublic | BindingFlags.Instance,
							[typeof(Func<>).MakeGenericType( input.Type )] )!,
						builder.GetInputValueFunc( input ) )
					: builder.GetInputValue( input );

				continue;
			}

			if ( binding.Outputs.FirstOrDefault( x => x!.Name == name ) is { } output )
			{
				if ( param.IsOut )
				{
					Helpers.Assert( param.ParameterType.IsByRef );
					var variable = builder.GetOutputValue( output );

					// Action nodes get a fresh local, defined as the output's value. Other node
					// kinds pass the output's existing local variable.
					if ( builder.Binding.Kind == NodeKind.Action )
					{
						var local = builder.CreateLocal( output.Type, builder.Node.Outputs[name].ToString() );
						variable.Define( local );

						arguments[i] = local;
					}
					else
					{
						arguments[i] = variable.GetLocalVariable();
					}

					continue;
				}

				// Any output that is not an out parameter must be a signal, and it is passed as a
				// delegate that runs that signal.
				Helpers.Assert( output.IsSignal );
				arguments[i] = BuildOutputSignalDelegate( builder, param.ParameterType, output );
				continue;
			}

			throw new NotImplementedException();
		}

		return arguments;
	}

	/// <summary>
	/// Each parameter of the delegate's Invoke becomes a lambda parameter, and each is defined as
	/// the value of the signal output named by GetOutputName(signal, parameter). The lambda body
	/// then runs the signal.
	/// </summary>
	private static LambdaExpression BuildOutputSignalDelegate( INodeExpressionBuilder builder, Type delegateType,
		OutputDefinition signalOutputDef )
	{
		var node = builder.Node;
		var signalOutput = node.Outputs[signalOutputDef.Name];

		var invoke = delegateType.GetMethod( "Invoke" )!;
		var parameters = invoke.GetParameters().Select( x =>
				(Definition: node.Outputs[NodeBinding.GetOutputName( signalOutputDef.Name, x.Name! )].Definition,
					Parameter: Expression.Parameter( x.ParameterType, x.Name! )) )
			.ToArray();

		var parameterExpressions = parameters.Select( x => x.Parameter ).ToArray();

		foreach ( var (definition, expression) in parameters )
		{
			builder.GetOutputValue( signalOutputDef, definition ).Define( expression );
		}

		Expression result = builder.RunOutputSignal( signalOutputDef );
		// Delegates that return a Task need the signal body converted to a task expression so that
		// its type matches.
		if ( invoke.ReturnType.IsAssignableTo( typeof(Task) ) )
		{
			result = result.ToTaskExpression();
		}

		return Expression.Lambda( delegateType, result, signalOutput.GetLambdaName(), parameterExpressions );
	}

	/// <summary>
	/// Build an expression that calls the relevant method for a given <see cref="INodeExpressionBuilder"/>.
	/// </summary>
	/// <param name="builder">The builder to use.</param>
	/// <returns>An expression that calls the properly bound method.</returns>
	public Expression BuildExpression( INodeExpressionBuilder builder )
	{
		// Instance methods are called on the input marked IsTarget. A constructor becomes
		// Expression.New, and any other MethodBase throws.
		var args = PrepareArguments( builder );
		var binding = builder.Binding;
		var target = (MethodBase)binding.Target!;

		Expression result;
		if ( target is MethodInfo method )
		{
			result = target.IsStatic
				? Expression.Call( method, args )
				: Expression.Call( builder.GetInputValue( binding.Inputs.First( x => x.IsTarget ) ), method, args );
		}
		else if ( target is ConstructorInfo constructor )
		{
			result = Expression.New( constructor, args );
		}
		else
		{
			throw new NotImplementedException();
		}

		// A "_result" output receives the call's return value through ContinueWithResult. For
		// action nodes, a local is created first unless the output is a NullOutputValue.
		var resultDef = binding.Outputs.FirstOrDefault( x => x.Name == "_result" );
		if ( resultDef is not null )
		{
			Helpers.Assert( result.Type != typeof(void), "Expected return value." );
			var variable = builder.GetOutputValue( resultDef );

			if ( builder.Node.Kind == NodeKind.Action && variable is not NullOutputValue )
			{
				var local = builder.CreateLocal( resultDef.Type, builder.Node.Outputs[resultDef.Name].ToString() );
				variable.Define( local );
			}

			result = result.ContinueWithResult( variable.Assign, builder.Node.GetLambdaName( "AssignResult" ),
				isNotAsync: true );
		}

		return result;
	}
}

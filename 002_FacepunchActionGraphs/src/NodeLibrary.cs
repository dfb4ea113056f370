/*
 * Keeps a registry of node definitions keyed by identifier, ignoring case, and answers lookups by
 * identifier, delegate, method, declaring type plus method name, or expression type. The
 * constructor builds the fixed built-in definitions once, then Reset refills the registry from
 * them and scans the assembly that holds Nodes.Math. AddAssembly scans an assembly's types,
 * constructors, methods and properties for node attributes, and members that share an identifier
 * become overloads of one MethodNodeDefinition. After each scan every definition has its default
 * bindings invalidated and its reflection cache cleared. The class also classifies methods as pure
 * or not, and tracks live graph instances per Guid under a lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Facepunch.ActionGraphs
{
	/// <summary>
	/// A library of nodes that represent built-in and discovered operations.
	/// </summary>
	public sealed class NodeLibrary
	{
		/// <summary>
		/// Keyed by the assembly's simple name, so only one assembly per name is tracked; adding a
		/// different assembly with the same name first removes the old one.
		/// </summary>
		private readonly Dictionary<string, Assembly> _addedAssemblies = [];
		/// <summary>
		/// Lookup ignores case, so "Foo" and "foo" are one key and Add throws if both are added.
		/// </summary>
		private readonly Dictionary<string, NodeDefinition> _all = new( StringComparer.OrdinalIgnoreCase );
		/// <summary>
		/// Created once by the constructor and never cleared; Reset copies these back into _all
		/// after clearing it.
		/// </summary>
		private readonly List<NodeDefinition> _builtIn = new();
		/// <summary>
		/// Holds placeholder definitions for identifiers that are not registered; neither Reset nor
		/// assembly changes clear it.
		/// </summary>
		private readonly Dictionary<string, MissingNodeDefinition> _missing = new( StringComparer.OrdinalIgnoreCase );
		/// <summary>
		/// For each graph Guid, a weak table holds the graph instances that share it without
		/// keeping them alive. Every access locks this dictionary itself.
		/// </summary>
		private readonly Dictionary<Guid, ConditionalWeakTable<ActionGraph, object>> _allGraphs = [];

		/// <summary>
		/// Pairs of open generic type (or Array) and method name. IsPure maps a constructed
		/// declaring type to its generic definition before the lookup, so List&lt;int&gt;.IndexOf
		/// matches (List&lt;&gt;, "IndexOf"). Only the name is compared, so every overload of a
		/// listed name counts as pure.
		/// </summary>
		private static HashSet<(Type , string)> PureSystemMethods { get; } =
		[
			( typeof( HashSet<> ), "Contains" ),
			( typeof( HashSet<> ), "IsProperSubsetOf" ),
			( typeof( HashSet<> ), "IsProperSupersetOf" ),
			( typeof( HashSet<> ), "IsSubsetOf" ),
			( typeof( HashSet<> ), "IsSupersetOf" ),
			( typeof( HashSet<> ), "Overlaps" ),
			( typeof( HashSet<> ), "TryGetValue" ),
			( typeof( List<> ), "AsReadOnly" ),
			( typeof( List<> ), "BinarySearch" ),
			( typeof( List<> ), "Contains" ),
			( typeof( List<> ), "GetRange" ),
			( typeof( List<> ), "IndexOf" ),
			( typeof( List<> ), "LastIndexOf" ),
			( typeof( List<> ), "ToArray" ),
			( typeof( Dictionary<, > ), "TryGetValue" ),
			( typeof( Dictionary<, > ), "ContainsKey" ),
			( typeof( Dictionary<, > ), "ContainsValue" ),
			( typeof( Array ), "Empty" ),
			( typeof( Array ), "AsReadOnly" ),
			( typeof( Array ), "BinarySearch" ),
			( typeof( Array ), "Clone" ),
			( typeof( Array ), "CreateInstance" ),
			( typeof( Array ), "GetLength" ),
			( typeof( Array ), "GetLongLength" ),
			( typeof( Array ), "GetLowerBound" ),
			( typeof( Array ), "GetUpperBound" ),
			( typeof( Array ), "GetValue" ),
			( typeof( Array ), "IndexOf" ),
			( typeof( Array ), "LastIndexOf" ),

		];

		/// <summary>
		/// The built-ins must all be in _builtIn before Reset runs, because Reset adds them to _all
		/// before it scans. Reset throws an AggregateException if scanning the library's own
		/// assembly reports any member error.
		/// </summary>
		public NodeLibrary( ITypeLoader typeLoader, IGraphLoader? graphLoader = null )
		{
			TypeLoader = typeLoader;
			GraphLoader = graphLoader ?? new DefaultGraphLoader();

			// Each getter-only property is set inside the Add call, so the property and the list
			// entry hold the same instance.
			_builtIn.Add( Input = new InputNodeDefinition( this ) );
			_builtIn.Add( InputValue = new InputValueNodeDefinition( this ) );
			_builtIn.Add( Output = new OutputNodeDefinition( this ) );
			_builtIn.Add( Graph = new GraphNodeDefinition( this ) );
			_builtIn.Add( Variable = new VariableNodeDefinition( this ) );
			_builtIn.Add( Constant = new ConstantNodeDefinition( this ) );
			_builtIn.Add( Property = new PropertyNodeDefinition( this ) );
			_builtIn.Add( CallMethod = new MethodCallNodeDefinition( this ) );
			_builtIn.Add( NewInstance = new NewInstanceNodeDefinition( this ) );
			_builtIn.Add( NoOperation = new NoOperationNodeDefinition( this ) );
			_builtIn.Add( Comment = new CommentNodeDefinition( this ) );

			// Unary operations
			AddBuiltIn( ExpressionType.UnaryPlus, "Arithmetic", "add",
				"A unary plus operation, such as (+a). The result of a predefined unary plus operation is the value of the operand, but user-defined implementations might have unusual results.", null, "a" );
			AddBuiltIn( ExpressionType.Negate, "Arithmetic", "remove",
				"An arithmetic negation operation, such as (-a).", null, "a" );
			// Both Not operators pass an explicit identifier ("not" and "compliment"), which keeps
			// the two definitions for one ExpressionType apart. Reset adds them with
			// Dictionary.Add, which would throw on a repeated identifier.
			AddBuiltIn( ExpressionType.Not, "not", "Boolean", "priority_high",
				"A logical negation operation. In C#, it is equivalent to (!a) for Boolean values.", typeof( bool ),
				("a", typeof( bool )) );
			AddBuiltIn( ExpressionType.Not, "compliment", "Bitwise", "~",
				"A bitwise complement operation. In C#, it is equivalent to (~a) for integral types.", null, "a" );

			// Math
			AddBuiltIn( ExpressionType.Add, "Arithmetic", "add",
				"An addition operation, such as a + b, without overflow checking, for numeric operands.", null, "a",
				"b" );
			AddBuiltIn( ExpressionType.Subtract, "Arithmetic", "remove",
				"A subtraction operation, such as (a - b), without overflow checking, for numeric operands.", null, "a",
				"b" );
			AddBuiltIn( ExpressionType.Multiply, "Arithmetic", "clear",
				"A multiplication operation, such as (a * b), without overflow checking, for numeric operands.", null,
				"a", "b" );
			AddBuiltIn( ExpressionType.Divide, "Arithmetic", "÷",
				"A division operation, such as (a / b), for numeric operands.", null, "a", "b" );
			AddBuiltIn( ExpressionType.Modulo, "Arithmetic", "percent",
				"An arithmetic remainder operation, such as (a % b).", null, "a", "b" );

			// Bitwise
			AddBuiltIn( ExpressionType.And, "Bitwise", "&", "A bitwise or logical AND operation, such as (a & b).",
				null, "a", "b" );
			AddBuiltIn( ExpressionType.Or, "Bitwise", "|", "A bitwise or logical OR operation, such as (a | b).",
				null, "a", "b" );
			AddBuiltIn( ExpressionType.ExclusiveOr, "Bitwise", "^", "A bitwise or logical XOR operation, such as (a ^ b).",
				null, "a", "b" );

			// Boolean
			AddBuiltIn( ExpressionType.AndAlso, "Boolean", "&&",
				"A conditional AND operation that evaluates the second operand only if the first operand evaluates to true, such as (a && b).",
				typeof( bool ), ("a", typeof( bool )), ("b", typeof( bool ), true) );
			AddBuiltIn( ExpressionType.OrElse, "Boolean", "||",
				"A short-circuiting conditional OR operation, such as (a || b).", typeof( bool ),
				("a", typeof( bool )), ("b", typeof( bool ), true) );

			// Comparison
			AddBuiltIn( ExpressionType.Coalesce, "Comparison", "??",
				"A node that represents a null coalescing operation, such as (a ?? b).", null, "a", ("b", true) );
			AddBuiltIn( ExpressionType.Equal, "Comparison", "=",
				"A node that represents an equality comparison, such as (a == b).", typeof( bool ), "a", "b" );
			AddBuiltIn( ExpressionType.NotEqual, "Comparison", "≠",
				"An inequality comparison, such as (a != b).", typeof( bool ), "a", "b" );
			AddBuiltIn( ExpressionType.GreaterThan, "Comparison", ">",
				"A \"greater than\" comparison, such as (a > b).", typeof( bool ), "a", "b" );
			AddBuiltIn( ExpressionType.GreaterThanOrEqual, "Comparison", "≥",
				"A \"greater than or equal to\" comparison, such as (a >= b).", typeof( bool ), "a", "b" );
			AddBuiltIn( ExpressionType.LessThan, "Comparison", "<", "A \"less than\" comparison, such as (a < b).",
				typeof( bool ), "a", "b" );
			AddBuiltIn( ExpressionType.LessThanOrEqual, "Comparison", "≤",
				"A \"less than or equal to\" comparison, such as (a <= b).", typeof( bool ), "a", "b" );

			// Conditional
			AddBuiltIn( ExpressionType.Conditional, "Boolean", "question_mark",
				"A conditional operation, such as (x ? a : b).", null, ("x", typeof( bool )), ("a", true), ("b", true) );

			Reset();
		}

		/// <summary>
		/// All defined nodes.
		/// </summary>
		public IReadOnlyDictionary<string, NodeDefinition> All => _all;

		/// <summary>
		/// An entry point for an extracted graph.
		/// </summary>
		public NodeDefinition Input { get; }

		/// <summary>
		/// An entry point for providing additional values to an extracted graph.
		/// </summary>
		public NodeDefinition InputValue { get; }

		/// <summary>
		/// An exit point for an extracted graph.
		/// </summary>
		public NodeDefinition Output { get; }

		/// <summary>
		/// A node that represents a sub-graph of action nodes.
		/// </summary>
		public NodeDefinition Graph { get; }

		/// <summary>
		/// A node that retrieves the value of a variable.
		/// </summary>
		public NodeDefinition Variable { get; }

		/// <summary>
		/// A node that represents a constant value.
		/// </summary>
		public NodeDefinition Constant { get; }

		/// <summary>
		/// A node that gets or sets the value of a property.
		/// </summary>
		public NodeDefinition Property { get; }

		/// <summary>
		/// A node that represents a method call.
		/// </summary>
		public NodeDefinition CallMethod { get; }

		/// <summary>
		/// A node that represents a constructor call.
		/// </summary>
		public NodeDefinition NewInstance { get; }

		public NodeDefinition NoOperation { get; }

		/// <summary>
		/// A node that provides a description for other nodes.
		/// </summary>
		public NodeDefinition Comment { get; }

		/// <summary>
		/// An interface to load <see cref="Type"/> instances.
		/// </summary>
		public ITypeLoader TypeLoader { get; }

		/// <summary>
		/// An interface to load graphs for <see cref="GraphNodeDefinition"/> nodes.
		/// </summary>
		public IGraphLoader GraphLoader { get; }

		/// <summary>
		/// Gets the generation of all node definitions in this library.
		/// This is incremented each time an assembly is added to this library.
		/// </summary>
		internal int Generation { get; private set; }

		/// <summary>
		/// Gets whether a <see cref="VoidTaskFaulted"/> handler is assigned.
		/// </summary>
		internal bool HasVoidTaskFaultHandler => VoidTaskFaulted is not null;

		public event VoidTaskFaultHandler? VoidTaskFaulted;

		/// <summary>
		/// Only appends to _builtIn, so the definition reaches _all when Reset runs. The title
		/// comes from ExpressionType.ToString(), and the group is nested under "Operators":
		/// "Arithmetic" gives "Operators/Arithmetic", and null gives plain "Operators".
		/// </summary>
		private void AddBuiltIn( ExpressionType type, string group, string icon,
			string description,
			Type? returnType, params ExpressionNodeDefinition.OperandInfo[] operands )
		{
			_builtIn.Add( new ExpressionNodeDefinition( this, type, new DisplayInfo( type.ToString(), description, group is not null ? $"Operators/{group}" : "Operators", icon ), returnType, operands ) );
		}

		/// <summary>
		/// Same as the overload above, but passes an explicit identifier through to
		/// ExpressionNodeDefinition.
		/// </summary>
		private void AddBuiltIn( ExpressionType type, string identifier, string group, string icon,
			string description,
			Type? returnType, params ExpressionNodeDefinition.OperandInfo[] operands )
		{
			_builtIn.Add( new ExpressionNodeDefinition( this, type, new DisplayInfo( type.ToString(), description, group is not null ? $"Operators/{group}" : "Operators", icon ), returnType, operands, identifier ) );
		}

		/// <summary>
		/// Adds the given <paramref name="definition"/> to this library.
		/// </summary>
		public void Add( NodeDefinition definition )
		{
			// A definition built for another library is rejected, so every entry in _all points
			// back to this instance.
			if ( definition.NodeLibrary != this )
				throw new ArgumentException( "Node definition must reference exactly this node library.", nameof( definition ) );

			// Dictionary.Add throws ArgumentException on a duplicate identifier, comparing without
			// case.
			_all.Add( definition.Identifier, definition );
		}

		public void ClearReflectionCache()
		{
			// Visits every registered definition, built-ins included.
			foreach ( var definition in _all.Values )
			{
				definition.ClearReflectionCache();
			}
		}

		/// <summary>
		/// Loads the given <paramref name="asm"/> to discover nodes, and adds them to this library.
		/// </summary>
		public AddAssemblyResult AddAssembly( Assembly asm )
		{
			var name = asm.GetName().Name;

			// Adding the same Assembly instance again changes nothing: it returns true with no
			// errors and leaves Generation unchanged. A different instance with the same name
			// replaces the old one through RemoveAssembly.
			if ( _addedAssemblies.TryGetValue( name, out var loadedAssembly ) )
			{
				if ( loadedAssembly == asm )
					return new AddAssemblyResult( true,
						ImmutableDictionary<MemberInfo, Exception>.Empty );

				RemoveAssembly( loadedAssembly );
			}

			_addedAssemblies[name] = asm;

			// DeclaredOnly keeps an inherited member from being registered again under each
			// derived type.
			const BindingFlags flags = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public |
			                           BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

			var errors = new Dictionary<MemberInfo, Exception>();

			foreach ( var type in asm.GetTypes() )
			{
				// A class carrying a node-definition attribute is built directly, through a
				// constructor that takes this library as its only argument.
				var typeAttribute = type.GetAttribute<INodeDefinitionAttribute>( true );

				if ( typeAttribute is not null )
				{
					var ctor = type.GetConstructor( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
						[typeof( NodeLibrary )] );

					// A failure is recorded in errors under the type and the scan goes on, so one
					// bad type does not stop the rest of the assembly from loading.
					try
					{
						if ( type.IsAbstract || ctor is null )
							throw new Exception(
								$"Node definition type \"{type}\" must be non-abstract with a constructor accepting a {nameof( NodeLibrary )}." );

						if ( Activator.CreateInstance( type,
							    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null,
							    [this], null ) is not NodeDefinition definition )
							throw new Exception( $"Type \"{type}\" must extend {nameof( NodeDefinition )}." );

						Add( definition );
					}
					catch ( Exception e )
					{
						errors.Add( type, e );
					}
				}

				// Attributed constructors, methods and properties share one rule. An identifier
				// not yet seen creates a MethodNodeDefinition, and a repeat adds an overload to
				// it. For example, two methods both marked "x" end as one definition with two
				// overloads. If the identifier already belongs to a definition of another kind,
				// the member is recorded as an error.
				foreach ( var constructor in type.GetConstructors( flags ) )
				{
					var attribute = constructor.GetAttribute<INodeAttribute>( true );

					if ( attribute is null )
						continue;

					try
					{
						if ( _all.TryGetValue( attribute.Identifier, out var existing ) )
						{
							if ( existing is not MethodNodeDefinition method )
								throw new Exception( $"Identifier \"{attribute.Identifier}\" isn't unique." );

							method.AddOverload( constructor );
						}
						else
						{
							var node = new MethodNodeDefinition( this, attribute.Identifier );
							node.AddOverload( constructor );
							Add( node );
						}
					}
					catch ( Exception e )
					{
						errors.Add( constructor, e );
					}
				}

				foreach ( var method in type.GetMethods( flags ) )
				{
					var attribute = method.GetAttribute<INodeAttribute>( true );

					if ( attribute is null )
						continue;

					try
					{
						if ( _all.TryGetValue( attribute.Identifier, out var existing ) )
						{
							if ( existing is not MethodNodeDefinition node )
								throw new Exception( $"Identifier \"{attribute.Identifier}\" isn't unique." );

							node.AddOverload( method );
						}
						else
						{
							var node = new MethodNodeDefinition( this, attribute.Identifier );
							node.AddOverload( method );
							Add( node );
						}
					}
					catch ( Exception e )
					{
						errors.Add( method, e );
					}
				}

				foreach ( var property in type.GetProperties( flags ) )
				{
					var attribute = property.GetAttribute<INodeAttribute>( true );

					if ( attribute is null )
						continue;

					// A property with neither accessor cannot back a node, so it is reported and
					// skipped.
					if ( property is { CanRead: false, CanWrite: false } )
					{
						errors.Add( property, new Exception( "Can't get or set this property." ) );
						continue;
					}

					// The getter is preferred; the setter is used only for a write-only property.
					var method = property.CanRead ? property.GetMethod : property.SetMethod;

					try
					{
						if ( _all.TryGetValue( attribute.Identifier, out var existing ) )
						{
							if ( existing is not MethodNodeDefinition node )
								throw new Exception( $"Identifier \"{attribute.Identifier}\" isn't unique." );

							node.AddOverload( method! );
						}
						else
						{
							var node = new MethodNodeDefinition( this, attribute.Identifier );
							node.AddOverload( method! );
							Add( node );
						}
					}
					catch ( Exception e )
					{
						errors.Add( property, e );
					}
				}
			}

			// New overloads can change what any definition binds to by default, so all definitions
			// are invalidated and their caches cleared before Generation advances.
			InvalidateDefaultBindings();
			ClearReflectionCache();

			Generation++;

			// false means the assembly was actually scanned; the errors may be non-empty even
			// though the other members were registered.
			return new AddAssemblyResult( false, errors );
		}

		/// <summary>
		/// Removes the given <paramref name="assembly"/> from this library.
		/// </summary>
		public bool RemoveAssembly( Assembly assembly )
		{
			var name = assembly.GetName().Name;

			// Returns false for a name never added; a different assembly under a known name
			// throws, and the message shows both versions.
			if ( !_addedAssemblies.TryGetValue( name, out var added ) )
				return false;

			if ( added != assembly )
				throw new ArgumentException(
					$"Assembly mismatch: expected '{added.GetName().Version}', found '{assembly.GetName().Version}'." );

			_addedAssemblies.Remove( name );

			// Strips this assembly's overloads from every method definition first, so the filter
			// below can find definitions left with no overloads.
			foreach ( var node in _all.Values.OfType<MethodNodeDefinition>() )
			{
				node.RemoveOverloads( assembly );
			}

			// Drops every method definition left empty, plus any definition whose own class comes
			// from the removed assembly. ToArray collects the keys first, because removing entries
			// while enumerating the dictionary would throw.
			var toRemove = _all.Where( x => x.Value is MethodNodeDefinition
				{
					OverloadCount: 0
				} || x.Value.GetType().Assembly == assembly ).Select( x => x.Key ).ToArray();

			foreach ( var identifier in toRemove )
			{
				_all.Remove( identifier );
			}

			InvalidateDefaultBindings();
			ClearReflectionCache();

			return true;
		}

		/// <summary>
		/// Gets a definition for an identifier.
		/// </summary>
		public NodeDefinition? Get( string identifier )
		{
			// Returns null rather than throwing when the identifier is unknown; matching ignores
			// case.
			return _all.TryGetValue( identifier, out var definition ) ? definition : null;
		}

		internal MissingNodeDefinition GetMissing( string identifier )
		{
			// Returns the same placeholder for the same identifier on every call. The placeholder
			// is built with the lowercased identifier, so "Foo" and "foo" share one instance whose
			// identifier is "foo".
			return _missing.TryGetValue( identifier, out var definition ) ? definition : _missing[identifier] = new MissingNodeDefinition( this, identifier.ToLower() );
		}

		/// <summary>
		/// Gets a definition for a delegate.
		/// </summary>
		public NodeDefinition Get<T>( T func )
			where T : Delegate
		{
			// Resolves through the delegate's target method, so a delegate whose method has no
			// node attribute throws.
			return Get( func.Method );
		}

		/// <summary>
		/// Gets a definition for a declaring type's method name.
		/// </summary>
		public NodeDefinition Get( Type declaringType, string methodName )
		{
			// Only public static methods are searched; a name matching only instance methods
			// throws "Method not found."
			var methods = declaringType.GetMethods( BindingFlags.Public | BindingFlags.Static )
				.Where( x => x.Name == methodName ).ToArray();

			if ( methods.Length == 0 ) throw new Exception( "Method not found." );

			// Each attributed overload resolves through Get(MethodInfo), which throws if its
			// identifier is not registered. Distinct then merges overloads that share a
			// definition: two overloads marked with one identifier give one result, and two
			// different identifiers give an AmbiguousMatchException.
			var definitions = methods.Where( x => x.GetAttribute<INodeAttribute>( true ) is not null )
				.Select( Get )
				.Distinct()
				.ToArray();

			return definitions.Length switch
			{
				0 => throw new Exception( "Method doesn't have a NodeAttribute." ),
				1 => definitions[0],
				_ => throw new AmbiguousMatchException( "Multiple possible node definitions found." )
			};
		}

		/// <summary>
		/// Gets a definition for an expression type.
		/// </summary>
		public NodeDefinition Get( ExpressionType expressionType )
		{
			// Works only for operators registered under the identifier that
			// ExpressionNodeDefinition.GetIdentifier produces; otherwise it throws.
			return Get( ExpressionNodeDefinition.GetIdentifier( expressionType ) ) ??
			       throw new Exception( "Expression type hasn't been added to the node library." );
		}

		/// <summary>
		/// Gets a definition for a method.
		/// </summary>
		public NodeDefinition Get( MethodInfo method )
		{
			// A constructed generic method such as M<int> is mapped back to its definition M<T>
			// before its attribute is read.
			if ( method.IsConstructedGenericMethod )
			{
				method = method.GetGenericMethodDefinition();
			}

			var attribute = method.GetAttribute<INodeAttribute>( true );

			if ( attribute is null )
				throw new Exception( "Method doesn't have a NodeAttribute." );

			var definition = Get( attribute.Identifier );

			if ( definition is null )
				throw new Exception( "Method hasn't been added to the node library." );

			return definition;
		}

		public void InvalidateDefaultBindings()
		{
			foreach ( var node in _all.Values )
			{
				// Lets each definition drop its default bindings; AddAssembly and RemoveAssembly
				// both call this after changing the registry.
				node.DefaultBindingsInvalidated();
			}
		}

		/// <summary>
		/// Resets this library to its default state.
		/// </summary>
		public void Reset()
		{
			// Clearing _addedAssemblies means AddAssembly below rescans the library's own assembly
			// instead of returning early. _missing and the graph registry are not touched.
			_all.Clear();
			_addedAssemblies.Clear();

			foreach ( var node in _builtIn ) Add( node );

			var result = AddAssembly( typeof( Nodes.Math ).Assembly );

			// Every member error from that scan is raised together rather than only the first.
			if ( result.Errors.Any() )
				throw new AggregateException( result.Errors.Values );
		}

		/// <summary>
		/// Checks whether the given <paramref name="method"/> is pure.
		/// Pure methods are ones with no side effects and return values.
		/// </summary>
		public bool IsPure( MethodBase method )
		{
			// The checks run in order and the first match decides. An impure attribute overrides a
			// pure one. Constructors are pure, and any other non-MethodInfo member throws
			// NotSupportedException.
			if ( method.GetAttribute<IImpureAttribute>( true ) is not null )
				return false;

			if ( method.GetAttribute<IPureAttribute>( true ) is not null )
				return true;

			if ( method is not MethodInfo methodInfo )
			{
				if ( method is ConstructorInfo )
					return true;

				throw new NotSupportedException();
			}

			// IsAssignableTo also covers Task<T>, so any Task-returning method counts as impure.
			if ( methodInfo.ReturnType.IsAssignableTo( typeof( Task ) ) )
				return false;

			// A void method is treated as pure only when it has an out parameter; for example,
			// void F(out int x) is pure, and void G(int x) is not.
			if ( methodInfo.ReturnType == typeof( void ) )
				return methodInfo.GetParameters().Any( x => x.IsOut );

			// Methods declared on delegate types, such as Invoke, are treated as pure.
			if ( methodInfo.DeclaringType?.IsAssignableTo( typeof( Delegate ) ) is true )
				return true;

			// Property getters are recognised by their compiler-generated special name, so
			// get_Count counts as pure.
			if ( methodInfo.IsSpecialName && methodInfo.Name.StartsWith( "get_" ) )
			{
				return true;
			}

			var type = method.DeclaringType is
			   {
				   IsConstructedGenericType: true
			   }
				? method.DeclaringType.GetGenericTypeDefinition()
				: method.DeclaringType;

			// The compiler emits IsReadOnlyAttribute on members declared readonly, and such a
			// member is treated as pure.
			if ( method.GetCustomAttribute<IsReadOnlyAttribute>() is not null )
				return true;

			// Members of primitive types, string and object all count as pure; for example,
			// int.ToString() and string.Substring are pure.
			if ( method.DeclaringType!.IsPrimitive || type == typeof( string ) || type == typeof( object ) )
				return true;

			// The last check. List<int>.IndexOf is found in the table and is pure, while
			// List<int>.Add is not listed and falls through to false.
			if ( type is not null && PureSystemMethods.Contains( (type, method.Name) ) )
				return true;

			return false;
		}

		/// <summary>
		/// Checks whether the given <paramref name="parameter"/> is a property.
		/// </summary>
		public bool IsProperty( ParameterInfo parameter )
		{
			return parameter.GetAttribute<IPropertyAttribute>( true ) is not null;
		}

		/// <summary>
		/// Checks whether the provided <paramref name="parameter"/> is a target.
		/// </summary>
		public bool IsTarget( ParameterInfo parameter )
		{
			// A parameter is a target if it has the target attribute, or if it is the first
			// parameter of a static method marked as an extension method.
			if ( parameter.GetAttribute<ITargetAttribute>( true ) is not null )
				return true;

			if ( parameter.Member is MethodInfo
				{
					IsStatic: true
				} extensionMethod
				&& extensionMethod.GetCustomAttribute<ExtensionAttribute>() is not null
				&& extensionMethod.GetParameters()[0] == parameter )
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Checks whether the given <paramref name="type"/> can be cached.
		/// </summary>
		/// <param name="type">Type to check.</param>
		/// <returns><see langword="true" /> if this type has no expose-when-cached attribute, <see langword="false" /> otherwise.</returns>
		public bool CanCacheType( Type type )
		{
			return type.GetAttribute<IExposeWhenCachedAttribute>( true ) is null;
		}

		internal void DispatchVoidTaskFaulted( ActionGraph graph, Exception e )
		{
			// With no handler attached, the null-conditional call does nothing.
			VoidTaskFaulted?.Invoke( graph, e );
		}

		internal void UnregisterGraph( ActionGraph graph )
		{
			lock ( _allGraphs )
			{
				// An unknown Guid is a no-op, and a table that becomes empty stays in the
				// dictionary.
				if ( !_allGraphs.TryGetValue( graph.Guid, out var table ) )
					return;

				table.Remove( graph );
			}
		}

		internal void RegisterGraph( ActionGraph graph )
		{
			lock ( _allGraphs )
			{
				// The weak table for a Guid is created on its first graph. TryAdd ignores a graph
				// that is already registered, and the null value is never read because the table
				// serves only as a weak set.
				if ( !_allGraphs.TryGetValue( graph.Guid, out var table ) )
					table = _allGraphs[ graph.Guid ] = new ConditionalWeakTable<ActionGraph, object>();

				table.TryAdd( graph, null! );
			}
		}

		public IEnumerable<ActionGraph> GetGraphs()
		{
			lock ( _allGraphs )
			{
				// The live graphs of all Guids are copied into a list while the lock is held, so
				// the result does not change when graphs are registered or unregistered later.
				var list = new List<ActionGraph>();
				list.AddRange( _allGraphs.SelectMany( x => x.Value.Select( y => y.Key ) ) );
				return new ConcurrentSafeList<ActionGraph>( list );
			}
		}

		public IEnumerable<ActionGraph> GetGraphs( Guid guid )
		{
			lock ( _allGraphs )
			{
				// An unknown Guid yields an empty sequence.
				if ( !_allGraphs.TryGetValue( guid, out var table ) )
					return [];

				var list = new List<ActionGraph>();
				list.AddRange( table.Select( x => x.Key ) );
				return new ConcurrentSafeList<ActionGraph>( list );
			}
		}
	}
}

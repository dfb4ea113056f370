/*
 * Decides whether a value of one type may be used where another type is expected, widening plain
 * CLR assignability with numeric widening, user-defined implicit operators, generic constraints,
 * arrays, generic arguments and the special Signal and Null types. IsAssignableToExtended is the
 * hub: it recurses through array elements and generic arguments, consults a static widening table,
 * and caches implicit-operator lookups per source type. Smaller helpers resolve closed generic
 * bases or interfaces, read attributes, find type parameters, recognise task types and check
 * delegate types.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Tasks;

namespace Facepunch.ActionGraphs;

public static class ReflectionExtensions
{
	/// <summary>
	/// Key is the source type; its set lists the targets it widens to without a cast, so Int32
	/// reaches Int64 but not UInt32. Used only after plain assignability fails and when implicit
	/// conversions are allowed.
	/// </summary>
	private static Dictionary<Type, HashSet<Type>> NumericTypeCoercions { get; } = new()
	{
		{ typeof (sbyte), [ typeof (Int16), typeof (Int32), typeof (Int64), typeof (Single), typeof (Double), typeof (Decimal), typeof (IntPtr) ] },
		{ typeof (Byte), [ typeof (Int16), typeof (UInt16), typeof (Int32), typeof (UInt32), typeof (Int64), typeof (UInt64), typeof (Single), typeof (Double), typeof (Decimal), typeof (IntPtr), typeof (UIntPtr) ] },
		{ typeof (Int16), [ typeof (Int32), typeof (Int64), typeof (Single), typeof (Double), typeof (Decimal), typeof (IntPtr) ] },
		{ typeof (UInt16), [ typeof (Int32), typeof (UInt32), typeof (Int64), typeof (UInt64), typeof (Single), typeof (Double), typeof (Decimal), typeof (IntPtr), typeof (UIntPtr) ] },
		{ typeof (Int32), [ typeof (Int64), typeof (Single), typeof (Double), typeof (Decimal), typeof (IntPtr) ] },
		{ typeof (UInt32), [ typeof (Int64), typeof (UInt64), typeof (Single), typeof (Double), typeof (Decimal), typeof (UIntPtr) ] },
		{ typeof (Int64), [ typeof (Single), typeof (Double), typeof (Decimal) ] },
		{ typeof (UInt64), [ typeof (Single), typeof (Double), typeof (Decimal) ] },
		{ typeof (Single), [ typeof (Double) ] },
		{ typeof (IntPtr), [ typeof (Int64), typeof (Single), typeof (Double), typeof (Decimal) ] },
		{ typeof (UIntPtr), [ typeof (UInt64), typeof (Single), typeof (Double), typeof (Decimal) ] },
	};

	/// <summary>
	/// Per source type, remembers whether an op_Implicit to each target exists; keys are held
	/// weakly, so entries can go away with their types.
	/// </summary>
	private static ConditionalWeakTable<Type, Dictionary<Type, bool>> ImplicitConversionCache { get; } = new();

	public static Type GetSimpleParameterType( this ParameterInfo parameter )
	{
		// An `in` parameter is by-ref, so its element type is returned to let `in T` compare equal
		// to T.
		if ( parameter is { IsIn: true, ParameterType.IsByRef: true } )
			return parameter.ParameterType.GetElementType()!;

		return parameter.ParameterType;
	}

	private static bool HasImplicitConversionUncached( Type from, Type to )
	{
		// The operator may be declared on either type, so both are searched, but only for an exact
		// return type and an exact first parameter type; an operator taking a base class of `from`
		// is not found.
		return from.GetMethods( BindingFlags.Public | BindingFlags.Static )
			.Where( x => x.Name == "op_Implicit" && x.ReturnType == to )
			.Any( x => x.GetParameters()[0].GetSimpleParameterType() == from )
			|| to.GetMethods( BindingFlags.Public | BindingFlags.Static )
			.Where( x => x.Name == "op_Implicit" && x.ReturnType == to )
			.Any( x => x.GetParameters()[0].GetSimpleParameterType() == from );
	}

	public static bool IsAssignableFromExtended( this Type to, [NotNullWhen( true )] Type? from, bool implicitConversions = true )
	{
		return from is not null && from.IsAssignableToExtended( to, implicitConversions );
	}

	public static bool IsAssignableToExtended( this Type from, [NotNullWhen( true )] Type? to, bool implicitConversions = true )
	{
		if ( to is null )
			return false;

		if ( to.TryUnwrap( out var types ) )
			return types!.Any( x => from.IsAssignableToExtended( x, implicitConversions ) );

		// Signal matches only Signal: if exactly one side is Signal, nothing else is tried.
		if ( from == typeof( Signal ) != (to == typeof( Signal )) )
			return false;
	
		// Without implicit conversions, boxing a value type into object is refused even though
		// IsAssignableTo would allow it.
		if ( !implicitConversions && from.IsValueType && to == typeof( object ) )
			return false;

		if ( from.IsAssignableTo( to ) )
			return true;

		// An open type parameter accepts `from` when it meets every constraint type and the class,
		// struct and new() flags.
		if ( to.IsGenericParameter )
		{
			return to.GetGenericParameterConstraints().All( from.IsAssignableTo )
				&& to.GenericParameterAttributes.AreSatisfiedBy( from );
		}

		// Ranks must match and elements recurse, so int[] to long[] passes when implicit
		// conversions are on.
		if ( from.IsArray && to.IsArray )
		{
			return from.GetArrayRank() == to.GetArrayRank()
				&& from.GetElementType()!.IsAssignableToExtended( to.GetElementType(), implicitConversions );
		}

		// The Null type fits any reference type or Nullable<T>, never a plain value type.
		if ( from == typeof( Null ) && (!to.IsValueType || to.IsConstructedGenericType && to.GetGenericTypeDefinition() == typeof( Nullable<> )) )
			return true;

		// Finds `from`'s closed instance of `to`'s generic definition and compares arguments
		// pairwise, so List<int> to IEnumerable<long> passes through the int-to-long widening. A
		// generic `to` that fails here never reaches the operator search.
		if ( to.IsGenericType )
		{
			var f = from.GetGenericInstanceType( to );

			if ( f is null )
				return false;

			return f.GetGenericArguments().Zip( to.GetGenericArguments() )
				.All( x => x.First.IsAssignableToExtended( x.Second, implicitConversions ) );
		}

		if ( !implicitConversions )
			return false;

		if ( NumericTypeCoercions.TryGetValue( from, out var coercions ) && coercions.Contains( to ) )
			return true;

		// The cache is read without the lock and written under it, so concurrent first calls for
		// one pair may each compute the same answer.
		var conversionCache = ImplicitConversionCache.GetOrCreateValue( from );

		if ( conversionCache.TryGetValue( to, out var hasConversion ) )
			return hasConversion;

		lock ( conversionCache )
		{
			return conversionCache[to] = HasImplicitConversionUncached( from, to );
		}
	}

	/// <summary>
	/// Value types always pass new(); a reference type needs a public parameterless instance
	/// constructor. struct also rejects Nullable&lt;T&gt;.
	/// </summary>
	public static bool AreSatisfiedBy( this GenericParameterAttributes attribs, Type type )
	{
		if ( attribs.HasFlag( GenericParameterAttributes.ReferenceTypeConstraint ) && type.IsValueType )
			return false;

		if ( attribs.HasFlag( GenericParameterAttributes.NotNullableValueTypeConstraint ) )
		{
			if ( !type.IsValueType )
				return false;

			if ( type.IsConstructedGenericType && type.GetGenericTypeDefinition() == typeof( Nullable<> ) )
				return false;
		}

		if ( attribs.HasFlag( GenericParameterAttributes.DefaultConstructorConstraint ) )
		{
			if ( !type.IsValueType && type.GetConstructor( BindingFlags.Public | BindingFlags.Instance, [] ) is null )
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Resolve a closed generic type <paramref name="genericType"/> from our <paramref name="type"/>.
	/// </summary>
	internal static Type? GetGenericInstanceType( this Type type, Type genericType )
	{
		if ( !genericType.IsGenericType )
			return null;

		// Reduce to the definition so List<int> searches for any List<>.
		if ( genericType.IsConstructedGenericType )
		{
			genericType = genericType.GetGenericTypeDefinition();
		}

		if ( genericType.IsInterface )
		{
			// Uses `type` itself when it is that generic interface, otherwise the first matching
			// interface GetInterfaces returns; a type implementing IEnumerable<A> and
			// IEnumerable<B> yields only one of them.
			var iface = type is { IsInterface: true, IsGenericType: true } && type.GetGenericTypeDefinition() == genericType
				? type : type.GetInterfaces().FirstOrDefault( x => x.IsGenericType && x.GetGenericTypeDefinition() == genericType );

			return iface;
		}
		else
		{
			// For classes, walks `type` and its base classes and returns the first closed instance
			// of the definition.
			for ( var t = type; t != null; t = t.BaseType )
			{
				if ( !t.IsGenericType ) continue;

				var typeDefinition = t.GetGenericTypeDefinition();
				if ( genericType == typeDefinition )
				{
					return t;
				}
			}
		}

		return null;
	}

	/// <summary>
	/// Gets the first attribute of <paramref name="member"/> that is a <typeparamref name="T"/>, which is usually an interface.
	/// </summary>
	public static T? GetAttribute<T>( this MemberInfo member, bool inherit )
	{
		return member.GetCustomAttributes( inherit ).OfType<T>().FirstOrDefault();
	}

	/// <inheritdoc cref="GetAttribute{T}(MemberInfo,bool)"/>
	public static T? GetAttribute<T>( this ParameterInfo parameter, bool inherit )
	{
		return parameter.GetCustomAttributes( inherit ).OfType<T>().FirstOrDefault();
	}

	/// <summary>
	/// Does <paramref name="type"/> mention the generic parameter <paramref name="typeParam"/>, for example as
	/// an array element or generic argument?
	/// </summary>
	public static bool ContainsTypeParameter( this Type type, Type typeParam )
	{
		// Recurses through array, pointer and by-ref element types and generic arguments, so
		// List<T[]> contains T.
		if ( type == typeParam )
			return true;

		if ( type.HasElementType )
			return type.GetElementType()!.ContainsTypeParameter( typeParam );

		return type.IsGenericType && type.GetGenericArguments().Any( x => x.ContainsTypeParameter( typeParam ) );
	}

	public static bool IsTaskType( this Type type )
	{
		// True for Task, every Task<T> and their subclasses.
		return type.IsAssignableTo( typeof( Task ) );
	}

	public static bool IsTaskWithResultType( this Type type, [NotNullWhen( true )] out Type? resultType )
	{
		resultType = null;

		// Only Task<T> itself qualifies; a subclass of Task<T> returns false.
		if ( !type.IsConstructedGenericType )
			return false;

		if ( type.GetGenericTypeDefinition() != typeof( Task<> ) )
			return false;

		resultType = type.GetGenericArguments()[0];

		// Don't allow it to be a void task.
		return resultType.FullName != "System.Runtime.CompilerServices.VoidTaskResult";
	}

	public static void AssertDelegateType( this Type type, string paramName )
	{
		// Throws ArgumentException carrying paramName when the type does not derive from Delegate.
		if ( !type.IsAssignableTo( typeof( Delegate ) ) )
		{
			throw new ArgumentException( "Expected a delegate type", paramName );
		}
	}
}

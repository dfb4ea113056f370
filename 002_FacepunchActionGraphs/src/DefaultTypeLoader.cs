/*
 * Maps .NET types to and from string identifiers of the form "AssemblyName/Full.Type.Name", and
 * answers reflection lookups by passing them straight to System.Reflection. TypeFromIdentifier
 * splits an identifier with a regex and hands the two parts to LoadType, which loads the assembly
 * by name and then the type inside it. Every read, write and cache check returns true, so no
 * member or type is filtered out.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace Facepunch.ActionGraphs;

/// <summary>
/// A boring implementation of <see cref="ITypeLoader"/> that works for most cases.
/// </summary>
public class DefaultTypeLoader : ITypeLoader
{
	/// <summary>
	/// The assembly group is everything before the first slash and the type group is the rest, so
	/// "MyLib/Ns.Outer+Inner" gives "MyLib" and "Ns.Outer+Inner".
	/// </summary>
	private static Regex SimpleTypeNamePattern { get; } = new( @"^(?<assembly>[^/]+)/(?<type>.+)$" );

	/// <inheritdoc />
	public virtual string TypeToIdentifier( Type type )
	{
		// Produces the form that TypeFromIdentifier parses back; nested types carry '+' inside
		// FullName.
		return $"{type.Assembly.GetName().Name}/{type.FullName}";
	}

	/// <inheritdoc />
	public virtual Type TypeFromIdentifier( string value )
	{
		var match = SimpleTypeNamePattern.Match( value );
		return LoadType( match.Groups["assembly"].Value, match.Groups["type"].Value );
	}

	/// <inheritdoc />
	public PropertyInfo? GetProperty( Type declaringType, string name )
	{
		return declaringType.GetProperty( name );
	}

	/// <inheritdoc />
	public FieldInfo? GetField( Type declaringType, string name )
	{
		return declaringType.GetField( name );
	}

	/// <inheritdoc />
	public bool CanRead( PropertyInfo property )
	{
		return true;
	}

	/// <inheritdoc />
	public bool CanWrite( PropertyInfo property )
	{
		return true;
	}

	/// <inheritdoc />
	public bool CanRead( FieldInfo field )
	{
		return true;
	}

	/// <inheritdoc />
	public bool CanWrite( FieldInfo field )
	{
		return true;
	}

	/// <inheritdoc />
	public IReadOnlyList<ConstructorInfo> GetConstructors( Type declaringType )
	{
		return declaringType.GetConstructors();
	}

	/// <inheritdoc />
	public IReadOnlyList<MethodInfo> GetMethods( Type declaringType, string name )
	{
		// Parameterless GetMethods returns only public methods; the name filter keeps every
		// overload with that name.
		return declaringType.GetMethods().Where( x => x.Name == name ).ToArray();
	}

	/// <inheritdoc />
	public virtual Type? GetNestedType( Type declaringType, string name )
	{
		// Unlike GetMethods and GetConstructors, this also finds non-public nested types; the name
		// is the simple name that TypeConverter writes from Type.Name.
		return declaringType.GetNestedType( name, BindingFlags.Public | BindingFlags.NonPublic );
	}

	/// <inheritdoc />
	public virtual Type? MakeArrayType( Type elementType, int? rank )
	{
		// A null rank means a plain vector: MakeArrayType() gives T[], while MakeArrayType(1)
		// gives the distinct multidimensional type T[*].
		if ( rank.HasValue )
		{
			return elementType.MakeArrayType( rank.Value );
		}

		return elementType.MakeArrayType();
	}

	/// <inheritdoc />
	public virtual Type? MakeGenericType( Type genericTypeDefinition, Type[] genericArguments )
	{
		return genericTypeDefinition.MakeGenericType( genericArguments );
	}

	/// <summary>
	/// Try to load a type.
	/// </summary>
	/// <exception cref="T:System.Exception">Type could not be loaded or has incorrect assembly/type name.</exception>
	public virtual Type? LoadType( string assemblyName, string fullName )
	{
		var assembly = Assembly.Load( assemblyName );
		// With throwOnError set to true, a missing type throws instead of returning null, so a
		// returned value is non-null.
		return assembly.GetType( fullName, true )!;
	}

	/// <inheritdoc />
	public virtual bool CanCache( Type type )
	{
		return true;
	}
}

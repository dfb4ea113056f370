/*
 * Builds and inspects abstract union marker types. CreateType flattens nested unions, drops void
 * and static classes, strips by-ref and pointer wrappers, removes duplicates and sorts by name,
 * then picks the union class matching the count. Signal absorbs any set it appears in, an empty
 * set becomes DBNull, and a single type stands for itself. More than eight options nest the
 * remainder into the eighth argument, and TryUnwrap flattens such nesting back into a distinct
 * type list.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace Facepunch.ActionGraphs;

public static class Either
{
    private static HashSet<Type> EitherTypes { get; } = new()
    {
        typeof( Either<,> ),
        typeof( Either<,,> ),
        typeof( Either<,,,> ),
        typeof( Either<,,,,> ),
        typeof( Either<,,,,,> ),
        typeof( Either<,,,,,,> ),
        typeof( Either<,,,,,,,> )
    };

    public static bool IsEitherType( [NotNullWhen( true )] Type? type )
    {
        // Only closed constructions of the listed definitions qualify, since open definitions fail
        // IsConstructedGenericType.
        return type != null
            && type.IsAbstract
            && type.IsConstructedGenericType
            && EitherTypes.Contains( type.GetGenericTypeDefinition() );
    }

    public static IReadOnlyCollection<Type> Unwrap( Type type )
    {
        return TryUnwrap( type, out var types )
            ? types
            : new[] { type };
    }

    public static bool TryUnwrap( [NotNullWhen( true )] this Type? type, [NotNullWhen( true )] out IReadOnlyCollection<Type>? types )
    {
        if ( IsEitherType( type ) )
        {
            // Recursing through Unwrap flattens nesting and Distinct drops repeats, e.g.
            // Either<int, Either<int, string>> gives int and string.
            types = type.GetGenericArguments()
                .SelectMany( Unwrap )
                .Distinct()
                .ToArray();

            return true;
        }

        types = null;

        return false;
    }

    private static Type CreateTypeImpl( Type[] options )
    {
        // Signal takes precedence over every other option, however many there are.
        if ( options.Any( x => x == typeof( Signal ) ) )
        {
            return typeof( Signal );
        }

        if ( options.Length == 0 )
        {
            return typeof( DBNull );
        }

        if ( options.Length == 1 )
        {
            return options[0];
        }

        var genericTypeDefinition = options.Length switch
        {
            2 => typeof( Either<,> ),
            3 => typeof( Either<,,> ),
            4 => typeof( Either<,,,> ),
            5 => typeof( Either<,,,,> ),
            6 => typeof( Either<,,,,,> ),
            7 => typeof( Either<,,,,,,> ),
            _ => typeof( Either<,,,,,,,> )
        };

        if ( options.Length > 8 )
        {
            // The first seven options stay and the rest nest into the eighth slot, e.g. ten
            // options give Either<seven types, Either<three types>>; exactly eight fit directly.
            options = options[..7].Concat( new[] { CreateTypeImpl( options[7..] ) } ).ToArray();
        }

        return genericTypeDefinition.MakeGenericType( options );
    }

    public static Type CreateType( params Type[] options )
    {
        return CreateType( options.AsEnumerable() );
    }

    public static Type CreateType( IEnumerable<Type> options )
    {
        var unwrappedTypes = options
            .SelectMany( Unwrap )
            .Where( x => x != typeof( void ) && !(x.IsAbstract && x.IsSealed) || x == typeof( Signal ) )
            .Select( x => x.IsByRef || x.IsPointer ? x.GetElementType()! : x )
            .Distinct()
            .OrderBy( x => x.FullName ?? x.Name )
            .ToArray();

        return CreateTypeImpl( unwrappedTypes );
    }
}

/// <summary>
/// Abstract with a protected constructor, so these classes serve only as type markers and cannot be
/// instantiated themselves.
/// </summary>
public abstract class Either<T1, T2>
{
    protected Either() { }
}

public abstract class Either<T1, T2, T3>
{
    protected Either() { }
}

public abstract class Either<T1, T2, T3, T4>
{
    protected Either() { }
}

public abstract class Either<T1, T2, T3, T4, T5>
{
    protected Either() { }
}

public abstract class Either<T1, T2, T3, T4, T5, T6>
{
    protected Either() { }
}

public abstract class Either<T1, T2, T3, T4, T5, T6, T7>
{
    protected Either() { }
}

/// <summary>
/// TRest carries a further union when more than eight options are combined.
/// </summary>
public abstract class Either<T1, T2, T3, T4, T5, T6, T7, TRest>
{
    protected Either() { }
}

// Stand-in for the game engine: Log and TypeLibrary, imported everywhere with `using static`.
using System.Reflection;

namespace Sandbox.Internal;

public static class GlobalGameNamespace
{
	public static Logger Log { get; } = new();
	public static TypeLibraryAccessor TypeLibrary { get; } = new();
}

/// <summary>The types of the loaded game code (the engine's own and every assembly built against it).</summary>
public sealed class TypeLibraryAccessor
{
	private static readonly string EngineName = typeof( Component ).Assembly.GetName().Name;
	private static List<Type> types;
	private static int assemblyCount;

	/// <summary>Every loaded, non-generic type that is or derives from T.</summary>
	public IEnumerable<TypeDescription> GetTypes<T>() =>
		AllTypes().Where( t => typeof( T ).IsAssignableFrom( t ) && !t.ContainsGenericParameters ).Select( t => new TypeDescription( t ) );

	/// <summary>Types of this assembly and of every assembly referencing it, loading the references of those.</summary>
	internal static List<Type> AllTypes()
	{
		var loaded = AppDomain.CurrentDomain.GetAssemblies();
		if ( types is not null && loaded.Length == assemblyCount )
			return types;

		var found = new HashSet<Assembly>();
		var queue = new Queue<Assembly>( loaded.Where( IsGameAssembly ) );
		while ( queue.TryDequeue( out var assembly ) )
		{
			if ( !found.Add( assembly ) )
				continue;
			foreach ( var reference in assembly.GetReferencedAssemblies() )
			{
				try
				{
					var referenced = Assembly.Load( reference );
					if ( IsGameAssembly( referenced ) )
						queue.Enqueue( referenced );
				}
				catch ( IOException )
				{
				}
			}
		}

		types = found.OrderBy( a => a.FullName ).SelectMany( Types ).OrderBy( t => t.FullName, StringComparer.Ordinal ).ToList();
		assemblyCount = AppDomain.CurrentDomain.GetAssemblies().Length;
		return types;
	}

	private static bool IsGameAssembly( Assembly assembly ) =>
		!assembly.IsDynamic && (assembly.GetName().Name == EngineName || assembly.GetReferencedAssemblies().Any( r => r.Name == EngineName ));

	private static IEnumerable<Type> Types( Assembly assembly )
	{
		try
		{
			return assembly.GetTypes();
		}
		catch ( ReflectionTypeLoadException e )
		{
			return e.Types.Where( t => t is not null );
		}
	}
}

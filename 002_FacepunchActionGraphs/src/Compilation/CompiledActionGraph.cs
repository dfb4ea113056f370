namespace Facepunch.ActionGraphs.Compilation;

/// <summary>
/// Creates the delegate implementing a compiled graph for one <see cref="ActionGraphDelegate{T}"/>.
/// </summary>
public delegate T DelegateBuilderDelegate<T>( ActionGraphDelegate<T> target )
	where T : Delegate;

/// <summary>
/// A graph compiled to delegates of type <typeparamref name="T"/>, until the graph changes.
/// </summary>
public sealed class CompiledActionGraph<T>
	where T : Delegate
{
	private readonly DelegateBuilderDelegate<T> _builder;

	public CompiledActionGraph( DelegateBuilderDelegate<T> builder )
	{
		_builder = builder;
	}

	/// <summary>
	/// False once the graph has changed since it was compiled.
	/// </summary>
	public bool IsValid { get; private set; } = true;

	/// <summary>
	/// Creates the compiled delegate for <paramref name="target"/>, which provides its defaults.
	/// </summary>
	public T Wrap( ActionGraphDelegate<T> target ) => _builder( target );

	internal void Invalidate()
	{
		IsValid = false;
	}
}

namespace Facepunch.ActionGraphs.Compilation;

/// <summary>
/// The execution scope of one action node output signal, or of one input that is evaluated on every access.
/// Holds the values of expression nodes evaluated within it, visible to its child scopes.
/// </summary>
internal sealed class ValueScope
{
	public ValueScope( ActionGraphCompiler compiler, Node.Output signal, ValueScope? parent )
	{
		throw new NotImplementedException();
	}

	public ValueScope( ActionGraphCompiler compiler, Node.Input nonCachedInput, ValueScope? parent )
	{
		throw new NotImplementedException();
	}

	/// <summary>
	/// Writes the values held by this scope to the console, for debugging.
	/// </summary>
	public void Print()
	{
		throw new NotImplementedException();
	}
}

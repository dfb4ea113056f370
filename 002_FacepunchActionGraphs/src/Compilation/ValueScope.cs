using System.Linq.Expressions;

namespace Facepunch.ActionGraphs.Compilation;

/// <summary>
/// The execution scope of one action node output signal, or of one input that is evaluated on every access.
/// Holds the values of expression nodes evaluated within it, visible to its child scopes.
/// </summary>
internal sealed class ValueScope
{
	private readonly Dictionary<Node.Output, OutputValue> _values = new();
	private readonly List<ParameterExpression> _locals = new();

	public ValueScope( ActionGraphCompiler compiler, Node.Output signal, ValueScope? parent )
	{
		Compiler = compiler;
		Signal = signal;
		Parent = parent;
	}

	public ValueScope( ActionGraphCompiler compiler, Node.Input nonCachedInput, ValueScope? parent )
	{
		Compiler = compiler;
		NonCachedInput = nonCachedInput;
		Parent = parent;
	}

	public ActionGraphCompiler Compiler { get; }

	/// <summary>
	/// The enclosing scope. A no-op node's output signal gets the scope of the signal that reaches it when that runs.
	/// </summary>
	public ValueScope? Parent { get; set; }

	/// <summary>
	/// The output signal whose nodes run in this scope, if it's a signal scope.
	/// </summary>
	public Node.Output? Signal { get; }

	/// <summary>
	/// The input evaluated in this scope on every access, if it's an input scope.
	/// </summary>
	public Node.Input? NonCachedInput { get; }

	/// <summary>
	/// The outermost scope, which declares the locals of all scopes within it.
	/// </summary>
	public ValueScope Root => Parent?.Root ?? this;

	/// <summary>
	/// The value of <paramref name="output"/> held by this scope or its parents. An input scope evaluates
	/// expression nodes again rather than reading their values from its parents.
	/// </summary>
	public OutputValue? Find( Node.Output output )
	{
		if ( _values.TryGetValue( output, out var value ) )
			return value;

		return NonCachedInput is not null && output.Node.Kind == NodeKind.Expression ? null : Parent?.Find( output );
	}

	/// <summary>
	/// The value of <paramref name="output"/> held by this scope, which becomes <paramref name="value"/> if it has none.
	/// </summary>
	public OutputValue GetOrAdd( Node.Output output, OutputValue? value = null )
	{
		if ( !_values.TryGetValue( output, out var existing ) )
			_values.Add( output, existing = value ?? new ScopeOutputValue( this, output ) );

		return existing;
	}

	/// <summary>
	/// Declares a local in the outermost scope, so that every later node can read it.
	/// </summary>
	public ParameterExpression CreateLocal( Type type, string name )
	{
		var local = Expression.Variable( type, name );
		Root._locals.Add( local );
		return local;
	}

	/// <summary>
	/// <paramref name="body"/> within a block declaring the locals of this scope.
	/// </summary>
	public Expression DeclareLocals( Expression body )
	{
		return _locals.Count == 0 ? body : Expression.Block( body.Type, _locals, body );
	}

	/// <summary>
	/// Writes the values held by this scope to the console, for debugging.
	/// </summary>
	public void Print()
	{
		foreach ( var (output, value) in _values )
			Console.WriteLine( $"  {output} = {value}" );
	}

	public override string ToString() => $"Scope[{(object?)Signal ?? NonCachedInput}]";
}

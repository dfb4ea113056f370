using System.Reflection;
using System.Runtime.CompilerServices;
using Facepunch.ActionGraphs.Compilation;

namespace Facepunch.ActionGraphs;

partial class ActionGraph
{
	//
	// Compilation
	//

	private readonly ConditionalWeakTable<IActionGraphDelegate, object?> _delegates = new();
	private InvokeAsyncDelegate? _invokeAsync;
	private EvaluateDelegate? _evaluate;

	internal static MethodInfo VoidTaskExceptionWrapperMethod { get; } = typeof( ActionGraph )
		.GetMethod( nameof( VoidTaskExceptionWrapper ), BindingFlags.Instance | BindingFlags.NonPublic )!;

	/// <summary>
	/// Exposes this graph as a delegate of type <typeparamref name="T"/>. Its parameters give the graph inputs of the
	/// same names, <paramref name="defaults"/> the others, and it returns the graph output "_result".
	/// </summary>
	public ActionGraphDelegate<T> CreateDelegate<T>( IReadOnlyDictionary<string, object>? defaults = null )
		where T : Delegate
	{
		return new ActionGraphDelegate<T>( this, defaults );
	}

	internal void RegisterDelegate( IActionGraphDelegate graphDelegate )
	{
		_delegates.AddOrUpdate( graphDelegate, null );
	}

	/// <summary>
	/// The live delegates created for this graph.
	/// </summary>
	internal IEnumerable<IActionGraphDelegate> Delegates => _delegates.Select( x => x.Key );

	/// <summary>
	/// Compiles this graph for delegates of type <typeparamref name="T"/>; the result turns invalid on the next change.
	/// </summary>
	internal CompiledActionGraph<T> Compile<T>()
		where T : Delegate
	{
		var compiled = new ActionGraphCompiler( this, default ).Compile<T>();
		_invalidateCompiled.Add( compiled.Invalidate );
		return compiled;
	}

	/// <summary>
	/// Name of lambdas built for this graph, as seen in stack traces.
	/// </summary>
	internal string GetLambdaName( string? suffix = null )
	{
		return suffix is null ? StackTraceIdentifier : $"{StackTraceIdentifier}.{suffix}";
	}

	/// <summary>
	/// Runs this graph with the named <paramref name="inputs"/> (graph inputs and exposed properties), giving its
	/// named outputs once it completes.
	/// </summary>
	public Task<IReadOnlyDictionary<string, object?>> InvokeAsync( IReadOnlyDictionary<string, object?> inputs,
		IReadOnlyDictionary<string, OutputDelegate> outputs )
	{
		if ( _invokeAsync is null )
		{
			_invokeAsync = new ActionGraphCompiler( this, default ).BuildInvokeAsyncExpression().Compile();
			_invalidateCompiled.Add( () => _invokeAsync = null );
		}

		return _invokeAsync( inputs, outputs );
	}

	/// <summary>
	/// Runs this graph, which must not be async, with the named <paramref name="inputs"/>, giving its named outputs.
	/// </summary>
	public IReadOnlyDictionary<string, object?> Evaluate( IReadOnlyDictionary<string, object?> inputs )
	{
		if ( _evaluate is null )
		{
			_evaluate = new ActionGraphCompiler( this, default ).BuildEvaluateExpression().Compile();
			_invalidateCompiled.Add( () => _evaluate = null );
		}

		return _evaluate( inputs );
	}

	/// <summary>
	/// Reports a fault of <paramref name="task"/>, which a delegate returning void can't give to its caller,
	/// through <see cref="NodeLibrary.VoidTaskFaulted"/>.
	/// </summary>
	private async void VoidTaskExceptionWrapper( Task task )
	{
		try
		{
			await task;
		}
		catch ( Exception e )
		{
			NodeLibrary.DispatchVoidTaskFaulted( this, e );
		}
	}
}

/*
 * Turns an already validated action graph into LINQ expression trees, so that the graph can be run
 * as a dictionary-based evaluate or invoke-async lambda, or as a strongly typed delegate. The
 * constructor maps every value input, exposed property, kept output and variable to its own
 * ParameterExpression, then builds value scopes for the action nodes. Node expression builders
 * read and assign those same expressions through the Get/Set helpers. Each Build/Compile method
 * then assembles one block: assign the graph instance, copy in the inputs, apply variable
 * defaults, run from the input node, and collect the outputs, wrapping the block as a task where
 * needed.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;

namespace Facepunch.ActionGraphs.Compilation;

/// <summary>
/// Helper to compile an action graph into expression trees for execution.
/// </summary>
internal sealed class ActionGraphCompiler
{
	/// <summary>
	/// Each map holds the one expression that every node reads or assigns for that definition;
	/// GetLocals declares them all as locals of the final block, so none of them is a lambda
	/// parameter.
	/// </summary>
	private readonly IReadOnlyDictionary<InputDefinition, ParameterExpression> _inputs;
	private readonly IReadOnlyDictionary<Node.Property, ParameterExpression> _exposedProperties;
	private readonly IReadOnlyDictionary<OutputDefinition, ParameterExpression> _outputs;
	private readonly IReadOnlyDictionary<Variable, ParameterExpression> _variables;

	/// <summary>
	/// Owning action graph.
	/// </summary>
	public ActionGraph Graph { get; }

	/// <summary>
	///Expression building options that were used.
	/// </summary>
	public ExpressionBuilderOptions Options { get; }

	/// <summary>
	/// For debugging.
	/// </summary>
	public ParameterExpression ActionGraphInstance { get; }

	/// <summary>
	/// Gets value scopes for node value inputs and action node signal outputs.
	/// </summary>
	public ValueScopes ValueScopes { get; }

	/// <summary>
	/// Minimal constructor.
	/// </summary>
	/// <param name="graph"></param>
	/// <param name="options"></param>
	public ActionGraphCompiler( ActionGraph graph, ExpressionBuilderOptions options )
	{
		Graph = graph;
		Options = options;
		// Declared as a block local by GetLocals and assigned the graph constant by
		// PrepareDebugInfo, which is the first statement of every built body.
		ActionGraphInstance = Expression.Variable( typeof( ActionGraph ), "graph" );

		// Checked before any map is built, so a graph with errors stops here instead of producing
		// a partial tree.
		Graph.AssertNoErrors();

		_inputs = GetInputs();
		_exposedProperties = GetExposedProperties();
		_outputs = GetOutputs();
		_variables = GetVariables();
		// Built last, so every map is already set when `this` is passed to each ValueScope.
		ValueScopes = GetValueScopes();
	}

	private IReadOnlyDictionary<InputDefinition, ParameterExpression> GetInputs()
	{
		// Signal inputs get no value slot. The parameter name is prefixed, so an input named
		// "speed" becomes "input.speed".
		return Graph.Inputs.Values.Where( x => !x.IsSignal )
			.OrderBy( x => x.Name ).ToImmutableDictionary( x => x,
				x => Expression.Parameter( x.Type, "input." + x.Name ) );
	}

	private IReadOnlyDictionary<Node.Property, ParameterExpression> GetExposedProperties()
	{
		// Named by GraphInputName with no prefix; ToDictionary throws if the same property appears
		// twice.
		return Graph.ExposedProperties.ToDictionary( x => x, x => Expression.Parameter( x.Type, x.GraphInputName ) );
	}

	private IReadOnlyDictionary<OutputDefinition, ParameterExpression> GetOutputs()
	{
		// For action graphs First throws if no primary signal output exists; expression graphs use
		// null here, which keeps every non-signal output.
		var primaryOutput = Graph.Kind == NodeKind.Action
			? Graph.Outputs.Values.First( x => x.IsPrimarySignal )
			: null;

		// A non-signal output is kept when it has no ProvidedBy list or when that list names the
		// primary signal. If the primary signal is "done", an output provided by ["done"] is kept
		// and one provided by ["other"] is dropped, so setting the dropped one later throws.
		return Graph.Outputs.Values.Where( x => !x.IsSignal && (primaryOutput == null
				|| x.ProvidedBy == null || x.ProvidedBy.Contains( primaryOutput.Name )) )
			.OrderBy( x => x.Name ).ToImmutableDictionary( x => x,
				x => Expression.Variable( x.Type, "output." + x.Name ) );
	}

	private IReadOnlyDictionary<Variable, ParameterExpression> GetVariables()
	{
		// Variables become block locals under their own names.
		return Graph.Variables.Values
			.OrderBy( x => x.Name ).ToImmutableDictionary( x => x,
				x => Expression.Variable( x.Type, x.Name ) );
	}

	/// <summary>
	/// Only signal outputs with at least one link get a scope; each is ordered by the link whose
	/// target node has the lowest SortedIndex.
	/// </summary>
	private static IOrderedEnumerable<Node.Output> GetOrderedOutputSignals( Node node )
	{
		return node.Outputs.Values
			.Where( y => y.IsSignal && y.Links.Count > 0 )
			.OrderBy( y => y.Links.MinBy( z => z.Target.Node.SortedIndex )! );
	}

	private static ValueScope? GetParent( IReadOnlyDictionary<Node.Output, ValueScope> outputSignalScopes, Node node )
	{
		// The parent is the scope of the output that feeds this node's primary signal input. The
		// indexer throws unless that output's scope was already added, which depends on the sorted
		// order putting a source node before the nodes it signals. Nodes with no linked signal
		// input get no parent.
		var parentOutput = node.Inputs.Values.FirstOrDefault( x => x.IsPrimarySignal )?.Link?.Source;
		return parentOutput != null ? outputSignalScopes[parentOutput] : null;
	}

	private ValueScopes GetValueScopes()
	{
		// Action nodes without a SortedIndex are skipped and get no scopes.
		var orderedActionNodes = Graph.Nodes.Values
			.Where( x => x is { Kind: NodeKind.Action, SortedIndex: not null } )
			.OrderBy( x => x.SortedIndex!.Value )
			.ToArray();

		var outputSignalScopes = new Dictionary<Node.Output, ValueScope>();

		foreach ( var output in orderedActionNodes.SelectMany( GetOrderedOutputSignals ) )
		{
			// Scopes are added in node order, so GetParent can find scopes created for earlier
			// nodes; Add throws if an output repeats.
			outputSignalScopes.Add( output, new ValueScope( this, output, GetParent( outputSignalScopes, output.Node ) ) );
		}

		// A value input gets its own scope only when it is linked, is not a signal, and its
		// definition forbids caching. Its parent is the scope of the signal that runs its node.
		var inputValueScopes = orderedActionNodes
			.SelectMany( x => x.Inputs.Values )
			.Where( x => x is { IsSignal: false, IsLinked: true, Definition.AllowCaching: false } )
			.ToImmutableDictionary( x => x,
				x => new ValueScope( this, x, GetParent( outputSignalScopes, x.Node ) ) );

		var valueScopes = new ValueScopes( outputSignalScopes.ToImmutableDictionary(), inputValueScopes );
		return valueScopes;
	}

	private void PrintValueScopes()
	{
		// Debug output: each scope's text followed by its own Print dump, signal-output scopes
		// first and then value-input scopes.
		foreach ( var outputScope in ValueScopes.FromSignalOutput.Values )
		{
			Console.WriteLine( $"{outputScope}:" );
			outputScope.Print();
			Console.WriteLine();
		}

		foreach ( var inputScope in ValueScopes.FromValueInput.Values )
		{
			Console.WriteLine( $"{inputScope}:" );
			inputScope.Print();
			Console.WriteLine();
		}
	}

	/// <summary>
	/// Run an action graph node.
	/// </summary>
	/// <param name="node"></param>
	/// <param name="scope"></param>
	/// <returns></returns>
	public Expression RunActionNode( Node node, ValueScope? scope )
	{
		Helpers.Assert( node.Kind == NodeKind.Action );
		// An action node must have exactly one signal input when a scope is given and none when it
		// is null. RunGraph passes the input node with null, so that node must have no signal
		// inputs.
		Helpers.Assert( node.Inputs.Values.Count( x => x.IsSignal ) == (scope == null ? 0 : 1) );
		var expressionBuilder = new NodeExpressionBuilder( node, this, scope );
		return expressionBuilder.Build();
	}

	/// <summary>
	/// Run an expression node.
	/// </summary>
	/// <param name="node"></param>
	/// <param name="scope"></param>
	/// <returns></returns>
	public Expression RunExpressionNode( Node node, ValueScope scope )
	{
		// Unlike action nodes, an expression node always runs inside a scope.
		Helpers.Assert( node.Kind == NodeKind.Expression );
		var expressionBuilder = new NodeExpressionBuilder( node, this, scope );
		return expressionBuilder.Build();
	}

	public Expression GetVariableValue( Variable variable )
	{
		// Returns the variable expression itself, so callers can read it or use it as an
		// assignment target; an unknown variable throws KeyNotFoundException.
		return _variables[variable];
	}

	/// <summary>
	/// The name overloads resolve the definition through the graph. Signal inputs have no entry in
	/// _inputs, so passing one throws.
	/// </summary>
	public Expression SetGraphInputValue( string name, Expression expr )
		=> SetGraphInputValue( Graph.Inputs[name], expr );

	public Expression SetGraphInputValue( InputDefinition def, Expression expr )
		=> Expression.Assign( _inputs[def], expr );

	public Expression GetGraphInputValue( string name )
		=> GetGraphInputValue( Graph.Inputs[name] );

	public Expression GetGraphInputValue( InputDefinition def )
		=> _inputs[def];

	public Expression SetExposedPropertyValue( string name, Expression expr )
		=> SetExposedPropertyValue( Graph.ExposedProperties.First( x => x.GraphInputName == name ), expr );

	public Expression SetExposedPropertyValue( Node.Property property, Expression expr )
		=> Expression.Assign( _exposedProperties[property], expr );

	public Expression GetExposedPropertyValue( Node.Property property )
		=> _exposedProperties[property];

	public Expression SetGraphOutputValue( string name, Expression expr )
		=> SetGraphOutputValue( Graph.Outputs[name], expr );

	public Expression SetGraphOutputValue( OutputDefinition def, Expression expr )
	{
		return Expression.Assign( _outputs[def], expr );
	}

	/// <summary>
	/// The default evaluation method for an action graph. All inputs/outputs are path string-keyed dictionaries.
	/// </summary>
	/// <returns></returns>
	public Expression<EvaluateDelegate> BuildEvaluateExpression()
	{
		// The inputs dictionary is the lambda's only parameter; everything else is a block local.
		var inputsDict = Expression.Parameter( typeof( IReadOnlyDictionary<string, object> ), "inputs" );

		var statements = new List<Expression>();
		statements.AddRange( PrepareDebugInfo() );
		statements.AddRange( CollectInputs( inputsDict ) );
		statements.AddRange( SetVariableDefaults() );
		// Evaluate is synchronous only, and the assertion rejects graphs that produce a task.
		// CollectOutputs comes last, so its dictionary is the block's value.
		statements.Add( RunGraph( false ).AssertNotTaskExpression() );
		statements.Add( CollectOutputs() );

		var body = Expression.Block( GetLocals( true, true ), statements );
		return Expression.Lambda<EvaluateDelegate>( body, Graph.GetLambdaName("Evaluate"), [inputsDict] );
	}

	public Expression<InvokeAsyncDelegate> BuildInvokeAsyncExpression()
	{
		var inputsDict = Expression.Parameter( typeof( IReadOnlyDictionary<string, object> ), "inputs" );
		var outputsDict = Expression.Parameter( typeof( IReadOnlyDictionary<string, OutputDelegate> ), "outputs" );

		var statements = new List<Expression>();
		statements.AddRange( PrepareDebugInfo() );
		statements.AddRange( CollectInputs( inputsDict ) );
		statements.AddRange( SetVariableDefaults() );
		// The output dictionary is chained after the graph's work, which may be a task, and the
		// whole block is then converted to a task returning that dictionary.
		statements.Add( RunGraph( false ).ContinueWith( CollectOutputs(), Graph.GetLambdaName( "CollectOutputs" ) ) );

		var body = Expression.Block( GetLocals( true, true ), statements ).ToTaskWithResultExpression( typeof( IReadOnlyDictionary<string, object> ) );
		return Expression.Lambda<InvokeAsyncDelegate>( body, Graph.GetLambdaName( "InvokeAsync" ), [inputsDict, outputsDict] );
	}

	/// <summary>
	/// Creates an expression tree that converts this graph into a strongly typed delegate.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	/// <returns></returns>
	public CompiledActionGraph<T> Compile<T>() where T : Delegate
	{
		// Defaults on the delegate target supplies values for graph inputs that are not delegate
		// parameters.
		var defaultDictProp = typeof( ActionGraphDelegate<T> ).GetProperty( "Defaults", BindingFlags.Instance | BindingFlags.Public );

		var self = Expression.Parameter( typeof( ActionGraphDelegate<T> ), "target" );
		var defaultsDict = Expression.MakeMemberAccess( self, defaultDictProp! );

		var delegateType = typeof( T );
		var delegateInvoke = delegateType.GetMethod( nameof(Action.Invoke) )!;
		// These parameters mirror the delegate's Invoke signature; their names are matched against
		// graph input and output names.
		var delegateParameters = delegateInvoke.GetParameters().Select( x => Expression.Parameter( x.ParameterType, x.Name ) ).ToArray();

		var statements = new List<Expression>();

		// Evaluate the method even if this is a void delegate.
		var returnsTask = delegateInvoke.ReturnType.IsTaskType();
		// Passed to RunGraph as handleTaskExceptions, so a task from the graph is routed through
		// the graph's wrapper only for void delegates whose library has a void-task fault handler.
		var skipAssert = delegateInvoke.ReturnType == typeof(void) && Graph.NodeLibrary.HasVoidTaskFaultHandler;
		// Task<int> gives int, Task gives void, and int or void stay as they are.
		var returnType = returnsTask ? (delegateInvoke.ReturnType.IsTaskWithResultType(out var resultType) ? resultType! : typeof(void)) : delegateInvoke.ReturnType;

		statements.AddRange( PrepareDebugInfo() );
		// CollectInputs is a lazy iterator, so it runs inside AddRange; any exception thrown while
		// building input statements breaks into a debugger first and is then rethrown.
		try
		{
			statements.AddRange( CollectInputs( delegateParameters, defaultsDict ) );
		}
		catch
		{
			Debugger.Break();
			throw;
		}

		statements.AddRange( SetVariableDefaults() );
		statements.Add( RunGraph( skipAssert ).ContinueWith( CollectOutputs( delegateParameters, returnType ), Graph.GetLambdaName( "CollectOutputs" ) ) );

		Expression body = Expression.Block( GetLocals( true, true ), statements );

		if ( returnsTask )
		{
			// A task-returning delegate gets the block converted to a task, with or without a
			// result.
			body = returnType != typeof(void) ? body.ToTaskWithResultExpression( returnType ) : body.ToTaskExpression();
		}
		else if ( returnType != typeof(void) )
		{
			// A synchronous non-void delegate cannot accept a task-valued body; the value is
			// coerced to the exact return type.
			Helpers.Assert( !body.IsTaskExpression(), "Expected a synchronous expression." );
			body = body.Coerce( returnType );
		}

		var lambda = Expression.Lambda<T>( body, Graph.GetLambdaName(), delegateParameters );
		// The outer lambda takes the ActionGraphDelegate<T> target and returns the inner lambda
		// closed over it. Compiling it once yields a builder that produces a T whose defaults come
		// from whichever target is passed.
		var lambdaBuilder = Expression.Lambda<DelegateBuilderDelegate<T>>( lambda, Graph.GetLambdaName( "DelegateBuilder" ), [self] );

		return new CompiledActionGraph<T>( lambdaBuilder.Compile() );
	}

	private IEnumerable<Expression> SetVariableDefaults()
	{
		foreach ( var variable in _variables )
		{
			var defaultValue = variable.Key.DefaultValue;
			// Only non-null defaults are assigned; other variables keep the value the block local
			// starts with.
			if ( defaultValue != null )
			{
				var defaultExpr = Expression.Constant( defaultValue, variable.Key.Type );
				yield return Expression.Assign( variable.Value, defaultExpr );
			}
		}
	}

	private IEnumerable<Expression> PrepareDebugInfo()
	{
		// Embeds the graph object as a constant so that debugging and the void-task wrapper can
		// reach it at run time.
		yield return Expression.Assign( ActionGraphInstance, Expression.Constant( Graph ) );
	}

	// There are two known cases where this is used:
	// - Dynamic invoke of graph with a dictionary of inputs
	// - Evaluation of graphs with only in-graph properties as inputs

	private IEnumerable<Expression> CollectInputs( Expression inputsDict )
	{
		// Get inputs from the dictionary
		foreach ( var input in Graph.Inputs.Values )
		{
			if ( input.IsSignal ) continue;
			// A required input is given no fallback value; an optional one falls back to its
			// declared default.
			var defaultExpr = input.IsRequired ? null : Expression.Constant( input.Default, input.Type );
			yield return SetGraphInputValue( input, inputsDict.ReadFromDictionaryExpression( input.Name, input.Type, defaultExpr ) );
		}

		foreach ( var property in Graph.ExposedProperties )
		{
			yield return SetExposedPropertyValue( property.GraphInputName,
				inputsDict.ReadFromDictionaryExpression( property.GraphInputName, property.Type, property.Value == null ? null : Expression.Constant( property.Value, property.Type ) ) );
		}
	}

	// There are two known cases where this is used:
	// - Invoke of strongly typed delegate
	// - Invoke of graph with extra expression nodes without outgoing connections to outputs/exposed properties

	private IEnumerable<Expression> CollectInputs( IReadOnlyList<ParameterExpression> delegateParameters, Expression defaultsDict )
	{
		// Get inputs from delegate parameters or defaults dictionary
		foreach ( var input in Graph.Inputs.Values )
		{
			if ( input.IsSignal ) continue;
			// A parameter whose name matches exactly takes priority; otherwise the value is read
			// from Defaults with the same fallback rules as the dictionary overload.
			var parameter = delegateParameters.FirstOrDefault( x => x.Name == input.Name );
			if ( parameter != null )
			{
				yield return SetGraphInputValue( input, parameter );
			}
			else
			{
				yield return SetGraphInputValue( input, defaultsDict.ReadFromDictionaryExpression( input.Name, input.Type, input.IsRequired ? null : Expression.Constant( input.Default, input.Type ) ) );
			}
		}

		foreach ( var property in Graph.ExposedProperties )
		{
			yield return SetExposedPropertyValue( property.GraphInputName,
				defaultsDict.ReadFromDictionaryExpression( property.GraphInputName, property.Type, property.Value == null ? null : Expression.Constant( property.Value, property.Type ) ) );
		}
	}

	private Expression CollectOutputs()
	{
		// With no outputs the result is a shared empty dictionary, typed as the interface so both
		// branches produce the same static type.
		if ( _outputs.Count == 0 ) return Expression.Constant( ImmutableDictionary<string, object>.Empty, typeof(IReadOnlyDictionary<string, object>) );
		return _outputs.ToDictionary( x => x.Key.Name, x => (Expression)x.Value ).ToExpression();
	}

	private Expression CollectOutputs( IReadOnlyList<ParameterExpression> delegateParameters, Type returnType )
	{
		var statements = new List<Expression>();

		ParameterExpression? resultParameter = null;

		// An output whose name matches a delegate parameter is assigned to that parameter. The
		// output named "_result" is kept back as the return value, and any other output is not
		// passed out.
		foreach ( var (output, expression ) in _outputs )
		{
			// Ignore the pass-through output signals.
			if ( output.IsPrimarySignal ) continue;
			if ( output.IsSignal ) throw new NotImplementedException( "Secondary signal outputs not yet implemented." );

			// Map it based on output pin name.
			var parameter = delegateParameters.FirstOrDefault( x => x.Name == output.Name );
			if ( parameter != null )
			{
				statements.Add( Expression.Assign( parameter, expression ) );
				continue;
			}

			if ( output.Name == "_result" )
			{
				// For _result, store it in a local in case we need to coerce it to the delegate return type below.
				resultParameter = expression;
				continue;
			}
		}

		if (returnType != typeof(void))
		{
			// A non-void delegate requires a "_result" output. Its coerced value is the last
			// statement, so it becomes the block's value.
			Helpers.Assert( resultParameter != null, "Expected _result parameter." );
			statements.Add( resultParameter!.Coerce( returnType ) );
		}

		var body = statements.ToExpression();
		return body;
	}

	/// <summary>
	/// Outputs parameters/variables and the graph instance.
	/// </summary>
	/// <param name="includeInputs"></param>
	/// <param name="includeOutputs"></param>
	/// <returns></returns>
	private IEnumerable<ParameterExpression> GetLocals( bool includeInputs, bool includeOutputs )
	{
		// The graph instance is always a local, and every build in this class passes true for both
		// flags, so all maps are declared.
		yield return ActionGraphInstance;

		if ( includeInputs )
		{
			foreach ( var expr in _inputs.Values )
			{
				yield return expr;
			}

			foreach ( var expr in _exposedProperties.Values )
			{
				yield return expr;
			}
		}

		if ( includeOutputs )
		{
			foreach ( var expr in _outputs.Values )
			{
				yield return expr;
			}
		}

		foreach ( var expr in _variables.Values )
		{
			yield return expr;
		}
	}

	private Expression RunGraph( bool handleTaskExceptions = false )
	{
		try
		{
			// Building starts at the graph's input node with no scope and recurses through the
			// node builders.
			var expression = RunActionNode( Graph.InputNode, null );
			return handleTaskExceptions ? WithVoidTaskExceptionHandling( expression ) : expression;
		}
		catch ( Exception e )
		{
			// A failure while building becomes a Throw of the captured exception, so it surfaces
			// when the delegate runs instead of during compilation.
			return Expression.Throw( Expression.Constant( e ) );
		}
	}

	internal Expression WithVoidTaskExceptionHandling( Expression expr )
	{
		// Only task-typed expressions are wrapped, by calling the graph's void-task exception
		// wrapper on the graph instance local; synchronous expressions pass through unchanged.
		return expr.IsTaskExpression()
			? Expression.Call( ActionGraphInstance, ActionGraph.VoidTaskExceptionWrapperMethod, [expr] )
			: expr;
	}
}

using System.Linq.Expressions;

namespace Facepunch.ActionGraphs.Compilation;

/// <summary>
/// Builds the expression of one node within a <see cref="ValueScope"/>, then of the nodes its primary output signal runs.
/// </summary>
internal sealed class NodeExpressionBuilder : INodeExpressionBuilder
{
	// Expression nodes evaluated for the inputs of this node, run before it.
	private readonly List<Expression> _evaluated = new();
	private readonly HashSet<Node.Output> _signalsRun = new();

	public NodeExpressionBuilder( Node node, ActionGraphCompiler compiler, ValueScope? scope )
	{
		Node = node;
		Compiler = compiler;
		Scope = scope;
	}

	public Node Node { get; }
	public ActionGraphCompiler Compiler { get; }
	public ValueScope? Scope { get; }
	public ActionGraph ActionGraph => Node.ActionGraph;
	public NodeBinding Binding => Node.Binding;

	public Expression Build()
	{
		var expression = WithEvaluated( Node.Definition.BuildExpression( this ) );

		if ( Node.Kind != NodeKind.Action )
			return expression;

		// Such as foreach with a body that isn't async: its task is already complete.
		if ( !Node.IsAsync && expression.IsTaskExpression() )
			expression = Expression.Call( Expression.Call( expression, nameof( Task.GetAwaiter ), null ), "GetResult", null );

		if ( !expression.IsTaskExpression() && expression.Type != typeof( void ) )
			expression = Expression.Block( typeof( void ), expression );

		if ( Node.Outputs.Values.FirstOrDefault( x => x.IsPrimarySignal ) is { IsLinked: true } done && !_signalsRun.Contains( done ) )
			expression = expression.ContinueWith( RunOutputSignal( done ), done.GetLambdaName() );

		return expression;
	}

	private Expression WithEvaluated( Expression expression )
	{
		return _evaluated.Count == 0 ? expression : Expression.Block( _evaluated.Append( expression ) );
	}

	public Expression GetPropertyValue( PropertyDefinition property )
	{
		if ( !Node.Properties.TryGetValue( property.Name, out var nodeProperty ) )
			return Constant( property.Default, property.Type );

		return nodeProperty.CanCacheValue
			? Constant( nodeProperty.Value ?? property.Default, property.Type )
			: Compiler.GetExposedPropertyValue( nodeProperty ).Coerce( property.Type );
	}

	private static Expression Constant( object? value, Type type )
	{
		return value is null ? Expression.Default( type ) : Expression.Constant( value ).Coerce( type );
	}

	public Expression GetInputValue( InputDefinition input ) => GetInputValue( Node.Inputs[input.Name] );
	public Expression GetInputValue( string name ) => GetInputValue( Node.Inputs[name] );

	public Expression GetInputValue( Node.Input input )
	{
		if ( input.Definition.AllowCaching )
			return ReadInput( input );

		// Evaluated anew on every access, where it's read.
		var builder = new NodeExpressionBuilder( Node, Compiler, new ValueScope( Compiler, input, Scope ) );
		return builder.WithEvaluated( builder.ReadInput( input ) );
	}

	public Expression GetInputValueFunc( InputDefinition input )
	{
		var builder = new NodeExpressionBuilder( Node, Compiler, new ValueScope( Compiler, Node.Inputs[input.Name], Scope ) );
		var body = builder.WithEvaluated( builder.ReadInput( Node.Inputs[input.Name] ).Coerce( input.Type ) );

		return Expression.Lambda( typeof( Func<> ).MakeGenericType( input.Type ), body, Node.GetLambdaName( input.Name ), [] );
	}

	private Expression ReadInput( Node.Input input )
	{
		if ( input.LinkArray is { } links )
		{
			return Expression.NewArrayInit( input.ElementType, links.Select( x => ReadOutput( x.Source ).Coerce( input.ElementType ) ) )
				.Coerce( input.Type );
		}

		if ( input.Link is { } link )
			return ReadOutput( link.Source ).Coerce( input.Type );

		if ( input.IsTarget && ActionGraph.TargetOutput is { } target )
			return ReadOutput( target ).Coerce( input.Type );

		return Constant( input.Definition.Default, input.Type );
	}

	private Expression ReadOutput( Node.Output output )
	{
		// No-op nodes only pass on what they're given.
		if ( output.Node.Definition == Node.NodeLibrary.NoOperation )
			return ReadInput( output.Node.Inputs.Values.First() );

		if ( Scope?.Find( output ) is null && output.Node.Kind == NodeKind.Expression )
			_evaluated.Add( Compiler.RunExpressionNode( output.Node, Scope! ) );

		return Scope?.Find( output ) is ScopeOutputValue value
			? value.Value
			: throw new InvalidOperationException( $"Value of {output} isn't available to {Node}." );
	}

	public OutputValue GetOutputValue() => GetOutputValue( Node.Outputs.Values.Single( x => !x.IsSignal ) );
	public OutputValue GetOutputValue( string name ) => GetOutputValue( Node.Outputs[name] );
	public OutputValue GetOutputValue( OutputDefinition output ) => GetOutputValue( Node.Outputs[output.Name] );

	public OutputValue GetOutputValue( Node.Output output )
	{
		if ( !output.IsLinked && output != ActionGraph.TargetOutput )
			return Unused( output );

		// Values of expression nodes stay in the scope evaluating them. Values of action nodes are kept in the
		// outermost scope, for all that runs after them; the input node, which runs in no scope, gives them to
		// the scopes of its output signals.
		var scopes = Node.Kind == NodeKind.Expression ? [Scope!]
			: Scope is not null ? [Scope.Root]
			: Node.Outputs.Values.Select( x => Compiler.ValueScopes.FromSignalOutput.GetValueOrDefault( x ) ).OfType<ValueScope>().ToArray();

		return scopes.Aggregate( (OutputValue?)null, ( value, scope ) => scope.GetOrAdd( output, value ) ) ?? Unused( output );
	}

	public OutputValue GetOutputValue( OutputDefinition signal, OutputDefinition output )
	{
		var nodeOutput = Node.Outputs[output.Name];

		return nodeOutput.IsLinked && Compiler.ValueScopes.FromSignalOutput.TryGetValue( Node.Outputs[signal.Name], out var scope )
			? scope.GetOrAdd( nodeOutput )
			: Unused( nodeOutput );
	}

	private NullOutputValue Unused( Node.Output output ) => new( () => CreateLocal( output.Type, output.ToString() ) );

	public Expression RunOutputSignal( OutputDefinition signal ) => RunOutputSignal( Node.Outputs[signal.Name] );
	public Expression RunOutputSignal( string name ) => RunOutputSignal( Node.Outputs[name] );

	/// <summary>
	/// Runs the action nodes linked to <paramref name="signal"/> in order, each after the previous one completes.
	/// </summary>
	private Expression RunOutputSignal( Node.Output signal )
	{
		_signalsRun.Add( signal );

		if ( !Compiler.ValueScopes.FromSignalOutput.TryGetValue( signal, out var scope ) )
			return Expression.Empty();

		Expression? result = null;

		foreach ( var target in signal.CollectConnectedInputs().Select( x => x.Target )
			.Where( x => x is { IsSignal: true, Node.SortedIndex: not null } )
			.OrderBy( x => x.Node.SortedIndex ) )
		{
			// Through no-op nodes, the target runs in the scope of the last one, made a child of this signal's scope.
			var targetScope = Compiler.ValueScopes.FromSignalOutput.GetValueOrDefault( target.Link!.Source ) ?? scope;
			if ( targetScope != scope )
				targetScope.Parent = scope;

			var next = Compiler.RunActionNode( target.Node, targetScope );

			result = result?.ContinueWith( next, target.Node.GetLambdaName() ) ?? next;
		}

		result ??= Expression.Empty();

		return scope.Parent is null ? scope.DeclareLocals( result ) : result;
	}

	public ParameterExpression CreateLocal( Type type, string name )
	{
		Helpers.Assert( Scope is not null, $"{Node} has no scope for locals." );
		return Scope!.CreateLocal( type, name );
	}
}

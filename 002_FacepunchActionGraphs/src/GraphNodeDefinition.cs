/*
 * Lets a node call another action graph. Binding reads the graph path property and loads that
 * graph through the library's loader. The node then takes the loaded graph's display info, inputs
 * and outputs. If the path is absent, the default binding is used; if loading fails, the default
 * binding carries an error message. Expression building embeds the loaded graph as a constant. It
 * calls InvokeAsync for action graphs and Evaluate for other kinds, then copies non-signal results
 * from the returned dictionary into the node's outputs.
 */
using Facepunch.ActionGraphs.Compilation;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Facepunch.ActionGraphs;

internal class GraphNodeDefinition : NodeDefinition
{
	public static PropertyDefinition Graph { get; } = new( "graph", typeof( string ), PropertyFlags.Required,
		new DisplayInfo( "Graph", "Path to the graph that implements this node.", IsStateful: false ) );

	public override DisplayInfo DisplayInfo { get; } = new( "Call Graph",
		"Invoke another action graph.", "Graph", "account_tree", IsStateful: true );

	public GraphNodeDefinition( NodeLibrary nodeLibrary ) : base( nodeLibrary, "graph" )
	{
		DefaultBinding = NodeBinding.Create( DisplayInfo, [Graph] );
	}

	public NodeBinding DefaultBinding { get; }

	protected override NodeBinding OnBind( BindingSurface surface )
	{
		// Without a path, the node exposes only the required graph property and has no inputs or
		// outputs.
		if ( !Graph.TryGetValue( surface.Properties, out string path ) )
			return DefaultBinding;

		ActionGraph graph;

		try
		{
			// A null result becomes an exception, so it reaches the same error binding as a thrown
			// load failure.
			graph = NodeLibrary.GraphLoader.LoadGraph( path )
			        ?? throw new Exception( "Unable to load graph." );
		}
		catch ( Exception ex )
		{
			return DefaultBinding with
			{
				Messages = [new NodeBinding.ValidationMessage( Graph, MessageLevel.Error, ex.Message )]
			};
		}

		return DefaultBinding with
		{
			DisplayInfo = graph.DisplayInfo,
			Inputs = graph.Inputs.Values.ToArray(),
			Outputs = graph.Outputs.Values.ToArray(),
			Target = graph
		};
	}

	/// <summary>
	/// Builds one assignment per non-signal output, reading each value by output name and type from
	/// the result dictionary; signal outputs carry no value to copy.
	/// </summary>
	private static Expression AssignResults( INodeExpressionBuilder builder, Expression resultDict )
	{
		return builder.Node.Outputs.Values
			.Where( x => !x.IsSignal )
			.Select( x => builder
				.GetOutputValue( x )
				.Assign( resultDict.ReadFromDictionaryExpression( x.Name, x.Type ) ) )
			.ToExpression()!;
	}

	protected override Expression OnBuildExpression( INodeExpressionBuilder builder )
	{
		var graph = builder.GetBindingTarget<ActionGraph>();

		// Signal inputs are skipped; the other input values go into a dictionary keyed by input
		// name.
		var inputs = builder.Node.Inputs
			.Where( x => !x.Value.IsSignal )
			.ToDictionary( x => x.Key, x => builder.GetInputValue( x.Value ) )
			.ToExpression( null );

		if ( graph.Kind == NodeKind.Action )
		{
			if ( graph.OutputNodes.Any( x => x != graph.PrimaryOutputNode ) )
				throw new NotImplementedException();

			var invokeAsync = typeof(ActionGraph)
				.GetMethod( nameof(ActionGraph.InvokeAsync), BindingFlags.Public | BindingFlags.Instance,
					[typeof(IReadOnlyDictionary<string, object?>), typeof(IReadOnlyDictionary<string, OutputDelegate>)] )!;

			var call = Expression.Call( Expression.Constant( graph ),
				invokeAsync, inputs, Expression.Constant( ImmutableDictionary<string, OutputDelegate>.Empty ) );

			// With only signal outputs there is nothing to copy, so the call from InvokeAsync is
			// returned as is.
			if ( builder.Node.Outputs.Values.All( x => x.IsSignal ) )
				return call;

			return call.ContinueWithResult( result => AssignResults( builder, result ),
				builder.Node.GetLambdaName( nameof(AssignResults) ) );
		}
		else
		{
			var evaluate = typeof(ActionGraph)
				.GetMethod( nameof(ActionGraph.Evaluate), BindingFlags.Public | BindingFlags.Instance,
					[typeof(IReadOnlyDictionary<string, object?>)] )!;

			var call = Expression.Call( Expression.Constant( graph ), evaluate, inputs );

			// The node id in the local's name keeps locals distinct when several graph nodes build
			// expressions together.
			var resultVar = builder.CreateLocal( typeof(IReadOnlyDictionary<string, object?>),
				$"_result_{builder.Node.Id}" );

			var assign = Expression.Assign( resultVar, call );

			return Expression.Block( assign, AssignResults( builder, resultVar ) );
		}
	}
}

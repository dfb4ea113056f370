/*
 * Tests editing an in-memory graph: adding nodes, setting input values, linking outputs and
 * variables, removing nodes, ordering array links, rebinding types after an upstream change, and
 * how SetParameters sets the graph kind and the input node's outputs. An input given a Value, or
 * linked to a variable, gets a child node holding it, which the tests reach through Children.
 */
using Facepunch.ActionGraphs;

namespace Facepunch.ActionGraphs.Tests;

/// <summary>
/// Found only by libraries that add this test assembly, as ArrayInputKeepsLinkOrder and
/// SerializationTests do.
/// </summary>
public static class ArrayNodes
{
	[Node( "test.sum" )]
	public static int Sum( int[] values ) => values.Sum();
}

public class GraphModelTests
{
	private static NodeLibrary Library { get; } = new( new DefaultTypeLoader() );

	/// <summary>
	/// Lists, in link order, the value held by each source node linked to the input.
	/// </summary>
	private static object[] Values( Node.Input input ) => input.Links.Select( x => x.Source.Node.Properties.Value.Value ).ToArray();

	[Fact]
	public void BuildAndEditGraphInCode()
	{
		var graph = new ActionGraph( Library );
		var max = graph.AddNode( Library.Get( "math.max" )! );
		var abs = graph.AddNode( "math.abs" );

		max.Inputs["a"].Value = 1;
		max.Inputs["b"].Value = 2;
		abs.Inputs["x"].SetLink( max.Outputs.Result );

		Assert.Equal( 2, max.Inputs["b"].Value );
		Assert.Equal( ["a:Int32", "b:Int32", "_result:Int32", "x:Int32", "_result:Int32"], max.Inputs.Values
			.Concat<Node.IParameter>( max.Outputs.Values ).Concat( abs.Inputs.Values ).Concat( abs.Outputs.Values )
			.Select( x => $"{x.Name}:{x.Type.Name}" ) );
		Assert.Equal( typeof( int ), max.Properties["T"].Definition.Default );
		Assert.All( max.Children, x => Assert.Equal( typeof( int ), x.Properties.Value.Type ) );

		var score = graph.AddVariable( "score", typeof( int ) );
		var min = graph.AddNode( "math.min" );
		min.Inputs["a"].SetLink( score );
		min.Inputs["b"].SetLink( abs.Outputs.Result );
		// Linking the variable adds exactly one child node to min, and that node reads score.
		var varNode = Assert.Single( min.Children );

		Assert.Same( score, varNode.Properties.Variable.Value );
		Assert.Equal( typeof( int ), min.Outputs.Result.Type );

		score.Name = "best";

		Assert.Same( score, Assert.Single( graph.Variables ).Value );
		Assert.Equal( ("best", "Get best"), (graph.Variables.Keys.Single(), varNode.DisplayInfo.Title) );

		// Removing max drops its constant children and its link into abs, so only abs, min and the
		// variable node remain.
		max.Remove();

		Assert.Equal( [abs.Id, min.Id, varNode.Id], graph.Nodes.Keys.Order() );
		Assert.False( abs.Inputs["x"].IsLinked );
		Assert.Equal( [min.Inputs["b"].Link], abs.Outputs.Values.SelectMany( x => x.Links ) );
	}

	[Fact]
	public void CreatedGraphIsFoundInLibraryRegistry()
	{
		var graph = new ActionGraph( Library );

		Assert.Contains( graph, Library.GetGraphs() );
		Assert.Equal( [graph], Library.GetGraphs( graph.Guid ) );
	}

	[Fact]
	public void SettingSingleInputReplacesItsLink()
	{
		var graph = new ActionGraph( Library );
		var abs = graph.AddNode( "math.abs" );
		var sign = graph.AddNode( "math.sign" );
		var x = abs.Inputs["x"];

		x.Value = 1;
		x.Value = 2;

		Assert.Equal( 2, Assert.Single( abs.Children ).Properties.Value.Value );

		var link = x.SetLink( sign.Outputs.Result );

		// Linking the same output again returns the existing link instead of adding a second.
		Assert.Same( link, x.SetLink( sign.Outputs.Result ) );
		Assert.Equal( [link], x.Links );
		Assert.Empty( abs.Children );

		// Linking a different source to this single input also removes the old link from sign's
		// output.
		x.SetLink( graph.AddNode( "math.sign" ).Outputs.Result );

		Assert.Empty( sign.Outputs.Result.Links );
		Assert.NotSame( link, x.Link );
	}

	[Fact]
	public void ArrayInputKeepsLinkOrder()
	{
		var library = new NodeLibrary( new DefaultTypeLoader() );
		library.AddAssembly( typeof( ArrayNodes ).Assembly );

		var sum = new ActionGraph( library ).AddNode( "test.sum" );
		var values = sum.Inputs["values"];

		values.SetLinks( new Constant( 1 ), new Constant( 2 ) );
		values.InsertLink( new Constant( 0 ), 0 );
		// Trace: [1,2]; inserting 0 at 0 gives [0,1,2]; setting at 3 appends, giving [0,1,2,3];
		// setting at 1 replaces, giving [0,9,2,3].
		values.SetLink( new Constant( 3 ), 3 );
		values.SetLink( new Constant( 9 ), 1 );

		Assert.Equal( [0, 9, 2, 3], Values( values ) );
		Assert.All( values.Links, x => Assert.True( x.IsArrayElement ) );

		// Removing element 1 closes the gap, and the node's child count drops with it to 3.
		sum.ActionGraph.RemoveLink( values.LinkArray![1] );

		Assert.Equal( [0, 2, 3], Values( values ) );
		Assert.Equal( 3, sum.Children.Count );
	}

	[Fact]
	public void RelinkingRebindsDownstreamNodes()
	{
		var graph = new ActionGraph( Library );
		var abs = graph.AddNode( "math.abs" );
		var max = graph.AddNode( "math.max" );

		abs.Inputs["x"].Value = 1;
		max.Inputs["a"].SetLink( abs.Outputs.Result );
		max.Inputs["b"].SetLink( abs.Outputs.Result );

		Assert.Equal( typeof( int ), max.Outputs.Result.Type );

		// A float on abs's input rebinds abs, and through the links max as well, so both results
		// become float.
		abs.Inputs["x"].Value = 1.5f;

		Assert.Equal( (typeof( float ), typeof( float )), (abs.Outputs.Result.Type, max.Outputs.Result.Type) );
	}

	[Fact]
	public void GraphParametersDecideKindAndInputNodeOutputs()
	{
		var graph = new ActionGraph( Library );
		var input = graph.AddNode( "input" );
		var output = graph.AddNode( "output" );

		graph.SetParameters( [InputDefinition.PrimarySignal(), InputDefinition.Target( typeof( string ) )],
			[OutputDefinition.PrimarySignal()] );

		Assert.Equal( NodeKind.Action, graph.Kind );
		Assert.Equal( ["_signal", "_target"], input.Outputs.Keys );
		Assert.Same( input.Outputs["_target"], graph.TargetOutput );
		Assert.Same( output, graph.PrimaryOutputNode );

		// With no parameters the graph becomes an Expression, and the input node keeps _target but
		// marks it missing.
		graph.SetParameters( [], [] );

		Assert.Equal( NodeKind.Expression, graph.Kind );
		Assert.True( input.Outputs["_target"].IsMissing );
		Assert.Null( graph.TargetOutput );
	}
}

/*
 * Checks that nodes can run or become saved sub-graphs. Create builds a node library whose graph
 * loader reads JSON from a new temporary folder. Graph builds parameterised graphs whose input and
 * output nodes are already linked. The first test saves a graph and calls it from a "graph" node
 * by file name. The second moves linked nodes into a new graph behind a "graph" node. The third
 * pastes serialized nodes into a graph twice.
 */
using Facepunch.ActionGraphs;

namespace Facepunch.ActionGraphs.Tests;

public class SubGraphTests
{
	public delegate int AbsFn( int x );
	public delegate Task<int> AsyncFn( int x );

	/// <summary>
	/// Required int input named "x", shared by every graph these tests build.
	/// </summary>
	private static InputDefinition X { get; } = new( "x", typeof( int ), InputFlags.Required, new DisplayInfo( "X" ) );

	/// <summary>
	/// With no names the output's provider set is null; action graphs pass "_signal" so the result
	/// is tied to the primary signal.
	/// </summary>
	private static OutputDefinition Result( params string[] providedBy ) =>
		new( "_result", typeof( int ), OutputFlags.None, new DisplayInfo( "Result" ), providedBy.Length > 0 ? providedBy.ToHashSet() : null );

	/// <summary>
	/// A library whose graph nodes load graphs saved in a new folder.
	/// </summary>
	private static (NodeLibrary Library, JsonSerializerOptions Options, string Folder) Create()
	{
		// Each call gets its own folder, so files saved by one test are never seen by another.
		var folder = Directory.CreateTempSubdirectory().FullName;
		var options = new JsonSerializerOptions();
		var library = new NodeLibrary( new DefaultTypeLoader(), new FileSystemGraphLoader( folder, options ) );
		// The loader was handed this same options instance, so it also gets these converters; they
		// must be added before the first serialization, because JsonSerializerOptions can't be
		// changed after first use.
		options.AddActionGraphConverters( library );
		return (library, options, folder);
	}

	/// <summary>
	/// A graph with input x and output _result, its input node's signal linked to its output node.
	/// </summary>
	private static (ActionGraph Graph, Node Input, Node Output) Graph( NodeLibrary library, bool isAction )
	{
		var graph = new ActionGraph( library );
		// Action graphs get primary signals on both sides; expression graphs only have x and
		// _result.
		graph.SetParameters( isAction ? [InputDefinition.PrimarySignal(), X] : [X],
			isAction ? [OutputDefinition.PrimarySignal(), Result( "_signal" )] : [Result()] );

		var input = graph.AddNode( "input" );
		var output = graph.AddNode( "output" );
		// Links the signals at once, so a graph that adds nothing else already runs from input to
		// output.
		output.Inputs.Signal.SetLink( input.Outputs.Signal );
		return (graph, input, output);
	}

	[Fact]
	public async Task GraphNodeRunsTheGraphSavedAtItsPath()
	{
		var (library, options, folder) = Create();
		var (inner, innerInput, innerOutput) = Graph( library, true );
		var abs = inner.AddNode( "math.abs" );
		abs.Inputs["x"].SetLink( innerInput.Outputs["x"] );
		innerOutput.Inputs.Result.SetLink( abs.Outputs.Result );
		File.WriteAllText( Path.Combine( folder, "abs.json" ), JsonSerializer.Serialize( inner, options ) );

		var (outer, input, output) = Graph( library, true );
		var call = outer.AddNode( "graph" );
		// The path is relative to the loader's folder, where abs.json was written above.
		call.Properties["graph"].Value = "abs.json";
		call.Inputs.Signal.SetLink( input.Outputs.Signal );
		call.Inputs["x"].SetLink( input.Outputs["x"] );
		output.Inputs.Signal.SetLink( call.Outputs.Signal );
		output.Inputs.Result.SetLink( call.Outputs.Result );

		// The outer graph passes -7 through the saved abs graph and gets back 7.
		Assert.Equal( 7, await outer.CreateDelegate<AsyncFn>().Delegate( -7 ) );
	}

	[Fact]
	public async Task LinkedNodesMoveIntoANewGraphCalledByAGraphNode()
	{
		var (library, options, folder) = Create();
		var (graph, input, output) = Graph( library, false );
		var abs = graph.AddNode( "math.abs" );
		var clamp = graph.AddNode( "math.clamp" );
		abs.Inputs["x"].SetLink( input.Outputs["x"] );
		clamp.Inputs["value"].SetLink( abs.Outputs.Result );
		clamp.Inputs["min"].Value = 0;
		clamp.Inputs["max"].Value = 10;
		output.Inputs.Result.SetLink( clamp.Outputs.Result );
		AbsFn fn = graph.CreateDelegate<AbsFn>();
		// Before extraction: -30 gives abs 30, clamped to the max 10; -3 gives 3, inside [0, 10].
		Assert.Equal( (10, 3), (fn( -30 ), fn( -3 )) );

		// The callback stores the new graph and returns the path the graph node will load it from.
		var result = await graph.CreateSubGraphAsync( [abs, clamp], options, async subGraph =>
		{
			await File.WriteAllTextAsync( Path.Combine( folder, "clamp.json" ), JsonSerializer.Serialize( subGraph, options ) );
			return "clamp.json";
		} );

		var (newGraph, graphNode) = result!.Value;
		// Only x feeds the selection and only _result leaves it, so those are the new graph's only
		// parameters; this expression graph has no signals.
		Assert.Equal( "x -> _result", $"{string.Join( ",", newGraph.Inputs.Keys )} -> {string.Join( ",", newGraph.Outputs.Keys )}" );
		// The moved nodes come first, then the input and output nodes of the new graph; nested
		// child nodes are skipped.
		Assert.Equal( ["math.abs", "math.clamp", "input", "output"], newGraph.Nodes.Values.Where( x => x.Parent is null ).Select( x => x.Definition.Identifier ) );
		Assert.Equal( ["input", "output", "graph"], graph.Nodes.Values.Select( x => x.Definition.Identifier ) );
		// The outer output now reads its result from the graph node instead of from clamp.
		Assert.Same( graphNode, output.Inputs.Result.Link!.Source.Node );
		// The delegate made before extraction gives the same numbers as before.
		Assert.Equal( (10, 3), (fn( -30 ), fn( -3 )) );
		// If the save callback ran it would throw, so this null result has to come without
		// anything being saved.
		Assert.Null( await graph.CreateSubGraphAsync( [input], options, _ => throw new Exception() ) );
	}

	[Fact]
	public void InsertedSelectionGetsNewIdsAndKeepsItsLinks()
	{
		var (library, options, _) = Create();
		var (source, input, _) = Graph( library, true );
		var abs = source.AddNode( "math.abs" );
		var max = source.AddNode( "math.max" );
		abs.Inputs["x"].SetLink( input.Outputs["x"] );
		max.Inputs["a"].SetLink( abs.Outputs.Result );
		max.Inputs["b"].SetLink( source.AddVariable( "floor", typeof( int ) ) );
		// The var node made for "floor" is serialized along with abs and max.
		var json = source.SerializeNodes( [abs, max], options );

		var (target, _, _) = Graph( library, true );
		// Both inserts read the same JSON, so each paste is independent of the other.
		var first = target.Insert( json, options );
		var second = target.Insert( json, options );

		// The first paste adds the "floor" variable; the second finds a variable of that name
		// already there and adds none.
		Assert.Equal( (1, 0), (first.Variables.Count, second.Variables.Count) );
		// The target's input and output take ids 0 and 1, and the first paste takes 2–4, so the
		// second paste gets 5, 6 and 7.
		Assert.Equal( ["5:math.abs", "6:math.max", "7:var"], second.Nodes.Select( x => $"{x.Id}:{x.Definition.Identifier}" ) );
		Assert.Equal( ["(5:math.abs)._result -> (6:math.max).a", "(7:var)._result -> (6:math.max).b"], second.Links.Select( x => $"{x.Source} -> {x.Target}" ) );
		// The source input node wasn't serialized, so the link into abs's x is dropped.
		Assert.False( second.Nodes.First().Inputs["x"].IsLinked );
	}
}

/*
 * Tests that build action graphs and run them as typed delegates (CreateDelegate), through
 * Evaluate with a dictionary of inputs, and through InvokeAsync. Graph makes a graph whose input
 * node's signal reaches its output node, and Then chains one node's signal after another's; value
 * links are then added between nodes. CompilerNodes adds two async nodes through
 * library.AddAssembly, and Counter and Size give an object and an enum type to work on. Most
 * graphs use the shared Library; the async test makes its own.
 */
using Facepunch.ActionGraphs;

namespace Facepunch.ActionGraphs.Tests;

public static class CompilerNodes
{
	/// <summary>
	/// Task.Yield makes the node finish later, so the compiled graph has to await it before using
	/// its result of 2x.
	/// </summary>
	[Node( "test.double-later" )]
	public static async Task<int> DoubleLater( int x )
	{
		await Task.Yield();
		return x * 2;
	}

	/// <summary>
	/// The exception comes after the yield, so it lands in the returned task rather than being
	/// thrown to the caller.
	/// </summary>
	[Node( "test.fail-later" )]
	public static async Task FailLater()
	{
		await Task.Yield();
		throw new InvalidOperationException( "Failed later." );
	}
}

public class Counter( int start )
{
	public int Value { get; set; } = start;
	public int Add( int amount ) => Value += amount;
}

public enum Size { Small, Large }

public class CompilerTests
{
	/// <summary>
	/// Delegate shapes handed to CreateDelegate; AbsFn serves any graph with one int input and an
	/// int result, not only abs.
	/// </summary>
	public delegate int AbsFn( int x );
	public delegate int CounterFn( int start );
	public delegate Task<int> AsyncFn( int x );
	public delegate void RunFn();

	/// <summary>
	/// Shared by the tests that don't subscribe to library events.
	/// </summary>
	private static NodeLibrary Library { get; } = CreateLibrary();

	private static NodeLibrary CreateLibrary()
	{
		var library = new NodeLibrary( new DefaultTypeLoader() );
		library.AddAssembly( typeof( CompilerNodes ).Assembly );
		return library;
	}

	private static InputDefinition In( string name, Type type ) => new( name, type, InputFlags.Required, new DisplayInfo( name ) );

	/// <summary>
	/// providedBy names the signal that delivers the output, the primary "_signal" unless given, as
	/// "hit" is for "y" below.
	/// </summary>
	private static OutputDefinition Out( string name, Type type, string providedBy = "_signal" ) =>
		new( name, type, OutputFlags.None, new DisplayInfo( name ), new HashSet<string> { providedBy } );

	/// <summary>
	/// An action graph with the given value inputs and outputs, and its input and output nodes linked by the signal.
	/// </summary>
	private static (ActionGraph Graph, Node Input, Node Output) Graph( NodeLibrary library, InputDefinition[] inputs, params OutputDefinition[] outputs )
	{
		var graph = new ActionGraph( library );
		// The primary signal comes first in both lists, ahead of the value parameters.
		graph.SetParameters( [InputDefinition.PrimarySignal(), ..inputs], [OutputDefinition.PrimarySignal(), ..outputs] );

		var input = graph.AddNode( "input" );
		var output = graph.AddNode( "output" );
		output.Inputs.Signal.SetLink( input.Outputs.Signal );

		return (graph, input, output);
	}

	/// <summary>
	/// Links next's signal input to previous's signal output named signal ("body" for a loop body)
	/// and returns next so calls can be chained.
	/// </summary>
	private static Node Then( Node previous, Node next, string signal = "_signal" )
	{
		next.Inputs.Signal.SetLink( previous.Outputs[signal] );
		return next;
	}

	[Fact]
	public async Task AbsGraphRunsAsDelegateAndThroughDictionariesAndIsRebuiltAfterAnEdit()
	{
		var (graph, input, output) = Graph( Library, [In( "x", typeof( int ) )], Out( "_result", typeof( int ) ) );
		var abs = graph.AddNode( "math.abs" );
		abs.Inputs["x"].SetLink( input.Outputs["x"] );
		output.Inputs.Result.SetLink( abs.Outputs.Result );

		// The same fn is called again after the relink below, so its -3 there shows that calls
		// pick up the edit.
		AbsFn fn = graph.CreateDelegate<AbsFn>();

		Assert.Equal( (3, 5), (fn( -3 ), fn( 5 )) );
		// Evaluate and InvokeAsync return the outputs keyed by name.
		Assert.Equal( 3, graph.Evaluate( new Dictionary<string, object?> { ["x"] = -3 } )["_result"] );
		Assert.Equal( 3, (await graph.InvokeAsync( new Dictionary<string, object?> { ["x"] = -3 }, new Dictionary<string, OutputDelegate>() ))["_result"] );

		output.Inputs.Result.SetLink( input.Outputs["x"] );

		Assert.Equal( -3, fn( -3 ) );
		Assert.Equal( -3, graph.Evaluate( new Dictionary<string, object?> { ["x"] = -3 } )["_result"] );
	}

	[Fact]
	public void LoopsRunTheirBodiesOncePerStep()
	{
		var (graph, input, output) = Graph( Library, [], Out( "sum", typeof( int ) ), Out( "steps", typeof( int ) ), Out( "count", typeof( int ) ) );
		var sum = graph.AddVariable( "sum", typeof( int ) );
		var steps = graph.AddVariable( "steps", typeof( int ) );
		var count = graph.AddVariable( "count", typeof( int ) );
		foreach ( var variable in new[] { sum, steps, count } )
			variable.DefaultValue = 0;

		var forEach = Then( input, graph.AddNode( "foreach" ) );
		// The body adds each element to sum: 5 + 6 + 7 = 18.
		forEach.Inputs["enumerable"].Value = new[] { 5, 6, 7 };
		Then( forEach, graph.AddVariableNode( sum, AssignmentKind.Add ), "body" ).Inputs.Value.SetLink( forEach.Outputs["body.value"] );

		var forRange = Then( forEach, graph.AddNode( "forrange" ) );
		// Four steps, each incrementing steps, give 4.
		forRange.Inputs["count"].Value = 4;
		Then( forRange, graph.AddVariableNode( steps, AssignmentKind.Increment ), "body" );

		// The condition is read again each step: count goes 0, 1, 2, 3 and the loop stops when 3 <
		// 3 is false.
		var loop = Then( forRange, graph.AddNode( "while" ) );
		var less = graph.AddNode( "op.lessthan" );
		less.Inputs["a"].SetLink( count );
		less.Inputs["b"].Value = 3;
		loop.Inputs["condition"].SetLink( less.Outputs.Result );
		Then( loop, graph.AddVariableNode( count, AssignmentKind.Increment ), "body" );

		// The output node hangs off the while's primary signal, so it runs after all three loops
		// have finished.
		Then( loop, output );
		output.Inputs["sum"].SetLink( sum );
		output.Inputs["steps"].SetLink( steps );
		output.Inputs["count"].SetLink( count );

		var result = graph.Evaluate( new Dictionary<string, object?>() );

		Assert.Equal( new object[] { 18, 4, 3 }, new[] { "sum", "steps", "count" }.Select( x => result[x] ) );
	}

	[Theory]
	[InlineData( 1 )]
	[InlineData( 2 )]
	public void NodesReachedThroughNoOpsReadTheValuesBeforeThem( int noOps )
	{
		// With one or two nop nodes between the input and the set node, the set still has to read
		// x as passed in.
		var (graph, input, output) = Graph( Library, [In( "x", typeof( int ) )], Out( "_result", typeof( int ) ) );
		var copy = graph.AddVariable( "copy", typeof( int ) );

		var signal = input.Outputs.Signal;
		// Each nop's "in" takes the previous signal, and its "out" becomes the signal for the next
		// one.
		for ( var i = 0; i < noOps; i++ )
		{
			var nop = graph.AddNode( "nop" );
			nop.Inputs["in"].SetLink( signal );
			signal = nop.Outputs["out"];
		}

		var set = graph.AddVariableNode( copy, AssignmentKind.Set );
		set.Inputs.Signal.SetLink( signal );
		set.Inputs.Value.SetLink( input.Outputs["x"] );
		Then( set, output ).Inputs.Result.SetLink( copy );

		var fn = graph.CreateDelegate<AbsFn>().Delegate;

		// Copy holds whatever x was, so the output equals the input for both 3 and -8.
		Assert.Equal( (3, -8), (fn( 3 ), fn( -8 )) );
	}

	[Theory]
	[InlineData( typeof( int ), new[] { 1, 2 }, new object[] { 2, 7 }, new[] { "i:2", "default" } )]
	[InlineData( typeof( Size ), null, new object[] { Size.Large, Size.Small }, new[] { "e:Large", "e:Small" } )]
	[InlineData( typeof( string ), new[] { "a", "b" }, new object[] { "a", "z" }, new[] { "s:a", "default" } )]
	public void SwitchFiresTheMatchingCaseOrDefault( Type type, object? cases, object[] values, string[] expected )
	{
		var (graph, input, output) = Graph( Library, [In( "v", type )], Out( "_result", typeof( string ) ) );
		// "none" would show up if no branch of the switch fired.
		var hit = graph.AddVariable( "hit", typeof( string ) );
		hit.DefaultValue = "none";

		var @switch = Then( input, graph.AddNode( "switch" ) );
		@switch.Inputs["value"].SetLink( input.Outputs["v"] );
		// Int and string cases come from the list, one output each ("i:2", "s:a"); for the enum,
		// cases is null and the outputs "e:Large" and "e:Small" follow its members.
		@switch.Properties["cases"].Value = cases;

		// Every non-primary signal output gets a set node writing its own name into hit, so the
		// result names the branch taken: 2 hits "i:2", 7 and "z" fall to "default".
		foreach ( var signal in @switch.Outputs.Values.Where( x => x is { IsSignal: true, IsPrimarySignal: false } ) )
			Then( @switch, graph.AddVariableNode( hit, AssignmentKind.Set ), signal.Name ).Inputs.Value.Value = signal.Name;

		Then( @switch, output ).Inputs.Result.SetLink( hit );

		Assert.Equal( expected, values.Select( x => graph.Evaluate( new Dictionary<string, object?> { ["v"] = x } )["_result"] ) );
	}

	[Fact]
	public void OperatorsAndMathNodesMixIntAndFloat()
	{
		var graph = new ActionGraph( Library );
		graph.SetParameters( [In( "a", typeof( int ) ), In( "b", typeof( float ) )],
			[Out( "sum", typeof( float ) ), Out( "less", typeof( bool ) ), Out( "pick", typeof( float ) ), Out( "clamp", typeof( float ) ), Out( "max", typeof( float ) )] );
		var input = graph.AddNode( "input" );
		var output = Then( input, graph.AddNode( "output" ) );

		Node Op( string id, params (string Name, ILinkSource Source)[] links )
		{
			var node = graph.AddNode( id );
			foreach ( var (name, source) in links )
				node.Inputs[name].SetLink( source );
			return node;
		}

		var (a, b) = (input.Outputs["a"], input.Outputs["b"]);
		var sum = Op( "op.add", ("a", a), ("b", b) );
		var less = Op( "op.lessthan", ("a", a), ("b", b) );
		var pick = Op( "op.conditional", ("x", less.Outputs.Result), ("a", sum.Outputs.Result), ("b", b) );
		// min takes a Constant link source rather than a plain input value.
		var clamp = Op( "math.clamp", ("value", sum.Outputs.Result), ("min", new Constant( 0f )), ("max", a) );
		var max = Op( "math.max", ("a", b), ("b", a) );

		foreach ( var (name, node) in new[] { ("sum", sum), ("less", less), ("pick", pick), ("clamp", clamp), ("max", max) } )
			output.Inputs[name].SetLink( node.Outputs.Result );

		// Equal constants are the same link source.
		Assert.Same( clamp.Inputs["min"].Link, clamp.Inputs["min"].SetLink( new Constant( 0f ) ) );

		// Traced with a = 2 and b = 1.5: sum 3.5, less 2 < 1.5 is false, pick takes b 1.5,
		// clamp(3.5, 0, 2) gives 2 and max(1.5, 2) gives 2.
		var result = graph.Evaluate( new Dictionary<string, object?> { ["a"] = 2, ["b"] = 1.5f } );

		Assert.Equal( new object[] { 3.5f, false, 1.5f, 2f, 2f }, new[] { "sum", "less", "pick", "clamp", "max" }.Select( x => result[x] ) );
	}

	[Fact]
	public void VariableStartsAtItsDefaultAndIsSetAndIncremented()
	{
		var (graph, input, output) = Graph( Library, [In( "x", typeof( int ) )], Out( "_result", typeof( int ) ) );
		var total = graph.AddVariable( "total", typeof( int ) );
		// With x = 3: add reads total 10 and gives 13, set stores 13, increment makes 14, and the
		// output reads 14.
		total.DefaultValue = 10;

		var add = graph.AddNode( "op.add" );
		add.Inputs["a"].SetLink( total );
		add.Inputs["b"].SetLink( input.Outputs["x"] );
		var set = Then( input, graph.AddVariableNode( total, AssignmentKind.Set ) );
		set.Inputs.Value.SetLink( add.Outputs.Result );
		Then( Then( set, graph.AddVariableNode( total, AssignmentKind.Increment ) ), output ).Inputs.Result.SetLink( total );

		Assert.Equal( 14, graph.CreateDelegate<AbsFn>().Delegate( 3 ) );
	}

	[Fact]
	public void PropertiesMethodCallsAndNewInstancesWorkOnObjects()
	{
		var (graph, input, output) = Graph( Library, [In( "start", typeof( int ) )], Out( "_result", typeof( int ) ) );

		// The "new" node builds a Counter, its constructor's start parameter appearing as the
		// "start" input.
		var counter = graph.AddNode( "new" );
		counter.Properties.Type.Value = typeof( Counter );
		counter.Inputs["start"].SetLink( input.Outputs["start"] );

		var call = Then( input, graph.AddNode( "call" ) );
		call.Properties.Name.Value = nameof( Counter.Add );
		call.Inputs.Target.SetLink( counter.Outputs.Result );
		call.Inputs["amount"].Value = 5;

		var add = graph.AddNode( "op.add" );
		add.Inputs["a"].SetLink( call.Outputs.Result );
		add.Inputs["b"].Value = 10;

		var set = graph.AddNode( "property" );
		set.Properties.Name.Value = nameof( Counter.Value );
		set.Properties.Kind.Value = AssignmentKind.Set;
		Then( call, set );
		// Call, set and get all link to the same Result, so 16 can only come out if they share one
		// Counter instance.
		set.Inputs.Target.SetLink( counter.Outputs.Result );
		set.Inputs.Value.SetLink( add.Outputs.Result );

		var get = graph.AddNode( "property" );
		get.Properties.Name.Value = nameof( Counter.Value );
		get.Inputs.Target.SetLink( counter.Outputs.Result );
		Then( set, output ).Inputs.Result.SetLink( get.Outputs.Result );

		// new Counter( 1 ), Add( 5 ) gives 6, Value = 6 + 10.
		Assert.Equal( 16, graph.CreateDelegate<CounterFn>().Delegate( 1 ) );
	}

	[Fact]
	public async Task InputValueNodesReadGraphInputsAndOtherOutputNodesBindTheirValues()
	{
		// "hit" is a second output signal, and y is delivered by it rather than by the primary
		// signal.
		var (graph, _, output) = Graph( Library, [In( "x", typeof( int ) )],
			Out( "_result", typeof( int ) ), new OutputDefinition( "hit", typeof( Signal ), OutputFlags.None, new DisplayInfo( "hit" ) ), Out( "y", typeof( int ), "hit" ) );
		// input.value reads the graph input named x with no link to the input node.
		var x = graph.AddNode( "input.value" );
		x.Properties.Name.Value = "x";
		output.Inputs.Result.SetLink( x.Outputs.Result );

		var hit = graph.AddNode( "output" );
		hit.Properties.Name.Value = "hit";
		hit.Inputs["y"].SetLink( x.Outputs.Result );

		// Only the signal and the outputs provided by "hit" become inputs of that output node.
		Assert.Equal( ["_signal", "y"], hit.Binding.Inputs.Select( x => x.Name ) );
		// While hit's signal is unlinked, the graph still compiles and returns x.
		Assert.Equal( 4, graph.CreateDelegate<AbsFn>().Delegate( 4 ) );

		// Output nodes of other signals don't compile yet.
		hit.Inputs.Signal.SetLink( output.Outputs.Signal );

		await Assert.ThrowsAsync<NotImplementedException>( () => graph.InvokeAsync( new Dictionary<string, object?> { ["x"] = 4 }, new Dictionary<string, OutputDelegate>() ) );
	}

	[Fact]
	public async Task AsyncNodesAreAwaitedAndVoidDelegatesReportFaults()
	{
		// A separate library keeps the VoidTaskFaulted handler added below off the shared one.
		var library = CreateLibrary();
		var (graph, input, output) = Graph( library, [In( "x", typeof( int ) )], Out( "_result", typeof( int ) ) );
		var total = graph.AddVariable( "total", typeof( int ) );
		total.DefaultValue = 0;

		// Adds 2x, 2(x+1) and 2(x+2) to total.
		var forRange = Then( input, graph.AddNode( "forrange" ) );
		forRange.Inputs["count"].Value = 3;
		// Start 2 and count 3 give 2, 3, 4; doubled 4, 6, 8, totalling 18.
		forRange.Inputs["start"].SetLink( input.Outputs["x"] );
		var twice = Then( forRange, graph.AddNode( "test.double-later" ), "body" );
		twice.Inputs["x"].SetLink( forRange.Outputs["body.value"] );
		// The add node follows twice's signal, so each awaited result is added before the next
		// step.
		Then( twice, graph.AddVariableNode( total, AssignmentKind.Add ) ).Inputs.Value.SetLink( twice.Outputs.Result );
		Then( forRange, output ).Inputs.Result.SetLink( total );

		Assert.Equal( 18, await graph.CreateDelegate<AsyncFn>().Delegate( 2 ) );

		var faulted = new TaskCompletionSource<(ActionGraph, Exception)>();
		library.VoidTaskFaulted += ( g, e ) => faulted.SetResult( (g, e) );

		// A graph with no value inputs or outputs: start runs the failing node, then end.
		var (failing, start, end) = Graph( library, [] );
		Then( Then( start, failing.AddNode( "test.fail-later" ) ), end );

		// RunFn returns void, so the fault can't reach the caller and is only reported through
		// VoidTaskFaulted.
		failing.CreateDelegate<RunFn>().Delegate();

		// WaitAsync throws a TimeoutException if no fault is reported within 5 seconds.
		var (faultedGraph, exception) = await faulted.Task.WaitAsync( TimeSpan.FromSeconds( 5 ) );
		// The event passes back the failing graph itself and the node's exception.
		Assert.Equal( (failing, "Failed later."), (faultedGraph, exception.Message) );
	}
}

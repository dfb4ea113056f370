/*
 * Checks graph validation: errors and warnings in graph.Messages, the run order of nodes, variable
 * assignment order, value availability across signals, and how async spreads. AbsGraph and
 * ForEachGraph build small valid graphs that each test then breaks or extends. The library loads
 * this assembly, so test.wait and FieldsNodeDefinition can be used as nodes.
 */
using System.Linq.Expressions;
using Facepunch.ActionGraphs;
using Facepunch.ActionGraphs.Compilation;

namespace Facepunch.ActionGraphs.Tests;

public static class AsyncNodes
{
	/// <summary>
	/// A node that returns a Task makes any signal path through it async.
	/// </summary>
	[Node( "test.wait" )]
	public static Task Wait() => Task.CompletedTask;
}

public class ValidationTests
{
	private static NodeLibrary Library { get; } = CreateLibrary();

	private static NodeLibrary CreateLibrary()
	{
		var library = new NodeLibrary( new DefaultTypeLoader() );
		// Adding this assembly registers AsyncNodes' [Node] method as "test.wait".
		library.AddAssembly( typeof( AsyncNodes ).Assembly );
		return library;
	}

	/// <summary>
	/// input(_signal, x) -> output(_result = abs(x)).
	/// </summary>
	private static (ActionGraph Graph, Node Input, Node Abs, Node Output) AbsGraph()
	{
		var graph = new ActionGraph( Library );

		graph.SetParameters( [InputDefinition.PrimarySignal(), new( "x", typeof( int ), InputFlags.Required, new DisplayInfo( "X" ) )],
			[OutputDefinition.PrimarySignal(), new( "_result", typeof( int ), OutputFlags.None, new DisplayInfo( "Result" ), new HashSet<string> { "_signal" } )] );

		var input = graph.AddNode( "input" );
		var abs = graph.AddNode( "math.abs" );
		var output = graph.AddNode( "output" );

		output.Inputs.Signal.SetLink( input.Outputs.Signal );
		abs.Inputs["x"].SetLink( input.Outputs["x"] );
		output.Inputs.Result.SetLink( abs.Outputs.Result );

		return (graph, input, abs, output);
	}

	/// <summary>
	/// input -> foreach( [1, 2] ) -> output, with nothing in the body.
	/// </summary>
	private static (ActionGraph Graph, Node Input, Node ForEach) ForEachGraph()
	{
		var graph = new ActionGraph( Library );
		graph.SetParameters( [InputDefinition.PrimarySignal()], [OutputDefinition.PrimarySignal()] );

		var input = graph.AddNode( "input" );
		var forEach = graph.AddNode( "foreach" );
		var output = graph.AddNode( "output" );

		// The array is set as a constant value, so the loop has something to go over without any
		// links.
		forEach.Inputs["enumerable"].Value = new[] { 1, 2 };
		forEach.Inputs.Signal.SetLink( input.Outputs.Signal );
		output.Inputs.Signal.SetLink( forEach.Outputs.Signal );

		return (graph, input, forEach);
	}

	/// <summary>
	/// A node with an int input for each name in <see cref="Fields"/>, each reported as new by its binding.
	/// </summary>
	private sealed class FieldsNodeDefinition( NodeLibrary library ) : NodeDefinition( library, "test.fields" )
	{
		public List<string> Fields { get; } = [];
		public override DisplayInfo DisplayInfo { get; } = new( "Fields" );

		protected override NodeBinding OnBind( BindingSurface surface )
		{
			// Inputs are built from Fields on each bind, so fields added after the node was placed
			// show up on the next bind.
			InputDefinition[] inputs = [.. Fields.Select( x => new InputDefinition( x, typeof( int ), InputFlags.None, new DisplayInfo( x ) ) )];
			return NodeBinding.Create( DisplayInfo, inputs: inputs,
				messages: inputs.Select( x => new NodeBinding.ValidationMessage( x, MessageLevel.Warning, "New field." ) ) );
		}

		/// <summary>
		/// An empty expression: the node is only ever validated here, never run.
		/// </summary>
		protected override Expression OnBuildExpression( INodeExpressionBuilder builder ) => Expression.Empty();
	}

	[Fact]
	public void ABindingMessageAboutAParameterTheNodeDoesNotHaveYetIsGivenOnThatParameter()
	{
		var (graph, _, _, _) = AbsGraph();
		var definition = new FieldsNodeDefinition( Library );
		var node = graph.AddNode( definition );
		// The field is added after the node exists, so input x only appears when the node binds
		// again.
		definition.Fields.Add( "x" );

		var message = Assert.Single( graph.Messages, x => x.Value == "New field." );
		// The message names a parameter the node didn't have when it was added, yet it is placed
		// on that input.
		Assert.Same( node.Inputs["x"], message.Context );
	}

	[Fact]
	public void CorrectGraphHasNoErrorAndSortsNodesThatRun()
	{
		var (graph, input, abs, output) = AbsGraph();
		var unused = graph.AddNode( "math.sign" );
		// A constant input gives math.sign no error; it only gets a warning because nothing uses
		// it.
		unused.Inputs["x"].Value = 1;

		graph.AssertNoErrors();

		var warning = Assert.Single( graph.Messages );
		Assert.Equal( (unused, MessageLevel.Warning), (warning.Context, warning.Level) );
		// Nodes reached from the input signal are sorted in run order; the unused node gets no
		// index.
		Assert.Equal( [0, 1, 2, null], new[] { input, abs, output, unused }.Select( x => x.SortedIndex ) );
	}

	[Theory]
	[InlineData( "type mismatch" )]
	[InlineData( "cycle" )]
	[InlineData( "unlinked required input" )]
	[InlineData( "duplicate variable name" )]
	public void EachFaultGivesItsError( string fault )
	{
		var (graph, _, abs, output) = AbsGraph();
		IMessageContext context;
		string text;

		switch ( fault )
		{
			case "type mismatch":
				// Setting a constant replaces the link from abs, so the error's context is the new
				// constant link.
				output.Inputs.Result.Value = "text";
				(context, text) = (output.Inputs.Result.Link!, "Type mismatch: expected 'System.Int32', but found 'System.String'.");
				break;

			case "cycle":
				var a = graph.AddNode( "nop" );
				var b = graph.AddNode( "nop" );
				a.Inputs["in"].SetLink( b.Outputs["out"] );
				(context, text) = (b.Inputs["in"].SetLink( a.Outputs["out"] )!, "Cycle detected.");
				break;

			case "unlinked required input":
				output.Inputs.Result.ClearLinks();
				(context, text) = (output.Inputs.Result, "Missing value for required parameter.");
				break;

			default:
				// A node still uses a removed variable whose name was given to a new one.
				var score = graph.AddVariable( "score", typeof( int ) );
				score.DefaultValue = 1;
				abs.Inputs["x"].SetLink( score );
				score.Remove();
				graph.AddVariable( "score", typeof( int ) );
				(context, text) = (score, "Variable name is not unique.");
				break;
		}

		var error = Assert.Single( graph.Messages, x => x.IsError );
		Assert.Equal( (context, text), (error.Context, error.Value) );
		// AssertNoErrors throws a plain Exception when the graph has an error.
		Assert.Throws<Exception>( graph.AssertNoErrors );
	}

	[Fact]
	public void ValuesMustBeProvidedAndVariablesAssignedBeforeTheyAreRead()
	{
		var (graph, input, forEach) = ForEachGraph();
		var last = graph.AddVariable( "last", typeof( int ) );
		var set = graph.AddVariableNode( last, AssignmentKind.Set );
		// body.value only exists while the body runs.
		var link = set.Inputs.Value.SetLink( forEach.Outputs["body.value"] )!;
		var increment = graph.AddVariableNode( last, AssignmentKind.Increment );

		// Set after the loop is done, increment in its body: neither value is there yet.
		set.Inputs.Signal.SetLink( forEach.Outputs.Signal );
		increment.Inputs.Signal.SetLink( forEach.Outputs["body"] );

		Assert.Equal( [(link, "Value not always available, depends on output signal 'body'."),
				(increment, "Variable 'last' is not assigned before being accessed.")],
			graph.Messages.Where( x => x.IsError ).Select( x => (x.Context, x.Value) ) );

		// Setting in the body and incrementing after that set makes both the value and the
		// variable available, clearing both errors.
		set.Inputs.Signal.SetLink( forEach.Outputs["body"] );
		increment.Inputs.Signal.SetLink( set.Outputs.Signal );

		Assert.False( graph.HasErrors );
	}

	[Fact]
	public void AsyncSpreadsFromBodiesAndIsRefusedInExpressionGraphs()
	{
		var (graph, input, forEach) = ForEachGraph();

		Assert.Empty( graph.Messages );
		// The body is empty, so nothing in it is async.
		Assert.False( forEach.IsAsync );

		var wait = graph.AddNode( "test.wait" );
		wait.Inputs.Signal.SetLink( forEach.Outputs["body"] );

		Assert.Empty( graph.Messages );
		// The awaited node inside the body forces the loop, and the input signal before it, to be
		// async.
		Assert.True( forEach.ForceAsync );
		Assert.True( input.Outputs.Signal.InvokesAsync );

		// With no signal parameters the graph becomes an expression graph, where async signals are
		// errors.
		graph.SetParameters( [], [] );

		// One message goes on each signal that now invokes async code: the entry signal and the
		// loop body.
		Assert.Equal( [input.Outputs.Signal, forEach.Outputs["body"]], graph.Messages
			.Where( x => x.Value.StartsWith( "Expression graphs can't include async actions" ) ).Select( x => x.Context ) );
	}
}

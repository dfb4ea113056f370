/*
 * Tests saving a graph to JSON and loading it back, both from a file and through
 * NodeBinding.FromSerializedActionGraph. Library adds this test assembly so that test.sum and
 * test.crate.count are found, and Options holds converters built from that library;
 * DelegateJsonTests shares both. The Describe helpers flatten parameters, variables, nodes and
 * links into strings, so a loaded graph can be compared with the original by value.
 */
using System.Text.Json.Nodes;
using Facepunch.ActionGraphs;

namespace Facepunch.ActionGraphs.Tests;

public class SerializationTests
{
	internal static NodeLibrary Library { get; } = CreateLibrary();

	private static NodeLibrary CreateLibrary()
	{
		var library = new NodeLibrary( new DefaultTypeLoader() );
		library.AddAssembly( typeof( ArrayNodes ).Assembly );
		return library;
	}

	internal static JsonSerializerOptions Options { get; } = CreateOptions( Library );

	internal static JsonSerializerOptions CreateOptions( NodeLibrary library )
	{
		var options = new JsonSerializerOptions();
		options.AddActionGraphConverters( library );
		return options;
	}

	/// <summary>
	/// Constant and variable sources print what they hold instead of a node id, so the link text
	/// doesn't depend on the ids of those child nodes.
	/// </summary>
	private static string Describe( Node.Output source ) => source.Node.Definition.Identifier switch
	{
		"const" => $"const {source.Node.Properties.Value.Value}:{source.Node.Properties.Value.Value?.GetType().Name}",
		"var" => $"var {((Variable)source.Node.Properties.Variable.Value!).Name}",
		_ => $"{source.Node.Id}.{source.Name}"
	};

	private static IEnumerable<string> Describe( IEnumerable<InputDefinition> inputs ) => inputs
		.Select( x => $"in {x.Name}:{x.Type.Name} {x.Flags} {x.Display.Title} {x.Default} {string.Join( ",", x.UsedBy ?? Enumerable.Empty<string>() )}" );

	private static IEnumerable<string> Describe( IEnumerable<OutputDefinition> outputs ) => outputs
		.Select( x => $"out {x.Name}:{x.Type.Name} {x.Flags} {x.Display.Title} {string.Join( ",", x.ProvidedBy ?? Enumerable.Empty<string>() )}" );

	/// <summary>
	/// Parameters, variables, nodes (but variable child nodes, whose ids aren't saved) and links of a graph.
	/// </summary>
	private static string[] Describe( ActionGraph graph ) =>
	[
		.. Describe( graph.Inputs.Values ),
		.. Describe( graph.Outputs.Values ),
		.. graph.Variables.Values.Select( x => $"var {x.Name}:{x.Type.Name}={x.DefaultValue}" ),
		.. graph.Nodes.Values.Where( x => x.Definition != graph.NodeLibrary.Variable ).OrderBy( x => x.Id )
			.Select( x => $"node {x.Id}:{x.Definition.Identifier}<{x.Parent?.Id} {x.Inputs.Count}/{x.Outputs.Count}" ),
		.. graph.Nodes.Values.SelectMany( x => x.Inputs.Links )
			.Select( x => $"{Describe( x.Source )} -> {x.Target.Node.Id}.{x.Target.Name}[{x.Target.IndexOfLink( x )}]" ).Order(),
		$"{graph.Guid} {graph.ChangeId} {graph.UserData.ToJsonString()}"
	];

	/// <summary>
	/// Covers a required input used by the signal, an optional input with a default and a
	/// description, and a target input, so each of these parts of InputDefinition goes through the
	/// round trip.
	/// </summary>
	private static InputDefinition[] Inputs { get; } =
	[
		InputDefinition.PrimarySignal(),
		new( "x", typeof( int ), InputFlags.Required, new DisplayInfo( "X" ), new HashSet<string> { "_signal" } ),
		new( "scale", typeof( float ), InputFlags.None, new DisplayInfo( "Scale", "Multiplies x." ), Default: 2.5f ),
		InputDefinition.Target( typeof( string ), "me" )
	];

	private static OutputDefinition[] Outputs { get; } =
	[
		OutputDefinition.PrimarySignal(),
		new( "y", typeof( int ), OutputFlags.None, new DisplayInfo( "Y" ), new HashSet<string> { "_signal" } )
	];

	[Fact]
	public void GraphSavesToJsonAndLoadsBackFromFile()
	{
		var graph = new ActionGraph( Library );
		graph.SetParameters( Inputs, Outputs );
		graph.UserData["Title"] = "Clamp";

		var input = graph.AddNode( "input" );
		var max = graph.AddNode( "math.max" );
		max.Inputs["a"].SetLink( input.Outputs["x"] );
		max.Inputs["b"].Value = 2;

		var best = graph.AddVariable( "best", typeof( float ) );
		best.DefaultValue = 1.5f;
		var min = graph.AddNode( "math.min" );
		min.Inputs["a"].SetLink( best );
		min.Inputs["b"].SetLink( max.Outputs.Result );

		var sum = graph.AddNode( "test.sum" );
		// A constant and a graph input share one array input, so both kinds of ordered link are
		// saved.
		sum.Inputs["values"].SetLinks( new Constant( 1 ), input.Outputs["x"] );

		var output = graph.AddNode( "output" );
		output.Inputs["_signal"].SetLink( input.Outputs.Signal );
		output.Inputs["y"].SetLink( sum.Outputs.Result );

		var json = JsonSerializer.Serialize( graph, Options );
		// FileSystemGraphLoader reads paths relative to the folder it is given, so the file goes
		// into a fresh temp folder.
		var folder = Directory.CreateTempSubdirectory().FullName;
		File.WriteAllText( Path.Combine( folder, "clamp.json" ), json );

		var loaded = new FileSystemGraphLoader( folder, Options ).LoadGraph( "clamp.json" )!;

		Assert.Equal( 9, JsonNode.Parse( json )!["__version"]!.GetValue<int>() );
		// max's constant b is saved as an entry with its own Id, its Value, and the id and input
		// name of its target.
		Assert.Contains( """{"Id":2,"Value":2,"DstId":1,"DstName":"b"}""", json );
		Assert.Equal( Describe( graph ), Describe( loaded ) );
		// Saving the loaded graph again gives identical text.
		Assert.Equal( json, JsonSerializer.Serialize( loaded, Options ) );
	}

	[Fact]
	public void GraphParametersRoundTripThroughParametersModel()
	{
		var graph = new ActionGraph( Library );
		graph.SetParameters( Inputs, Outputs );

		// Three paths are compared with the originals: the binding read from the serialized graph,
		// and plain InputDefinition and OutputDefinition arrays passed through the ExtendOptions
		// converters.
		var binding = NodeBinding.FromSerializedActionGraph( JsonSerializer.SerializeToNode( graph, Options )!, Library, Options );
		var converterOptions = Options.ExtendOptions( Library.TypeLoader );
		var inputs = JsonSerializer.Deserialize<InputDefinition[]>( JsonSerializer.Serialize( Inputs, converterOptions ), converterOptions )!;
		var outputs = JsonSerializer.Deserialize<OutputDefinition[]>( JsonSerializer.Serialize( Outputs, converterOptions ), converterOptions )!;

		Assert.Equal( Describe( Inputs ), Describe( binding.Inputs ) );
		Assert.Equal( Describe( Outputs ), Describe( binding.Outputs ) );
		Assert.Equal( Describe( Inputs ), Describe( inputs ) );
		Assert.Equal( Describe( Outputs ), Describe( outputs ) );
	}
}

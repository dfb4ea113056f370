/*
 * Checks that graph JSON from older format versions loads as the current version 9. Describe turns
 * a graph into one comparable line: parameters, root nodes with their non-null properties, and
 * sorted links. Each InlineData row shows one upgrade step. The last test calls
 * ActionGraphUpgrader directly on a raw JSON model and reads the nodes and links the upgrade
 * produced.
 */
using System.Text.Json.Nodes;
using Facepunch.ActionGraphs;

namespace Facepunch.ActionGraphs.Tests;

public class UpgradeTests
{
	private static NodeLibrary Library { get; } = new( new DefaultTypeLoader() );
	/// <summary>
	/// The options come from SerializationTests, so these graphs read JSON the same way as the
	/// serialization tests.
	/// </summary>
	private static JsonSerializerOptions Options { get; } = SerializationTests.CreateOptions( Library );

	/// <summary>
	/// Const and var nodes that have a parent are shown as their value or variable name, the way an
	/// inline input reads; any other source is "id.outputName".
	/// </summary>
	private static string Describe( Node.Output source ) => source.Node.Definition.Identifier switch
	{
		"const" when source.Node.Parent is not null => $"={source.Node.Properties.Value.Value}",
		"var" when source.Node.Parent is not null => $"${((Variable)source.Node.Properties.Variable.Value!).Name}",
		_ => $"{source.Node.Id}.{source.Name}"
	};

	/// <summary>
	/// Parameters, nodes with their property values, and links.
	/// </summary>
	private static string Describe( ActionGraph graph ) => string.Join( " ", [
		$"({string.Join( ",", graph.Inputs.Keys )})->({string.Join( ",", graph.Outputs.Keys )})",
		.. graph.Nodes.Values.Where( x => x.Parent is null ).OrderBy( x => x.Id ).Select( x => $"{x.Id}:{x.Definition.Identifier}"
			+ string.Concat( x.Properties.Values.Where( p => p.Value is not null ).Select( p => $",{p.Name}={p.Value}" ) ) ),
		.. graph.Nodes.Values.SelectMany( x => x.Inputs.Links ).Select( x => $"{Describe( x.Source )}>{x.Target.Node.Id}.{x.Target.Name}" ).Order( StringComparer.Ordinal )
	] );

	/// <summary>
	/// The JSON of the int type reference, put in place of the INT placeholder in the rows below.
	/// </summary>
	private const string Int = "\"System.Private.CoreLib/System.Int32\"";

	/// <summary>
	/// Each expected line ends with the input and output nodes the upgrade adds, linked by their
	/// signals, when the old JSON had none; ids follow the highest existing one.
	/// </summary>
	[Theory]
	// 1 → 2: link arrays, inputs held by nodes and variable ids become links and variable names.
	[InlineData( """{"Variables":[{"Id":3,"Name":"n","Type":INT}],"Nodes":[{"Id":0,"Type":"math.abs","Inputs":{"x":{"$var":3}}},{"Id":1,"Type":"math.max","Inputs":{"b":2}},{"Id":2,"Type":"var.get","Properties":{"var":3}}],"Links":[[0,"_result",1,"a"]]}""",
		"()->() 0:math.abs 1:math.max 2:var,_var=n 3:input 4:output $n>0.x 0._result>1.a 3._signal>4._signal =2>1.b" )]
	// 3 → 4: "_" prefixes, also on non-string properties.
	[InlineData( """{"Version":3,"Variables":[{"Name":"n","Type":INT}],"Nodes":[{"Id":0,"Type":"output","Properties":{"isPrimary":true,"name":"done"}},{"Id":1,"Type":"var.set","Properties":{"var":"n"}},{"Id":2,"Type":"math.abs"}],"Links":[{"Value":3,"DstId":1,"DstName":"value"},{"SrcId":1,"SrcName":"_result","DstId":2,"DstName":"x"}]}""",
		"()->() 0:output,_name=done,_isPrimary=True 1:var,_var=n 2:math.abs 3:input 4:output 1._target>2.x 3._signal>4._signal =3>1._value" )]
	// 4 → 5: parameters of the input and output nodes become the graph's.
	[InlineData( """{"Version":4,"Kind":0,"Nodes":[{"Id":0,"Type":"input","Properties":{"parameters":[{"Name":"x","Type":INT,"IsRequired":true}]}},{"Id":1,"Type":"output","Properties":{"parameters":[{"Name":"y","Type":INT}]}}]}""",
		"(_signal,x)->(_signal,y) 0:input 1:output 0._signal>1._signal" )]
	// 5 → 6: accessor nodes merge, setters' "_result" becomes "_target".
	[InlineData( """{"Version":5,"Variables":[{"Name":"n","Type":INT}],"Nodes":[{"Id":0,"Type":"var.set","Properties":{"_var":"n"}},{"Id":1,"Type":"var.get","Properties":{"_var":"n"}},{"Id":2,"Type":"math.max"}],"Links":[{"SrcId":0,"SrcName":"_result","DstId":2,"DstName":"a"},{"SrcId":1,"SrcName":"_result","DstId":2,"DstName":"b"}]}""",
		"()->() 0:var,_var=n 1:var,_var=n 2:math.max 3:input 4:output 0._target>2.a 1._result>2.b 3._signal>4._signal" )]
	// 6 → 7: an input and an output node, linked by their signals.
	[InlineData( """{"Version":6,"Nodes":[{"Id":4,"Type":"input"}]}""",
		"()->() 4:input 5:output 4._signal>5._signal" )]
	// 7, 8 → 9: "body" links of any/all nodes are numbered, passing through no-operation nodes.
	[InlineData( """{"Version":7,"Nodes":[{"Id":0,"Type":"all"},{"Id":1,"Type":"math.abs"}],"Links":[{"SrcId":0,"SrcName":"body","DstId":1,"DstName":"x"}]}""",
		"()->() 0:all,count=1 1:math.abs 0.body.0>1.x" )]
	[InlineData( """{"__version":8,"Nodes":[{"Id":0,"Type":"any"},{"Id":1,"Type":"nop"},{"Id":2,"Type":"math.abs"},{"Id":3,"Type":"math.sign"}],"Links":[{"SrcId":0,"SrcName":"body","DstId":1,"DstName":"in"},{"SrcId":1,"SrcName":"out","DstId":2,"DstName":"x"},{"SrcId":0,"SrcName":"body","DstId":3,"DstName":"x"}]}""",
		"()->() 0:any,count=2 2:math.abs 3:math.sign 0.body.0>2.x 0.body.1>3.x" )]
	public void OldGraphJsonLoadsUpgraded( string json, string expected )
	{
		// Old files spelled the version as "Version" or "__version", or left it out; saving always
		// writes "__version".
		var graph = JsonSerializer.Deserialize<ActionGraph>( json.Replace( "INT", Int ), Options )!;

		Assert.Equal( expected, Describe( graph ) );
		Assert.Equal( 9, JsonSerializer.SerializeToNode( graph, Options )!["__version"]!.GetValue<int>() );
	}

	[Fact]
	public void Version2ExpandedOutputsBecomePropertyNodes()
	{
		var model = JsonNode.Parse( """{"Version":2,"Nodes":[{"Id":0,"Type":"math.abs"},{"Id":1,"Type":"field.get"}],"Links":[{"SrcId":0,"SrcName":"_result.Length","DstId":1,"DstName":"target"}]}""" )!.AsObject();

		// Working on a JsonObject shows the raw upgrade result, before any graph is built from it.
		model = ActionGraphUpgrader.Upgrade( model, Library, Options.ExtendOptions( Library.TypeLoader ) );

		Assert.Equal( 9, model["__version"]!.GetValue<int>() );
		// "_result.Length" becomes a property child node (id 2, parent 0, named Length); field.get
		// becomes "property"; input and output take ids 3 and 4.
		Assert.Equal( """[{"Id":0,"Type":"math.abs"},{"Id":1,"Type":"property"},{"Id":2,"Type":"property","ParentId":0,"Properties":{"_name":"Length"}},{"Id":3,"Type":"input"},{"Id":4,"Type":"output"}]""",
			model["Nodes"]!.ToJsonString() );
		// The link that used to go from the expanded output now starts at the new property node,
		// which reads abs's result through its own _target.
		Assert.Equal( ["2._result>1._target", "0._result>2._target", "3._signal>4._signal"], model["Links"]!.AsArray()
			.Select( x => $"{x!["SrcId"]}.{x["SrcName"]}>{x["DstId"]}.{x["DstName"]}" ) );
	}
}

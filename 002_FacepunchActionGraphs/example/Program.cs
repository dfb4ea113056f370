using System.Text.Json;
using Facepunch.ActionGraphs;

// Builds the graph x -> math.abs -> math.clamp( 0, 10 ) -> output, saves it to JSON and prints it,
// loads it back, compiles it and prints its result for each number given on the command line.

var library = new NodeLibrary( new DefaultTypeLoader() );
var options = new JsonSerializerOptions { WriteIndented = true };
options.AddActionGraphConverters( library );

var graph = new ActionGraph( library );
graph.SetParameters(
	[InputDefinition.PrimarySignal(), new( "x", typeof( int ), InputFlags.Required, new DisplayInfo( "X" ) )],
	[OutputDefinition.PrimarySignal(), new( "_result", typeof( int ), OutputFlags.None, new DisplayInfo( "Result" ), new HashSet<string> { "_signal" } )] );

var input = graph.AddNode( "input" );
var abs = graph.AddNode( "math.abs" );
var clamp = graph.AddNode( "math.clamp" );
var output = graph.AddNode( "output" );

abs.Inputs["x"].SetLink( input.Outputs["x"] );
clamp.Inputs["value"].SetLink( abs.Outputs.Result );
clamp.Inputs["min"].Value = 0;
clamp.Inputs["max"].Value = 10;
output.Inputs.Signal.SetLink( input.Outputs.Signal );
output.Inputs.Result.SetLink( clamp.Outputs.Result );

var json = JsonSerializer.Serialize( graph, options );
Console.WriteLine( json );

var loaded = JsonSerializer.Deserialize<ActionGraph>( json, options )!;
Run run = loaded.CreateDelegate<Run>();

foreach ( var arg in args )
	Console.WriteLine( $"{arg} -> {run( int.Parse( arg ) )}" );

delegate int Run( int x );

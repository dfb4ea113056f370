/*
 * Tests that delegates made from action graphs with CreateDelegate survive a JSON round trip: the
 * loaded delegate returns the same results, keeps its Defaults and points at a graph with the
 * original Guid. AddGraph and CountGraph build the small graphs used. The last test pushes
 * SerializationOptions in using scopes, so a cache, Guid map or uniqueness flag applies only to
 * the calls inside each scope.
 */
using System.Diagnostics.CodeAnalysis;
using Facepunch.ActionGraphs;

namespace Facepunch.ActionGraphs.Tests;

[ExposeWhenCached]
public class Crate
{
	public int Count { get; set; }
}

public static class CrateNodes
{
	/// <summary>
	/// The crate parameter is marked as a property, so the test sets its value through Properties
	/// rather than Inputs.
	/// </summary>
	[Node( "test.crate.count" ), Pure]
	public static int CountOf( [Property] Crate crate ) => crate.Count;
}

public class DelegateJsonTests
{
	public delegate int AddFn( int x );
	public delegate int CountFn();

	/// <summary>
	/// Finds a graph by Guid in the list given at construction; when nothing matches, TryGetValue
	/// returns false and cached is null.
	/// </summary>
	private sealed class Cache( params ActionGraph[] graphs ) : IActionGraphCache
	{
		public bool TryGetValue( Guid id, [NotNullWhen( true )] out ActionGraph? cached ) =>
			(cached = graphs.FirstOrDefault( x => x.Guid == id )) is not null;
	}

	private static NodeLibrary Library => SerializationTests.Library;
	private static JsonSerializerOptions Options => SerializationTests.Options;

	/// <summary>
	/// x + offset, where offset is an optional input.
	/// </summary>
	private static ActionGraph AddGraph()
	{
		var graph = new ActionGraph( Library );
		graph.SetParameters(
			[InputDefinition.PrimarySignal(), new( "x", typeof( int ), InputFlags.Required, new DisplayInfo( "X" ) ),
				new( "offset", typeof( int ), InputFlags.None, new DisplayInfo( "Offset" ), Default: 1 )],
			[OutputDefinition.PrimarySignal(), new( "_result", typeof( int ), OutputFlags.None, new DisplayInfo( "Result" ), new HashSet<string> { "_signal" } )] );

		var input = graph.AddNode( "input" );
		var add = graph.AddNode( "op.add" );
		var output = graph.AddNode( "output" );
		add.Inputs["a"].SetLink( input.Outputs["x"] );
		add.Inputs["b"].SetLink( input.Outputs["offset"] );
		output.Inputs.Signal.SetLink( input.Outputs.Signal );
		output.Inputs.Result.SetLink( add.Outputs.Result );
		return graph;
	}

	[Fact]
	public void DelegateSavesWithItsDefaultsAndLoadsBackWorking()
	{
		var graph = AddGraph();
		// Defaults overrides offset to 10 in place of the parameter default of 1, so fn(5) is 5+10
		// = 15.
		AddFn fn = graph.CreateDelegate<AddFn>( new Dictionary<string, object> { ["offset"] = 10 } );

		var loaded = JsonSerializer.Deserialize<AddFn>( JsonSerializer.Serialize( fn, Options ), Options )!;
		var instance = loaded.GetActionGraphInstance()!;

		Assert.Same( graph, fn.GetActionGraphInstance()!.Graph );
		Assert.Equal( (15, 10, graph.Guid), (loaded( 5 ), instance.Defaults["offset"], instance.Graph.Guid) );
		// With no SerializationOptions pushed, loading builds a separate graph object that keeps
		// the saved Guid.
		Assert.NotSame( graph, instance.Graph );

		// A multicast delegate is an array, here read inside an object with a member after it.
		var both = (AddFn)Delegate.Combine( fn, graph.CreateDelegate<AddFn>( new Dictionary<string, object> { ["offset"] = 100 } ).Delegate );
		var members = new Dictionary<string, AddFn> { ["both"] = both, ["one"] = fn };
		var loadedMembers = JsonSerializer.Deserialize<Dictionary<string, AddFn>>( JsonSerializer.Serialize( members, Options ), Options )!;

		// Invocation lists flatten in the order the entries were added: both gives 5+10 and 5+100,
		// then one gives 5+10, so the results are 15, 105, 15.
		Assert.Equal( [15, 105, 15], loadedMembers.Values.SelectMany( x => x.GetInvocationList() ).Cast<AddFn>().Select( x => x( 5 ) ) );
	}

	/// <summary>
	/// input -> <paramref name="identifier"/> -> output(_result), with the middle node set up by <paramref name="setUp"/>.
	/// </summary>
	private static ActionGraph CountGraph( string identifier, Action<Node> setUp )
	{
		var graph = new ActionGraph( Library );
		graph.SetParameters( [InputDefinition.PrimarySignal()],
			[OutputDefinition.PrimarySignal(), new( "_result", typeof( int ), OutputFlags.None, new DisplayInfo( "Result" ), new HashSet<string> { "_signal" } )] );

		var input = graph.AddNode( "input" );
		var count = graph.AddNode( identifier );
		var output = graph.AddNode( "output" );
		setUp( count );
		output.Inputs.Signal.SetLink( input.Outputs.Signal );
		output.Inputs.Result.SetLink( count.Outputs.Result );
		return graph;
	}

	[Theory]
	[InlineData( true )]
	[InlineData( false )] // with no declared type the target is an object, so the value is written with its type
	public void ExposedConstantKeepsItsValueInTheDefaults( bool typed )
	{
		var graph = CountGraph( "property", count =>
		{
			if ( typed )
				count.Properties["_type"].Value = typeof( Crate );
			count.Properties["_name"].Value = "Count";
			count.Inputs.Target.Value = new Crate { Count = 4 };
		} );

		var json = JsonSerializer.Serialize( graph.CreateDelegate<CountFn>(), Options );
		var loaded = JsonSerializer.Deserialize<ActionGraphDelegate<CountFn>>( json, Options )!;

		// Typed, the constant target is written in Defaults as the bare object; untyped, the
		// expected text instead ends in a Value member holding it.
		Assert.Contains( typed ? "\"Defaults\":{\"$3._value\":{\"Count\":4}}" : "\"Value\":{\"Count\":4}}}", json );
		Assert.Equal( 4, loaded.Delegate() );
		// Writing the loaded delegate again must give identical text, so the round trip neither
		// loses nor adds anything.
		Assert.Equal( json, JsonSerializer.Serialize( loaded, Options ) );
	}

	[Fact]
	public void AnExposedNodePropertyIsWrittenToTheDefaultsWhenTheDelegateHasNone()
	{
		var graph = CountGraph( "test.crate.count", count => count.Properties["crate"].Value = new Crate { Count = 4 } );
		var fn = graph.CreateDelegate<CountFn>();
		// With Defaults nulled, the node's crate property is the only place holding the value, yet
		// the writer still puts it in Defaults.
		fn.Defaults = null!;

		var json = JsonSerializer.Serialize( fn, Options );

		Assert.Contains( "\"Defaults\":{\"$1.crate\":{\"Count\":4}}", json );
		Assert.Equal( 4, JsonSerializer.Deserialize<ActionGraphDelegate<CountFn>>( json, Options )!.Delegate() );
	}

	[Fact]
	public void SerializationOptionsReferToCachedGraphsAndRemapGuids()
	{
		var graph = AddGraph();
		var cache = new SerializationOptions( Cache: new Cache( graph ) );
		// Written before any options are pushed, so json holds the full graph rather than a
		// reference.
		var json = JsonSerializer.Serialize( graph, Options );

		using ( ActionGraph.PushSerializationOptions( cache with { WriteCacheReferences = true } ) )
			Assert.Equal( $$"""{"__version":9,"__ref":"{{graph.Guid}}"}""", JsonSerializer.Serialize( graph, Options ) );

		ActionGraph Load( SerializationOptions options, string source )
		{
			using var scope = ActionGraph.PushSerializationOptions( options );
			return JsonSerializer.Deserialize<ActionGraph>( source, Options )!;
		}

		var newGuid = Guid.NewGuid();

		// With the cache, both the full JSON and a bare reference resolve to the cached object,
		// and ForceUpdateCached builds a new one. GuidMap swaps the saved Guid for its mapped
		// value, MakeGuidsUnique draws a new one, and Empty keeps it.
		Assert.Same( graph, Load( cache, json ) );
		Assert.Same( graph, Load( cache, $$"""{"__version":9,"__ref":"{{graph.Guid}}"}""" ) );
		Assert.NotSame( graph, Load( cache with { ForceUpdateCached = true }, json ) );
		Assert.Equal( newGuid, Load( new SerializationOptions( GuidMap: new Dictionary<Guid, Guid> { [graph.Guid] = newGuid } ), json ).Guid );
		Assert.NotEqual( graph.Guid, Load( new SerializationOptions( MakeGuidsUnique: true ), json ).Guid );
		Assert.Equal( graph.Guid, Load( SerializationOptions.Empty, json ).Guid );
	}
}

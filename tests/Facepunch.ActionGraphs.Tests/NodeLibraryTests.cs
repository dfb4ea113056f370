/*
 * Tests the contents of a new NodeLibrary and what AddAssembly reports. A fresh library holds 48
 * built-in nodes, all with titles. Adding the library's own assembly again reports AlreadyAdded,
 * and adding this test assembly reports one error for the method whose identifier clashes with a
 * built-in.
 */
using Facepunch.ActionGraphs;

namespace Facepunch.ActionGraphs.Tests;

public static class ClashingNodes
{
	// "const" is already a built-in node, so adding this assembly must report the clash.
	[Node( "const" )]
	public static int Clash() => 0;
}

public class NodeLibraryTests
{
	[Fact]
	public void ListsBuiltInOperatorMathAndControlFlowNodes()
	{
		var library = new NodeLibrary( new DefaultTypeLoader() );

		string[] expected =
		[
			"input", "input.value", "output", "graph", "var", "const", "property", "call", "new", "nop", "comment",
			"op.unaryplus", "op.negate", "op.not", "op.compliment", "op.add", "op.conditional", "op.lessthanorequal",
			"math.abs", "math.sign", "math.sqrt", "math.sin", "math.cos", "math.tan", "math.atan", "math.atan2",
			"math.max", "math.min", "math.clamp", "foreach", "forrange", "while", "switch"
		];

		// The expected list names only some of the 48 nodes; Contains checks those, and the count
		// covers the rest.
		Assert.Equal( 48, library.All.Count );
		Assert.All( expected, id => Assert.Contains( id, library.All.Keys ) );
		Assert.All( library.All.Values, x => Assert.NotNull( x.DisplayInfo.Title ) );
		Assert.Equal( "Control Flow", library.Get( "foreach" )!.DisplayInfo.Group );
	}

	[Fact]
	public void ReportsAlreadyAddedAssemblyAndIdentifierClash()
	{
		var library = new NodeLibrary( new DefaultTypeLoader() );

		Assert.True( library.AddAssembly( typeof( NodeLibrary ).Assembly ).AlreadyAdded );

		var result = library.AddAssembly( typeof( ClashingNodes ).Assembly );

		Assert.False( result.AlreadyAdded );
		// Only the clashing method is reported; the other nodes in this assembly add without
		// error.
		var (member, error) = Assert.Single( result.Errors );
		Assert.Equal( nameof( ClashingNodes.Clash ), member.Name );
		Assert.Equal( "Identifier \"const\" isn't unique.", error.Message );
	}
}

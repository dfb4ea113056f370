/*
 * Checks how accessor nodes bind in an ActionGraph: variable nodes for get, add and increment, and
 * property nodes for an instance property, a static field, a constant and a missing member of
 * Ship. Each binding is compared as a one-line string built by Describe.
 */
using Facepunch.ActionGraphs;

namespace Facepunch.ActionGraphs.Tests;

public class Ship
{
	public float Speed { get; set; }
	public static int Count;
	public const int MaxCrew = 3;
}

public class AccessorNodeTests
{
	private static NodeLibrary Library { get; } = new( new DefaultTypeLoader() );

	/// <summary>
	/// Kind and title, then each non-signal input and then each output as name:Type; float shows as
	/// Single, its CLR name, as in "Expression Get speed: _result:Single".
	/// </summary>
	private static string Describe( Node node ) => string.Join( " ", node.Binding.Inputs.Where( x => !x.IsSignal )
		.Concat<IParameterDefinition>( node.Binding.Outputs.Where( x => !x.IsSignal ) )
		.Select( x => $"{x.Name}:{x.Type.Name}" ).Prepend( $"{node.Kind} {node.DisplayInfo.Title}:" ) );

	[Fact]
	public void VarNodeBindsToItsVariableTypeForGetAndSet()
	{
		var graph = new ActionGraph( Library );
		var speed = graph.AddVariable( "speed", typeof( float ) );
		var abs = graph.AddNode( "math.abs" );

		// Linking a variable straight to an input gives abs a child get node, which Assert.Single
		// then takes.
		abs.Inputs["x"].SetLink( speed );
		var get = Assert.Single( abs.Children );
		var add = graph.AddVariableNode( speed, AssignmentKind.Add );
		var increment = graph.AddVariableNode( speed, AssignmentKind.Increment );

		Assert.Equal( "Expression Get speed: _result:Single", Describe( get ) );
		Assert.Equal( "Action Add speed: _value:Single", Describe( add ) );
		Assert.Equal( "Action Increment speed:", Describe( increment ) );
		Assert.Equal( typeof( float ), abs.Outputs.Result.Type );
	}

	[Fact]
	public void PropertyNodeBindsTargetAndValueOfKnownMember()
	{
		var graph = new ActionGraph( Library );
		// The Ship target input is what the input node's "_target" output carries to the Speed and
		// Fuel nodes.
		graph.SetParameters( [InputDefinition.PrimarySignal(), InputDefinition.Target( typeof( Ship ) )], [] );
		var input = graph.AddNode( "input" );

		Node AddProperty( string name, AssignmentKind? kind = null )
		{
			var node = graph.AddNode( "property" );
			node.Properties.Name.Value = name;
			node.Properties.Kind.Value = kind;
			return node;
		}

		var get = AddProperty( "Speed" );
		get.Inputs.Target.SetLink( input.Outputs["_target"] );
		graph.AddNode( "math.abs" ).Inputs["x"].SetLink( get.Outputs.Result );

		// No target is linked and Type names Ship, so Count binds as a static member with only a
		// value input.
		var setStatic = AddProperty( "Count", AssignmentKind.Set );
		setStatic.Properties.Type.Value = typeof( Ship );

		var setConst = AddProperty( "MaxCrew", AssignmentKind.Set );
		setConst.Properties.Type.Value = typeof( Ship );

		var unknown = AddProperty( "Fuel" );
		unknown.Inputs.Target.SetLink( input.Outputs["_target"] );

		Assert.Equal( "Expression Get Speed: _target:Ship _result:Single", Describe( get ) );
		Assert.True( get.Binding.Inputs.Single( x => x.IsTarget ).IsRequired );
		Assert.Equal( "Action Set Count: _value:Int32", Describe( setStatic ) );
		// Though its kind is Set, the constant binds as a get expression, titled with its name
		// split into words.
		Assert.Equal( "Expression Get Max Crew: _result:Int32", Describe( setConst ) );
		Assert.Equal( "Unable to find property 'Fuel' on 'Facepunch.ActionGraphs.Tests.Ship'.",
			Assert.Single( unknown.Binding.Messages ).Value );
	}
}

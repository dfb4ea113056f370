/*
 * Tests binding node definitions against a BindingSurface: given input types, Bind picks the
 * target method, kind, inputs, outputs and properties, and reports problems in Messages. Generic
 * math.max binds its T to the input type, math.abs with no input types can't choose an overload,
 * and foreach exposes its body as a signal output with value and index outputs.
 */
using Facepunch.ActionGraphs;

namespace Facepunch.ActionGraphs.Tests;

public class NodeBindingTests
{
	private static NodeLibrary Library { get; } = new( new DefaultTypeLoader() );

	[Fact]
	public void MaxWithIntInputsBindsMaxOfInt()
	{
		var binding = Library.Get( "math.max" )!.Bind( BindingSurface.Empty with
		{
			InputTypes = new Dictionary<string, Type?> { ["a"] = typeof( int ), ["b"] = typeof( int ) }
		} );

		Assert.Equal( typeof( Nodes.Math ).GetMethod( "Max" )!.MakeGenericMethod( typeof( int ) ), binding.Target );
		Assert.Equal( NodeKind.Pure, binding.Kind );
		Assert.Empty( binding.Messages );
		Assert.Equal( ["a:Int32", "b:Int32"], binding.Inputs.Select( x => $"{x.Name}:{x.Type.Name}" ) );
		Assert.Equal( ["_result:Int32"], binding.Outputs.Select( x => $"{x.Name}:{x.Type.Name}" ) );

		var typeParam = Assert.Single( binding.Properties );
		Assert.Equal( ("T", typeof( Type ), typeof( int )), (typeParam.Name, typeParam.Type, typeParam.Default) );
		Assert.Equal( "Returns the larger of two comparable values.", binding.DisplayInfo.Description );
	}

	[Fact]
	public void AbsWithNothingLinkedCantResolveOverload()
	{
		var binding = Library.Get( "math.abs" )!.Bind( BindingSurface.Empty );

		var message = Assert.Single( binding.Messages );
		Assert.Equal( (MessageLevel.Error, "Unable to resolve method binding."), (message.Level, message.Value) );
		// With no overload chosen, the single input's type is an Either over the candidate
		// overload types, which Unwrap lists.
		Assert.Equal( [typeof( double ), typeof( int ), typeof( float )], Either.Unwrap( Assert.Single( binding.Inputs ).Type ) );
	}

	[Fact]
	public void ForEachBindsItsBodyDelegateAsSignalWithValueOutputs()
	{
		var binding = Library.Get( "foreach" )!.Bind( BindingSurface.Empty with
		{
			InputTypes = new Dictionary<string, Type?> { ["enumerable"] = typeof( List<int> ) }
		} );

		Assert.Empty( binding.Messages );
		// InheritAsync: only async when its body is, which graph validation decides.
		Assert.Equal( (NodeKind.Action, false), (binding.Kind, binding.IsAsync) );
		Assert.Equal( ["_signal:Signal", "body:Signal", "body.value:Int32", "body.index:Int32"],
			binding.Outputs.Select( x => $"{x.Name}:{x.Type.Name}" ) );
		// ProvidedBy ties the value output to the body signal rather than to the node's main
		// signal.
		Assert.Equal( ["body"], binding.Outputs.Single( x => x.Name == "body.value" ).ProvidedBy! );
	}
}

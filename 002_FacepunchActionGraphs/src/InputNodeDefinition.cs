/*
 * Models the graph's entry point. Binding exposes a primary signal output plus one output per
 * other graph input, and compilation defines each value output from the compiler's graph input
 * value.
 */
using System.Linq.Expressions;
using Facepunch.ActionGraphs.Compilation;

namespace Facepunch.ActionGraphs;

internal class InputNodeDefinition : NodeDefinition
{
    public static OutputDefinition OutputSignal { get; } = OutputDefinition.PrimarySignal(
		title: "Signal",
		description: $"Fires when this event is triggered.");

	/// <inheritdoc/>
	public override DisplayInfo DisplayInfo { get; } = new DisplayInfo(
		Title: "Input",
		Description: $"The entry point of the graph.",
		Icon: "flash_on",
		Group: "Graph",
		Featured: true,
		Tags: ["common"]);

	internal InputNodeDefinition( NodeLibrary nodeLibrary ) : base( nodeLibrary, "input" )
	{

	}

	/// <inheritdoc/>
	protected override NodeBinding OnBind( BindingSurface surface )
	{
		// With no graph on the surface, only the primary signal output exists.
		var otherInputs = surface.ActionGraph?.Inputs.Values ?? [];

		List<OutputDefinition> outputs = [OutputSignal];

		foreach ( var input in otherInputs )
		{
			if ( input.IsPrimarySignal )
				continue;

			var id = input.Name;
			var type = input.IsSignal ? typeof( Signal ) : input.Type;
			var flags = OutputFlags.None;
			var display = input.Display ?? new DisplayInfo(
				Title: input.Name );
			// Value outputs are marked as accompanying the primary signal; extra signal inputs
			// become Signal-typed outputs with no companion.
			var accompaniedBy = input.IsSignal ? null : new HashSet<string>() { OutputSignal.Name };

			var output = new OutputDefinition(
				id,
				type,
				flags,
				display,
				accompaniedBy );

			outputs.Add( output );
		}

		return NodeBinding.Create(
			DisplayInfo,
			outputs: outputs );
	}

	/// <inheritdoc/>
	protected override Expression OnBuildExpression( INodeExpressionBuilder builder )
	{
		var compiler = ((NodeExpressionBuilder)builder).Compiler;

		var inputs = builder.ActionGraph.Inputs.Values;

		foreach ( var input in inputs )
		{
			// Signals carry no value, so only value inputs get their output defined.
			if ( input.IsSignal )
				continue;

			var outputValue = builder.GetOutputValue( input.Name );
			var value = compiler.GetGraphInputValue( input );

			outputValue.Define( value );
		}

		return Expression.Empty();
	}
}

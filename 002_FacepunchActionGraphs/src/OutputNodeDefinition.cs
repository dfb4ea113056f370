/*
 * Ends a path through the graph by writing named values to the graph's outputs and firing "Done".
 * For action graphs, and when no graph is known, the "_name" property picks an output signal and a
 * required value input is added for each non-signal graph output that names that signal among its
 * providers. For other graph kinds every non-signal graph output gets an input and no name
 * property is offered. Compilation writes each non-signal input value to the graph output of the
 * same name.
 */
using System.Linq.Expressions;
using Facepunch.ActionGraphs.Compilation;

namespace Facepunch.ActionGraphs;

internal class OutputNodeDefinition : NodeDefinition
{
	public static PropertyDefinition Name { get; } = new PropertyDefinition( "_name", typeof( string ), PropertyFlags.None,
		new DisplayInfo( "Name", "Name of this output." ), Default: "_signal" );

	public static InputDefinition InputSignal { get; } = InputDefinition.PrimarySignal(
		title: "Run",
		description: "Triggers the execution of this node." );

	public static OutputDefinition OutputSignal { get; } = OutputDefinition.PrimarySignal(
		title: "Done",
		description: "Fires when this node has finished executing." );

	/// <inheritdoc/>
	public override DisplayInfo DisplayInfo { get; } = new DisplayInfo(
		Title: "Output",
		Description: "An output that can emit a signal with named values to a caller.",
		Icon: "flash_on",
		Group: "Graph",
		Featured: true,
		Tags: ["common"]);

	public OutputNodeDefinition( NodeLibrary nodeLibrary ) : base( nodeLibrary, "output" )
	{
	}

	/// <inheritdoc/>
	protected override NodeBinding OnBind( BindingSurface surface )
	{
		// A missing graph is treated as an action graph.
		var isActionGraph = (surface.ActionGraph?.Kind ?? NodeKind.Action) == NodeKind.Action;

		var isDefaultSignal = false;
		IEnumerable<OutputDefinition> outputSets;

		if ( isActionGraph )
		{
			var name = Name.GetValue<string>( surface.Properties );
			isDefaultSignal = name == Name.Default as string;

			// A name that matches no graph output leaves only the signal input; for example, name
			// "Finished" adds an input for each output whose ProvidedBy includes "Finished".
			if ( surface.ActionGraph?.Outputs.TryGetValue( name, out var signalDef ) ?? false )
			{
				outputSets = surface.ActionGraph.Outputs.Values
					.Where( x => x.ProvidedBy?.Contains( signalDef.Name ) ?? false );
			}
			else
			{
				outputSets = [];
			}
		}
		else
		{
			outputSets = surface.ActionGraph?.Outputs.Values ?? [];
		}

		var primaryInput = InputSignal;
		// Only the default "_signal" output makes the Run input required.
		if ( isActionGraph && isDefaultSignal )
			primaryInput = InputSignal with { Flags = InputSignal.Flags | InputFlags.Required };

		List<InputDefinition> inputs = [primaryInput];

		foreach ( var match in outputSets )
		{
			if ( match.IsSignal )
				continue;

			// Each value input is marked as used by the Run signal, so values are read when that
			// signal fires.
			inputs.Add( new InputDefinition(
				Name: match.Name,
				Type: match.Type,
				Flags: InputFlags.Required,
				Display: match.Display ?? new DisplayInfo( match.Name ),
				UsedBy: new HashSet<string> { primaryInput.Name } ) );
		}

		return NodeBinding.Create(
			DisplayInfo,
			properties: isActionGraph ? [Name] : null,
			inputs: inputs,
			outputs: [OutputSignal] );
	}

	/// <inheritdoc/>
	protected override Expression OnBuildExpression( INodeExpressionBuilder builder )
	{
		var compiler = ((NodeExpressionBuilder)builder).Compiler;

		// Non-action graphs always use the default name, matching the binding, which offers no
		// name property for them.
		var name = builder.ActionGraph.Kind == NodeKind.Action
			? builder.Node.Properties.Name.GetValueOrDefault<string>()
			: (string)Name.Default;

		var isDefaultSignal = name == Name.Default as string;

		if ( !isDefaultSignal )
			throw new NotImplementedException();

		var sets = builder.Node.Inputs.Values.Where( x => !x.IsSignal );

		// Each value input is written to the graph output with its own name, and the writes are
		// combined into one expression.
		return sets
			.Select( x => compiler.SetGraphOutputValue( x.Name, builder.GetInputValue( x ) ) )
			.ToExpression();
	}
}

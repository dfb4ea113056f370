/*
 * Reads one graph input parameter, chosen by the "_name" property. Binding looks the name up among
 * the graph's inputs, types the "_result" output to match and stores the input definition as the
 * binding target, which compilation retrieves to define the output from the compiler's graph input
 * value.
 */
using System.Linq.Expressions;
using Facepunch.ActionGraphs.Compilation;

namespace Facepunch.ActionGraphs;

internal class InputValueNodeDefinition : NodeDefinition
{
	public static PropertyDefinition NameProperty { get; } = new PropertyDefinition( "_name", typeof( string ), PropertyFlags.Required,
		new DisplayInfo( "Name", "Graph input parameter name." ) );

	public static OutputDefinition ResultOutput { get; } = new OutputDefinition( "_result", typeof( object ), OutputFlags.None,
		new DisplayInfo( "Result", "Value passed to this input when the graph started execution." ) );

	/// <inheritdoc/>
	public override DisplayInfo DisplayInfo { get; } = new DisplayInfo(
		Title: "Input Value",
		Description: $"Helper for getting a graph input parameter.",
		Icon: "arrow_circle_right",
		Group: "Graph",
		Featured: true );

	public InputValueNodeDefinition( NodeLibrary nodeLibrary ) : base( nodeLibrary, "input.value" )
	{
		DefaultBinding = NodeBinding.Create(
			DisplayInfo,
			properties: [NameProperty],
			outputs: [ResultOutput] );
	}

	/// <inheritdoc/>
	public NodeBinding DefaultBinding { get; }

	/// <inheritdoc/>
	protected override NodeBinding OnBind( BindingSurface surface )
	{
		// Without a name the node keeps its object-typed default binding and reports nothing.
		if ( !NameProperty.TryGetValue<string>( surface.Properties, out var name ) )
			return DefaultBinding;

		// An unknown name, a missing graph, or a name that refers to a signal input all yield an
		// error attached to the name property.
		if ( surface.ActionGraph?.Inputs.TryGetValue( name, out var target ) != true || target.IsSignal )
			return DefaultBinding with
			{
				Messages = [new NodeBinding.ValidationMessage( NameProperty, MessageLevel.Error, $"Unable to find graph input '{name}'." )]
			};

		var display = DisplayInfo.Replace( target.Display );

		return DefaultBinding with
		{
			DisplayInfo = display,
			Outputs = [ResultOutput with { Type = target.Type }],
			Target = target
		};
	}

	/// <inheritdoc/>
	protected override Expression OnBuildExpression( INodeExpressionBuilder builder )
	{
		var compiler = ((NodeExpressionBuilder)builder).Compiler;

		var target = builder.GetBindingTarget<InputDefinition>();

		var outputValue = builder.GetOutputValue();
		var value = compiler.GetGraphInputValue( target );

		outputValue.Define( value );

		return Expression.Empty();
	}
}

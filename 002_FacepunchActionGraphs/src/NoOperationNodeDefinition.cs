/*
 * A pass-through node with one "in" input and one primary "out" output, both object-typed by
 * default. Binding narrows both to the type connected to the input, so an int connection yields
 * int on both sides; compiling such a node throws.
 */
using System.Linq.Expressions;

namespace Facepunch.ActionGraphs;

internal class NoOperationNodeDefinition : NodeDefinition
{
	public InputDefinition Input { get; } = new InputDefinition(
		Name: "in",
		Type: typeof( object ),
		Flags: InputFlags.Required,
		Display: new DisplayInfo( "Input" ) );

	public OutputDefinition Output { get; } = new OutputDefinition(
		Name: "out",
		Type: typeof(object),
		Flags: OutputFlags.Primary,
		Display: new DisplayInfo( "Output" ) );

	/// <inheritdoc/>
	public override DisplayInfo DisplayInfo { get; } = new DisplayInfo(
		Title: "No Operation",
		Featured: true );

	public NoOperationNodeDefinition( NodeLibrary nodeLibrary ) : base( nodeLibrary, "nop" )
	{
		DefaultBinding = NodeBinding.Create(
			DisplayInfo,
			inputs: [Input],
			outputs: [Output]
		);
	}

	/// <inheritdoc cref="NodeBinding.Default"/>
	public NodeBinding DefaultBinding { get; }

	/// <inheritdoc/>
	protected override NodeBinding OnBind( BindingSurface surface )
	{
		// An unconnected input or one with an unknown type keeps both sockets typed as object.
		if ( !surface.InputTypes.TryGetValue( Input.Name, out var type ) || type is null )
			return DefaultBinding;

		return DefaultBinding with
		{
			Inputs = [Input with { Type = type }],
			Outputs = [Output with { Type = type }]
		};
	}

	/// <inheritdoc/>
	protected override Expression OnBuildExpression( Compilation.INodeExpressionBuilder builder )
	{
		throw new InvalidOperationException( "No-Op nodes shouldn't get compiled!" );
	}
}

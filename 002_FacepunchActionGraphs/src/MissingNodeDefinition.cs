/*
 * Stands in for a node whose identifier has no definition in the library. Its binding carries an
 * unknown display and an error naming the identifier, and compiling such a node throws.
 */
namespace Facepunch.ActionGraphs;

internal class MissingNodeDefinition : NodeDefinition
{
	public NodeBinding Binding { get; }

	public MissingNodeDefinition( NodeLibrary nodeLibrary, string identifier ) : base( nodeLibrary, identifier )
	{
		// Built once, this binding is returned unchanged for every surface.
		Binding = NodeBinding.Create(
			DisplayInfo.Unknown,
			messages: [new NodeBinding.ValidationMessage( null, MessageLevel.Error, $"Unable to find node definition for '{Identifier}'.")]
		);
	}

	/// <inheritdoc/>
	public override DisplayInfo DisplayInfo => throw new NotImplementedException();

	/// <inheritdoc/>
	protected override NodeBinding OnBind( BindingSurface surface )
	{
		return Binding;
	}

	/// <inheritdoc/>
	protected override System.Linq.Expressions.Expression OnBuildExpression( Compilation.INodeExpressionBuilder builder )
	{
		throw new InvalidOperationException( "Missing nodes shouldn't get compiled!" );
	}
}

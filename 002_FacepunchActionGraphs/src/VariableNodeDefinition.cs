/*
 * Lets an accessor node read or assign a graph variable, chosen by the required "_var" property
 * holding a Variable. Every variable counts as readable and writable, and its type is the
 * variable's own type. Its access expression comes from the compiler reached through the node
 * expression builder, so that builder must be a NodeExpressionBuilder.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using Facepunch.ActionGraphs.Compilation;

namespace Facepunch.ActionGraphs;

/// <summary>
/// Gets or modifies the graph variable given by the "_var" property.
/// </summary>
internal sealed class VariableNodeDefinition : AccessorNodeDefinition<Variable>
{
	public static PropertyDefinition VariableProperty { get; } = new( "_var", typeof( Variable ), PropertyFlags.Required,
		new DisplayInfo( "Variable", "The variable to get or set." ) );

	public VariableNodeDefinition( NodeLibrary nodeLibrary ) : base( nodeLibrary, "var" )
	{
		DefaultBinding = DefaultBinding.With( new DisplayInfo( "Variable", "Gets or sets the value of a variable." ) )
			.With( VariableProperty );
	}

	protected override bool TryResolveMember( BindingSurface surface, AssignmentKind? kind,
		[NotNullWhen( true )] out Variable member, List<NodeBinding.ValidationMessage> outMessages )
	{
		// A missing value, or one that is not a Variable, resolves nothing and adds no validation
		// message.
		member = surface.Properties.GetValueOrDefault( VariableProperty.Name ) as Variable;
		return member is not null;
	}

	protected override Type GetMemberType( Variable member ) => member.Type;
	protected override bool CanRead( Variable member ) => true;
	protected override bool CanWrite( Variable member ) => true;
	/// <summary>
	/// The title becomes the variable's name, and the rest of the default binding's display info is
	/// kept.
	/// </summary>
	protected override DisplayInfo GetDisplayInfo( Variable member ) => DefaultBinding.DisplayInfo with { Title = member.Name };

	// Reading a variable is reading its local, which can be inlined wherever the value is used.
	protected override bool IsTrivial => true;

	protected override Expression BuildAccessExpression( INodeExpressionBuilder builder, Variable member )
	{
		// The cast throws if any other INodeExpressionBuilder implementation is passed.
		return ((NodeExpressionBuilder)builder).Compiler.GetVariableValue( member );
	}
}

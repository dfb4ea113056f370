using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using Facepunch.ActionGraphs.Compilation;

namespace Facepunch.ActionGraphs;

/// <summary>
/// Gets or modifies the graph variable given by the "_var" property.
/// </summary>
internal sealed class VariableNodeDefinition : AccessorNodeDefinition<Variable>
{
	public VariableNodeDefinition( NodeLibrary nodeLibrary ) : base( nodeLibrary, "var" )
	{
		DefaultBinding = DefaultBinding.With( new DisplayInfo( "Variable", "Gets or sets the value of a variable." ) );
	}

	protected override bool TryResolveMember( BindingSurface surface, AssignmentKind? kind,
		[NotNullWhen( true )] out Variable member, List<NodeBinding.ValidationMessage> outMessages )
	{
		throw new NotImplementedException();
	}

	protected override Type GetMemberType( Variable member ) => throw new NotImplementedException();
	protected override bool CanRead( Variable member ) => throw new NotImplementedException();
	protected override bool CanWrite( Variable member ) => throw new NotImplementedException();
	protected override DisplayInfo GetDisplayInfo( Variable member ) => throw new NotImplementedException();

	protected override Expression BuildAccessExpression( INodeExpressionBuilder builder, Variable member )
	{
		throw new NotImplementedException();
	}
}

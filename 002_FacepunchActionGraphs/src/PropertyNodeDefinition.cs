using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection;
using Facepunch.ActionGraphs.Compilation;

namespace Facepunch.ActionGraphs;

/// <summary>
/// Gets or modifies the property or field "_name" of the "_target" input or of the static type "_type",
/// as allowed by the library's <see cref="ITypeLoader"/>.
/// </summary>
internal sealed class PropertyNodeDefinition : AccessorNodeDefinition<MemberInfo>
{
	public PropertyNodeDefinition( NodeLibrary nodeLibrary ) : base( nodeLibrary, "property" )
	{
		DefaultBinding = DefaultBinding.With( new DisplayInfo( "Property", "Gets or sets the value of a property." ) );
	}

	protected override bool TryResolveMember( BindingSurface surface, AssignmentKind? kind,
		[NotNullWhen( true )] out MemberInfo member, List<NodeBinding.ValidationMessage> outMessages )
	{
		throw new NotImplementedException();
	}

	protected override Type GetMemberType( MemberInfo member ) => throw new NotImplementedException();
	protected override bool CanRead( MemberInfo member ) => throw new NotImplementedException();
	protected override bool CanWrite( MemberInfo member ) => throw new NotImplementedException();
	protected override DisplayInfo GetDisplayInfo( MemberInfo member ) => throw new NotImplementedException();

	protected override Expression BuildAccessExpression( INodeExpressionBuilder builder, MemberInfo member )
	{
		throw new NotImplementedException();
	}
}

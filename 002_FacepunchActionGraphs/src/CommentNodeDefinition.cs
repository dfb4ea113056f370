/*
 * Defines a hidden node titled Comment whose binding never changes: it is built once in the
 * constructor from the display info alone, and OnBind returns it for every surface.
 */
using Facepunch.ActionGraphs.Compilation;
using System;
using System.Linq.Expressions;

namespace Facepunch.ActionGraphs;

internal sealed class CommentNodeDefinition : NodeDefinition
{
	public override DisplayInfo DisplayInfo { get; } = new( Title: "Comment", Hidden: true );
	
	public NodeBinding DefaultBinding { get; }
	
	public CommentNodeDefinition( NodeLibrary nodeLibrary )
		: base( nodeLibrary, identifier: "comment" )
	{
		// Only the display info is passed to NodeBinding.Create, and OnBind hands back this same
		// instance each time.
		DefaultBinding = NodeBinding.Create( DisplayInfo );
	}

	protected override NodeBinding OnBind( BindingSurface surface )
	{
		return DefaultBinding;
	}

	protected override Expression OnBuildExpression( INodeExpressionBuilder builder )
	{
		throw new NotImplementedException();
	}
}

using System.Collections.Immutable;
using System.Linq.Expressions;
using System.Reflection;
using Facepunch.ActionGraphs.Compilation;

namespace Facepunch.ActionGraphs;

/// <summary>
/// A node based on a static or instance method. <br/>
/// Creates and binds methods on demand as new overloads are discovered.
/// </summary>
internal class MethodNodeDefinition : NodeDefinition
{
	private readonly MethodBinder _binder;

	// Copied from our MethodBinder
	private NodeBinding _defaultBinding = null!;

	internal MethodNodeDefinition( NodeLibrary nodeLibrary, string identifier ) : base( nodeLibrary, identifier )
	{
		_binder = new MethodBinder( nodeLibrary );
	}

	public NodeBinding DefaultBinding
	{
		get
		{
			UpdateDefaultBinding();
			return _defaultBinding;
		}
	}

	/// <summary>
	/// The number of overloads we have.
	/// </summary>
	public int OverloadCount => _binder.OverloadCount;

	/// <inheritdoc />
	public override DisplayInfo DisplayInfo => DefaultBinding.DisplayInfo;

	/// <inheritdoc />
	public override IReadOnlyCollection<Attribute> Attributes => DefaultBinding.Attributes;

	protected override void OnClearReflectionCache()
	{
		_defaultBinding = null!; // Created on demand
		_binder.DefaultBindingsInvalidated();
	}

	protected override void OnDefaultBindingsInvalidated()
	{
		_defaultBinding = null!; // Created on demand
		_binder.DefaultBindingsInvalidated();
	}

	private void UpdateDefaultBinding()
	{
		_defaultBinding ??= _binder.Bind( BindingSurface.Empty );
	}

	/// <summary>
	/// Add a new method overload.
	/// </summary>
	public void AddOverload( MethodBase method )
	{
		_binder.AddOverload( method );
		_defaultBinding = null!; // Will be re-created on demand by the above method
	}

	/// <summary>
	/// Remove all method overloads backed by a given assembly.
	/// </summary>
	public void RemoveOverloads( Assembly asm )
	{
		if ( _binder.RemoveOverloads( asm ) )
		{
			_defaultBinding = null!; // Will be re-created on demand by the above method
		}
	}

	protected override NodeBinding OnBind( BindingSurface surface )
	{
		return _binder.Bind( surface );
	}

	protected override Expression OnBuildExpression( INodeExpressionBuilder builder )
	{
		return _binder.BuildExpression( builder );
	}
}

/*
 * Defines a hidden node that provides one stored value through a single output. Binding narrows
 * both the value property and the result output from object to a concrete type. That type comes
 * from the stored value or, for a nested node, from the type its output is expected to have.
 * Building the expression only defines the output as the property value.
 */
using Facepunch.ActionGraphs.Compilation;
using System;
using System.Linq.Expressions;

namespace Facepunch.ActionGraphs;

/// <summary>
/// Provides a constant value.
/// </summary>
internal sealed class ConstantNodeDefinition : NodeDefinition
{
	/// <summary>
	/// Declared as object so any value can be stored; OnBind retypes a copy made with a with
	/// expression and leaves this instance unchanged.
	/// </summary>
	public PropertyDefinition ValueProperty { get; } = new PropertyDefinition(
		Name: "_value",
		Type: typeof(object),
		Flags: PropertyFlags.None,
		Display: new DisplayInfo( 
			Title: "Value",
			Description: "Constant value provided by this node."
		)
	);
	
	public OutputDefinition ResultOutput { get; } = new OutputDefinition(
		Name: "_result",
		Type: typeof( object ),
		Flags: OutputFlags.None,
		Display: new DisplayInfo(
			Title: "Value",
			Description: "Constant value provided by this node."
		)
	);
	
	public override DisplayInfo DisplayInfo { get; } = new DisplayInfo(
		Title: "Constant",
		Description: "A node that provides a constant value.",
		Icon: "tag",
		Hidden: true
	);

	public NodeBinding DefaultBinding { get; }
	
	public ConstantNodeDefinition( NodeLibrary nodeLibrary )
		: base( nodeLibrary, identifier: "const" )
	{
		DefaultBinding = NodeBinding.Create( DisplayInfo,
			properties: [ ValueProperty ],
			outputs: [ ResultOutput ] );
	}

	/// <summary>
	/// Falls back to object when nothing is known; for example a stored 5 yields int, while a
	/// stored null yields object.
	/// </summary>
	private Type GetValueType( BindingSurface surface )
	{
		// A stored value (even null) decides the type; otherwise a nested node may take it from its output
		
		if ( surface.Properties.TryGetValue( ValueProperty.Name, out object value ) )
			return value?.GetType() ?? typeof(object);

		if ( surface.IsNested && surface.OutputTypes.TryGetValue( ResultOutput.Name, out Type type ) )
			return type;
		
		return typeof(object);
	}
	
	protected override NodeBinding OnBind( BindingSurface surface )
	{
		Type valueType = GetValueType( surface );

		// object means the type is still unknown, so the untyped default binding is returned.
		if ( valueType != typeof( object ) )
		{
			return DefaultBinding with
			{
				Properties = [ ValueProperty with { Type = valueType } ],
				Outputs = [ ResultOutput with { Type = valueType } ]
			};
		}
		
		return DefaultBinding;
	}

	protected override Expression OnBuildExpression( INodeExpressionBuilder builder )
	{
		// The node emits no runnable code of its own; its value only flows out through the defined
		// output, hence Expression.Empty.
		builder.GetOutputValue().Define( builder.GetPropertyValue( ValueProperty ) );

		return Expression.Empty();
	}
}

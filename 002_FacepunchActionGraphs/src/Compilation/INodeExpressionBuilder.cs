using System.Linq.Expressions;

namespace Facepunch.ActionGraphs.Compilation;

/// <summary>
/// Given to <see cref="NodeDefinition"/>s to build the expression of one node.
/// </summary>
public interface INodeExpressionBuilder
{
	/// <summary>
	/// The node being built.
	/// </summary>
	Node Node { get; }

	/// <summary>
	/// The graph being compiled.
	/// </summary>
	ActionGraph ActionGraph { get; }

	/// <summary>
	/// The node's current binding.
	/// </summary>
	NodeBinding Binding { get; }

	/// <summary>
	/// The <see cref="NodeBinding.Target"/> of the node's binding.
	/// </summary>
	T GetBindingTarget<T>() => (T)Binding.Target;

	/// <summary>
	/// The value of a property of the node, or its default.
	/// </summary>
	Expression GetPropertyValue( PropertyDefinition property );

	/// <summary>
	/// The value given to an input of the node, converted to the input's type.
	/// </summary>
	Expression GetInputValue( InputDefinition input );

	/// <inheritdoc cref="GetInputValue(InputDefinition)"/>
	Expression GetInputValue( string name );

	/// <inheritdoc cref="GetInputValue(InputDefinition)"/>
	Expression GetInputValue( Node.Input input );

	/// <summary>
	/// A <see cref="Func{TResult}"/> that evaluates an input each time it's called.
	/// </summary>
	Expression GetInputValueFunc( InputDefinition input );

	/// <summary>
	/// The value of the node's only value output.
	/// </summary>
	OutputValue GetOutputValue();

	/// <summary>
	/// The value of an output of the node.
	/// </summary>
	OutputValue GetOutputValue( string name );

	/// <inheritdoc cref="GetOutputValue(string)"/>
	OutputValue GetOutputValue( OutputDefinition output );

	/// <inheritdoc cref="GetOutputValue(string)"/>
	OutputValue GetOutputValue( Node.Output output );

	/// <summary>
	/// The value of an output provided by the output signal <paramref name="signal"/>, such as a delegate argument.
	/// </summary>
	OutputValue GetOutputValue( OutputDefinition signal, OutputDefinition output );

	/// <summary>
	/// Runs the action nodes linked to an output signal of the node.
	/// </summary>
	Expression RunOutputSignal( OutputDefinition signal );

	/// <inheritdoc cref="RunOutputSignal(OutputDefinition)"/>
	Expression RunOutputSignal( string name );

	/// <summary>
	/// Declares a local variable in the current scope.
	/// </summary>
	ParameterExpression CreateLocal( Type type, string name );
}

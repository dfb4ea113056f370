using System.Linq.Expressions;

namespace Facepunch.ActionGraphs.Compilation;

/// <summary>
/// Builds the expression of one node within a <see cref="ValueScope"/>, then of the nodes its primary output signal runs.
/// </summary>
internal sealed class NodeExpressionBuilder : INodeExpressionBuilder
{
	public NodeExpressionBuilder( Node node, ActionGraphCompiler compiler, ValueScope? scope )
	{
		Node = node;
		Compiler = compiler;
		Scope = scope;
	}

	public Node Node { get; }
	public ActionGraphCompiler Compiler { get; }
	public ValueScope? Scope { get; }
	public ActionGraph ActionGraph => Node.ActionGraph;
	public NodeBinding Binding => Node.Binding;

	public Expression Build() => throw new NotImplementedException();

	public Expression GetPropertyValue( PropertyDefinition property ) => throw new NotImplementedException();
	public Expression GetInputValue( InputDefinition input ) => throw new NotImplementedException();
	public Expression GetInputValue( string name ) => throw new NotImplementedException();
	public Expression GetInputValue( Node.Input input ) => throw new NotImplementedException();
	public Expression GetInputValueFunc( InputDefinition input ) => throw new NotImplementedException();
	public OutputValue GetOutputValue() => throw new NotImplementedException();
	public OutputValue GetOutputValue( string name ) => throw new NotImplementedException();
	public OutputValue GetOutputValue( OutputDefinition output ) => throw new NotImplementedException();
	public OutputValue GetOutputValue( Node.Output output ) => throw new NotImplementedException();
	public OutputValue GetOutputValue( OutputDefinition signal, OutputDefinition output ) => throw new NotImplementedException();
	public Expression RunOutputSignal( OutputDefinition signal ) => throw new NotImplementedException();
	public Expression RunOutputSignal( string name ) => throw new NotImplementedException();
	public ParameterExpression CreateLocal( Type type, string name ) => throw new NotImplementedException();
}

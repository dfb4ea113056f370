using System.Linq.Expressions;

namespace Facepunch.ActionGraphs.Compilation;

/// <summary>
/// The value of a node output while building expressions, see <see cref="INodeExpressionBuilder.GetOutputValue()"/>.
/// </summary>
public abstract class OutputValue
{
	/// <summary>
	/// Makes <paramref name="value"/> the value of this output, to be read wherever the output is linked.
	/// </summary>
	public abstract void Define( Expression value );

	/// <summary>
	/// An expression storing <paramref name="value"/> as the value of this output.
	/// </summary>
	public abstract Expression Assign( Expression value );

	/// <summary>
	/// The local variable holding this output's value.
	/// </summary>
	public abstract Expression GetLocalVariable();
}

/// <summary>
/// The value of an output that nothing reads.
/// </summary>
public sealed class NullOutputValue : OutputValue
{
	public override void Define( Expression value )
	{
	}

	public override Expression Assign( Expression value ) => value;

	public override Expression GetLocalVariable()
	{
		throw new NotImplementedException();
	}
}

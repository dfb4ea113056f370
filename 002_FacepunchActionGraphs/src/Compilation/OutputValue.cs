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
	private readonly Func<Expression> _createLocal;

	internal NullOutputValue( Func<Expression> createLocal )
	{
		_createLocal = createLocal;
	}

	public override void Define( Expression value )
	{
	}

	public override Expression Assign( Expression value ) => value;

	/// <summary>
	/// A new local variable, for methods that must write the value somewhere (out parameters).
	/// </summary>
	public override Expression GetLocalVariable() => _createLocal();
}

/// <summary>
/// The value of an output within a <see cref="ValueScope"/>: the expression it's defined as, or the local it's
/// assigned to.
/// </summary>
internal sealed class ScopeOutputValue : OutputValue
{
	private readonly ValueScope _scope;
	private readonly Node.Output _output;
	private Expression? _value;

	public ScopeOutputValue( ValueScope scope, Node.Output output )
	{
		_scope = scope;
		_output = output;
	}

	/// <summary>
	/// The expression reading this value.
	/// </summary>
	public Expression Value => _value ?? throw new InvalidOperationException( $"Value of {_output} is read before it's set." );

	public override void Define( Expression value )
	{
		_value = value;
	}

	public override Expression Assign( Expression value )
	{
		var local = GetLocalVariable();
		return Expression.Assign( local, value.Coerce( local.Type ) );
	}

	public override Expression GetLocalVariable()
	{
		if ( _value is not ParameterExpression )
			_value = _scope.CreateLocal( _output.Type, _output.ToString() );

		return _value;
	}

	public override string ToString() => _value?.ToString() ?? "(not set)";
}

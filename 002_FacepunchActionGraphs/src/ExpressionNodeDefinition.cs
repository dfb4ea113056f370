/*
 * Wraps one static factory method of System.Linq.Expressions.Expression as a graph node, with one
 * required input per operand and a single "_result" output. The constructor looks up the factory
 * by name and operand count and builds a default binding whose unknown types fall back to object.
 * OnBind resolves each operand's type, trial-builds the expression over typed placeholder
 * variables to learn its result type or capture the factory's error, and stores the resolved
 * operands as the binding target. OnBuildExpression reads that target back at compile time and
 * assigns the built expression to the output. Both paths share BuildExpression, which retries a
 * failed two-operand call after coercing one side to the other's type.
 */
using System.Linq.Expressions;
using System.Reflection;
using Facepunch.ActionGraphs.Compilation;

namespace Facepunch.ActionGraphs;

internal class ExpressionNodeDefinition : NodeDefinition
{
	/// <summary>Helper for specifying an expression operand.</summary>
	/// <param name="Name">Name of this operand.</param>
	/// <param name="Type">Type of this operand.</param>
	/// <param name="NotAlwaysAccessed">Indicate that this operand doesn't do eager evaluation.</param>
	public record struct OperandInfo ( string Name, Type Type = null, bool NotAlwaysAccessed = false )
	{
		/// <summary>
		/// These conversions let an operand be written as a bare name, or as a tuple of name with a
		/// type, an access flag, or both.
		/// </summary>
		public static implicit operator OperandInfo( string name ) => new( name );
		public static implicit operator OperandInfo( (string Name, Type Type) tuple ) => new( tuple.Name, tuple.Type );
		public static implicit operator OperandInfo( (string Name, bool NotAlwaysAccessed) tuple ) => new( tuple.Name, NotAlwaysAccessed: tuple.NotAlwaysAccessed );
		public static implicit operator OperandInfo( (string Name, Type Type, bool NotAlwaysAccessed) tuple ) => new( tuple.Name, tuple.Type, tuple.NotAlwaysAccessed );
	}

	/// <inheritdoc cref="ExpressionType"/>
	public ExpressionType ExpressionType { get; }

	/// <inheritdoc cref="MethodInfo"/>
	public MethodInfo BuilderMethod { get; }

	/// <summary>
	/// An explicit identifier such as "add" becomes "op.add"; without one, GetIdentifier derives it
	/// from the expression type, so ExpressionType.AddChecked gives "op.addchecked".
	/// </summary>
	public ExpressionNodeDefinition( NodeLibrary nodeLibrary, ExpressionType type, DisplayInfo display, Type returnType, OperandInfo[] operands, string identifier = null ) : base( nodeLibrary, identifier is not null ? $"op.{identifier}" : GetIdentifier( type ) )
	{
		ExpressionType = type;
		DisplayInfo = display;

		// Conditional is mapped because the Expression factory for it is named Condition rather
		// than after the enum member.
		var methodName = GetExpressionMethodName( type );

		// Only overloads taking exactly one Expression per operand qualify, so Add with two
		// operands picks Add(Expression, Expression) and not the overload that also takes a
		// MethodInfo; SingleOrDefault also throws if several overloads qualify.
		BuilderMethod = typeof( Expression )
				.GetMethods( BindingFlags.Public | BindingFlags.Static )
				.Where( x => x.Name == methodName )
				.Where( x =>
				{
					var parameters = x.GetParameters();

					if ( parameters.Length != operands.Length )
						return false;

					return !parameters.Any( b => b.ParameterType != typeof( Expression ) );
				} )
				.SingleOrDefault() ?? throw new Exception( $"Unable to find method {nameof(Expression)}.{type}" );

		ReturnType = returnType;
		Operands = operands;

		// This binding is returned whenever operand types cannot all be resolved, so inputs
		// default to object and the output to the declared return type or object.
		DefaultBinding = NodeBinding.Create(
			DisplayInfo,
			null,
			operands.Select( x => new InputDefinition(
				x.Name,
				x.Type ?? typeof( object ),
				InputFlags.Required | (x.NotAlwaysAccessed ? InputFlags.NotAlwaysAccessed : InputFlags.None),
				new DisplayInfo( x.Name ) ) ),
			[new OutputDefinition(
				"_result",
				returnType ?? typeof( object ),
				OutputFlags.None,
				new DisplayInfo( "Result" ) )]
		);

		static string GetExpressionMethodName( ExpressionType type ) => type switch
		{
			ExpressionType.Conditional => "Condition",
			_ => type.ToString()
		};
	}

	public static string GetIdentifier( ExpressionType type )
	{
		return $"op.{type.ToString().ToLowerInvariant()}";
	}

	private Type ReturnType { get; }

	private OperandInfo[] Operands { get; }

	/// <inheritdoc cref="NodeBinding.Default"/>
	public NodeBinding DefaultBinding { get; }

	/// <inheritdoc/>
	public override DisplayInfo DisplayInfo { get; }

	/// <inheritdoc/>
	protected override NodeBinding OnBind( BindingSurface surface )
	{
		// A declared operand type wins; otherwise the type of whatever is connected to the input
		// of the same name is used, and it stays null if nothing is connected.
		var operands = Operands
			.Select( x => x with { Type = x.Type ?? (surface.InputTypes.TryGetValue( x.Name, out var type ) ? type : null) } )
			.ToArray();

		// Any unresolved operand leaves the node on the untyped default binding with no error
		// message.
		if ( operands.Any( x => x.Type is null ) )
			return DefaultBinding;

		// The variables carry only names and types; building over them tests whether the factory
		// accepts these types and yields the real result type.
		var inputs = operands.Select( x => (Expression)Expression.Variable( x.Type, x.Name ) ).ToArray();

		Expression result;
		try
		{
			result = BuildExpression( inputs );
		}
		catch ( TargetInvocationException ex )
		{
			// Invoke wraps the factory's own exception, so the inner message is the one shown as a
			// node error.
			return DefaultBinding with
			{
				Messages = [new NodeBinding.ValidationMessage( null, MessageLevel.Error, ex.InnerException.Message )]
			};
		}

		var inputSockets = operands.Select( x => new InputDefinition(
			x.Name,
			x.Type,
			InputFlags.Required | (x.NotAlwaysAccessed ? InputFlags.NotAlwaysAccessed : InputFlags.None),
			new DisplayInfo( x.Name ) ) );

		// The output type comes from the built expression, so Equal over two ints gives a bool
		// output.
		var output = new OutputDefinition(
			"_result",
			result.Type,
			OutputFlags.None,
			new DisplayInfo( "Result" ) );

		return NodeBinding.Create(
			DisplayInfo,
			null,
			inputSockets,
			[output],
			target: new ExpressionNodeTarget( operands )
		);
	}

	/// <summary>
	/// Keeps the resolved operands so compilation asks for inputs by the same names and in the
	/// factory's parameter order.
	/// </summary>
	private record struct ExpressionNodeTarget( OperandInfo[] Operands );

	/// <inheritdoc/>
	protected override Expression OnBuildExpression( Compilation.INodeExpressionBuilder builder )
	{
		var target = builder.GetBindingTarget<ExpressionNodeTarget>();

		var result = builder.GetOutputValue();

		// Inputs are fetched in operand order, which must match the factory's parameter order.
		return result.Assign( BuildExpression(
			target.Operands.Select( x => builder.GetInputValue( x.Name ) ).ToArray() ) );
	}

	/// <summary>Helper for building the expression node.</summary>
	internal Expression BuildExpression( params Expression[] inputs )
	{
		try
		{
			// The target is null because every candidate factory is static.
			return (Expression)BuilderMethod.Invoke( null, inputs );
		}
		catch ( Exception ex )
		{
			// Only two-operand calls with differing operand types are retried: the second operand
			// is coerced to the first's type if assignable, otherwise the first to the second's,
			// otherwise the first failure is rethrown.
			if ( inputs.Length == 2 && inputs[0].Type != inputs[1].Type )
			{
				var fixedUp = inputs.ToArray();
				if ( fixedUp[1].Type.IsAssignableToExtended( fixedUp[0].Type, true ) )
					fixedUp[1] = fixedUp[1].Coerce( fixedUp[0].Type );
				else if ( fixedUp[0].Type.IsAssignableToExtended( fixedUp[1].Type, true ) )
					fixedUp[0] = fixedUp[0].Coerce( fixedUp[1].Type );
				else
					throw;

				try
				{
					return (Expression)BuilderMethod.Invoke( null, fixedUp );
				}
				catch
				{
					// If the coerced retry also fails, the first call's exception is thrown, so
					// callers see the error for the operands they supplied.
					throw ex;
				}
			}
			throw;
		}
	}
}

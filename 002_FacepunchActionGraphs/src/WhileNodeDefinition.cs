/*
 * Defines a loop node that keeps firing its body signal while a bool condition input is true. When
 * the body output invokes asynchronously, the condition and body are wrapped in delegates and
 * passed to WhileAsync, which awaits each run of the body. Otherwise a synchronous expression-tree
 * loop with a break label is emitted inline. OnBind always returns the fixed binding built in the
 * constructor.
 */
using Facepunch.ActionGraphs.Compilation;
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Facepunch.ActionGraphs;

[NodeDefinition]
internal sealed class WhileNodeDefinition : NodeDefinition
{
	/// <summary>
	/// Expression-bodied, so every read builds a new DisplayInfo rather than returning a stored
	/// one.
	/// </summary>
	public override DisplayInfo DisplayInfo => new DisplayInfo(
		Title: "While",
		Description: "Runs the <i>body</i> output while <i>condition</i> evaluates to true.",
		Group: "Control Flow",
		Icon: "repeat",
		Tags: new[] { "common", "loops" }
	);
	
	public NodeBinding DefaultBinding { get; }
	
	/// <summary>
	/// Read again on each pass, through GetInputValueFunc in the async path or GetInputValue inside
	/// the synchronous loop.
	/// </summary>
	public InputDefinition ConditionInput { get; } = new InputDefinition(
		Name: "condition",
		Type: typeof(bool),
		Flags: InputFlags.Required | InputFlags.NoCaching,
		Display: new DisplayInfo( 
			Title: "Condition",
			Description: "Value to compare."
		)
	);

	public OutputDefinition BodyOutputSignal { get; } = OutputDefinition.SecondarySignal(
		name: "body",
		title: "Body",
		description: "Fires while <i>condition</i> is true."
	);

	public WhileNodeDefinition( NodeLibrary nodeLibrary )
		: base( nodeLibrary, identifier: "while" )
	{
		DefaultBinding = NodeBinding.CreateActionNode( DisplayInfo )
			.With( ConditionInput )
			.With( BodyOutputSignal );
	}

	protected override NodeBinding OnBind( BindingSurface surface )
	{
		return DefaultBinding;
	}

	/// <summary>
	/// Looked up once by reflection; the null-forgiving operator relies on WhileAsync staying
	/// private, static and named as it is.
	/// </summary>
	private static MethodInfo WhileAsyncMethod { get; } =
		typeof( WhileNodeDefinition ).GetMethod( nameof( WhileAsync ), BindingFlags.NonPublic | BindingFlags.Static )!;

	/// <summary>
	/// The condition is checked before each body run, so a first check of false never runs the
	/// body; each body task is awaited before the next check.
	/// </summary>
	private static async Task WhileAsync( Func<bool> condition, Func<Task> body )
	{
		while ( condition() )
			await body();
	}

	protected override Expression OnBuildExpression( INodeExpressionBuilder builder )
	{
		// The body output's InvokesAsync flag selects between the awaited and the synchronous
		// form.
		bool invokesAsync = builder.Node.Outputs[BodyOutputSignal.Name].InvokesAsync;
		
		if ( invokesAsync )
		{
			// The body is turned into a lambda returning a Task so that WhileAsync can await it.
			return Expression.Call( 
				WhileAsyncMethod, 
				builder.GetInputValueFunc( ConditionInput ), 
				Expression.Lambda<Func<Task>>( builder.RunOutputSignal( BodyOutputSignal ).ToTaskExpression(),
					builder.Node.GetLambdaName( "Body" ), [] ) );
		}
		
		// Putting the node's text in the label name keeps loops from different nodes apart.
		var breakLabel = Expression.Label( $"{builder.Node}.break" );
		
		// The loop repeats until the condition is false, then Break jumps to the label placed
		// right after it, which ends the block.
		return Expression.Block(
			Expression.Loop(
				Expression.IfThenElse(
					builder.GetInputValue( ConditionInput ),
					builder.RunOutputSignal( BodyOutputSignal ),
					Expression.Break( breakLabel )
				)
			),
			Expression.Label( breakLabel )
		);
	}
}

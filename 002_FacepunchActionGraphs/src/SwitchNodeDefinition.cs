/*
 * Defines a control-flow node that compares an input value against a list of cases and fires the
 * matching case's output signal, or the default signal when none match. OnBind infers the value
 * type from the connected input or from the stored cases list. It then builds one signal output
 * per case and stores the case list as the binding target. OnBuildExpression reads that target
 * back and emits an Expression.Switch over those cases.
 */
using Facepunch.ActionGraphs.Compilation;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Facepunch.ActionGraphs;

[NodeDefinition]
internal sealed class SwitchNodeDefinition : NodeDefinition
{
	/// <summary>
	/// Value is the constant compared at run time, Name is the output name from GetCaseName, and
	/// Title is the text shown for that output.
	/// </summary>
	private record struct Case( object Value, string Name, string Title );

	/// <summary>
	/// Exact system types only; enums are accepted separately by IsSupportedValueType.
	/// </summary>
	private static HashSet<Type> SupportedSystemTypes { get; } =
	[
		typeof( byte ),
		typeof( sbyte ),
		typeof( ushort ),
		typeof( short ),
		typeof( uint ),
		typeof( int ),
		typeof( ulong ),
		typeof( long ),
		typeof( char ),
		typeof( string )
	];

	public override DisplayInfo DisplayInfo { get; } = new DisplayInfo(
		Title: "Switch",
		Description: "Compares an input value against multiple possible cases, and fires a corresponding output signal.",
		Group: "Control Flow",
		Icon: "read_more"
	);
	
	public PropertyDefinition CasesProperty { get; } = new PropertyDefinition(
		Name: "cases",
		Type: typeof( IReadOnlyList<object> ),
		Flags: PropertyFlags.None,
		Display: new DisplayInfo(
			Title: "Cases",
			Description: "Cases to match against the input value."
		)
	);
	
	public InputDefinition ValueInput { get; } = new InputDefinition(
		Name: "value",
		Type: typeof( object ),
		Flags: InputFlags.Required,
		Display: new DisplayInfo( 
			Title: "Value",
			Description: "Value to compare."
		)
	);
	
	public OutputDefinition DefaultOutputSignal { get; } = new OutputDefinition(
		Name: "default",
		Type: typeof( Signal ),
		Flags: OutputFlags.None,
		Display: new DisplayInfo(
			Title: "Default",
			Description: "Triggered if no other cases are matched."
		)
	);
	
	public NodeBinding DefaultBinding { get; }
	
	public SwitchNodeDefinition( NodeLibrary nodeLibrary )
		: base( nodeLibrary, identifier: "switch" )
	{
		DefaultBinding = NodeBinding.CreateActionNode( DisplayInfo )
			.With( CasesProperty )
			.With( ValueInput )
			.WithCompletesAfter( DefaultOutputSignal );
	}

	/// <summary>
	/// Prefixes keep names from different kinds of value apart: the string "5" gives s:5, the int 5
	/// gives i:5, and an enum member Red gives e:Red.
	/// </summary>
	public static string GetCaseName( object value )
	{
		return value switch
		{
			null => "null",
			string s => $"s:{s}",
			Enum e => $"e:{e}",
			_ => $"i:{value}"
		};
	}
	
	protected override NodeBinding OnBind( BindingSurface surface )
	{
		NodeBinding binding = DefaultBinding;
		
		// Null means neither the input nor the stored cases reveal a type, so the untyped default
		// binding is returned.
		Type? valueType = GetValueType( surface );
		if ( valueType is null )
			return binding;
		
		// If we don't support the type, we override the message about it's invalid
		if ( !IsSupportedValueType( valueType ) )
		{
			binding = binding with
			{
				Messages = [
					new NodeBinding.ValidationMessage(
						binding.Inputs.First(x => x.Name == ValueInput.Name),
						MessageLevel.Error, 
						"Switch nodes are only supported for integers, enums, or strings."
					)
				]
			};
		}
		
		// There are either custom cases that are defined, or we use the default cases for whatever the value type is
		IReadOnlyList<Case> cases = 
			GetCaseValues( valueType, surface )?.Select( x => new Case( x, GetCaseName( x ), x?.ToString() ?? "null" ) ).ToArray()
			                     ?? GetDefaultCaseValues( valueType ).Cast<object>().Select( x => new Case( x, GetCaseName( x ), x?.ToString() ?? "null" ) ).ToArray();

		// Each case becomes its own Signal output, named by GetCaseName and titled with the case
		// value's text.
		var caseOutputs = cases.Select( x =>
			new OutputDefinition( x.Name, typeof(Signal), OutputFlags.None, new DisplayInfo( x.Title, "Triggered if this case is matched.") ) );
		
		// The cases property is retyped to a list of the value type, with the default cases as its
		// default. Case outputs are listed before the default signal. The cases themselves become
		// the target that OnBuildExpression reads back.
		return binding
			.With( CasesProperty with
			{
				Type = typeof(IReadOnlyList<>).MakeGenericType( valueType ),
				Default = GetDefaultCaseValues( valueType ),
			} )
			.With( ValueInput with { Type = valueType } )
			.WithCompletesAfter( caseOutputs.Concat( DefaultOutputSignal ).ToArray() )
			.WithTarget( cases );		
	}

	/// <summary>
	/// Enums of any underlying type pass, as do the exact types in SupportedSystemTypes.
	/// </summary>
	private static bool IsSupportedValueType( Type valueType )
	{
		return valueType.IsEnum || SupportedSystemTypes.Contains( valueType );
	}
	
	/// <summary>
	/// A connected input wins over stored cases; for example a stored List&lt;int&gt; implements
	/// IReadOnlyList&lt;int&gt;, which gives int.
	/// </summary>
	private Type? GetValueType( BindingSurface surface )
	{
		// Value type can come from the value input
		if ( surface.InputTypes.TryGetValue( ValueInput.Name, out Type type ) )
			return type;
		
		// Value type can come from the property
		if ( CasesProperty.TryGetValue( surface.Properties, out IEnumerable enumerable ) && enumerable is not null )
		{
			// Value type can be derived from it's IReadOnlyList<T> generic type
			foreach ( var iface in enumerable.GetType().GetInterfaces() )
			{
				if ( !iface.IsConstructedGenericType )
					continue;

				if ( iface.GetGenericTypeDefinition() != typeof( IReadOnlyList<> ) )
					continue;

				return iface.GetGenericArguments()[0];
			}
		}

		return null;
	}

	/// <summary>
	/// Enums default to every member from Enum.GetValues; any other type defaults to an empty array
	/// of that type, so int gives an empty int[].
	/// </summary>
	private Array GetDefaultCaseValues( Type valueType )
	{
		if (valueType.IsEnum)
			return Enum.GetValues( valueType );

		return  Array.CreateInstance( valueType, 0 );
	}
	
	/// <summary>
	/// Returns null when no cases are stored or they are not a list of the value type, which makes
	/// OnBind fall back to the defaults. Distinct removes repeated values, so no two cases share a
	/// value.
	/// </summary>
	private IReadOnlyList<object>? GetCaseValues( Type valueType, BindingSurface surface )
	{
		Type enumerableType = typeof(IReadOnlyList<>).MakeGenericType( valueType );

		if ( CasesProperty.TryGetValue( surface.Properties, out IEnumerable value ) 
		     && enumerableType.IsInstanceOfType( value ) )
		{
			return value.Cast<object>().Distinct().ToArray();
		}

		return null;
	}

	protected override Expression OnBuildExpression( INodeExpressionBuilder builder )
	{
		// The same case list that OnBind passed to WithTarget.
		IReadOnlyList<Case> cases = builder.GetBindingTarget<IReadOnlyList<Case>>();
		
		Expression switchValue = builder.GetInputValue( ValueInput );
		
		Expression defaultCase = builder.RunOutputSignal( DefaultOutputSignal );
		
		var caseExpressions = cases.Select( x =>
		{
			// Typed as the switch value's type so Expression.Switch accepts these constants as
			// test values.
			var value = Expression.Constant( x.Value, switchValue.Type );
			var body = builder.RunOutputSignal( x.Name );
			
			return (value, body);
		} ).ToArray();
		
		// If any branch yields a task, every branch is converted with ToTaskExpression so all
		// switch arms share one result type.
		bool anyTasks = defaultCase.IsTaskExpression()
		                || caseExpressions.Any( x => x.body.IsTaskExpression() );
		
		return Expression.Switch(
			switchValue,
			anyTasks ? defaultCase.ToTaskExpression() : defaultCase,
			caseExpressions.Select( x => Expression.SwitchCase(
				anyTasks ? x.body.ToTaskExpression() : x.body,
				x.value
			) ).ToArray()
		);
	}
}

using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Facepunch.ActionGraphs.Compilation;

namespace Facepunch.ActionGraphs;

/// <summary>
/// An abstract action node definition that gets or modifies a member.
/// </summary>
/// <typeparam name="T">The type of member to access.</typeparam>
public abstract class AccessorNodeDefinition<T> : NodeDefinition
{
	/// <summary>
	/// The default binding this node provides.
	/// </summary>
	public NodeBinding DefaultBinding { get; protected set; }

	/// <inheritdoc/>
	public override DisplayInfo DisplayInfo => DefaultBinding.DisplayInfo;

	/// <summary>
	/// Specifies that this node will trigger execution and will then run
	/// once finished.
	/// </summary>
	public InputDefinition InputSignal { get; } =
		InputDefinition.PrimarySignal(
			"Run",
			"Triggers the execution of this node.");

	/// <summary>
	/// Specifies that this node has completed execution.
	/// </summary>
	public OutputDefinition OutputSignal { get; } =
		OutputDefinition.PrimarySignal(
			"Done",
			"Fires when this node has finished executing.");

	/// <summary>
	/// Specifies a value to be fed into the setter.
	/// </summary>
	public InputDefinition Value { get; } =
		new(
			Name: "_value",
			Type: typeof(object),
			Flags: InputFlags.None,
			Display: new DisplayInfo(Title: "Value", Description: "Value to set the member to."),
			UsedBy: new HashSet<string> { "_signal" });

	/// <summary>
	/// Specifies the current value of the member, as read by the getter.
	/// </summary>
	public OutputDefinition GetResult { get; } =
		new(
			Name: "_result",
			Type: typeof(object),
			Flags: OutputFlags.None,
			Display: new DisplayInfo(Title: "Value", Description: "Current value of the member."));

	/// <summary>
	/// Specifies the kind of operation to perform.
	/// Can be Set, Add, Subtract, Multiply, Divide, Increment and Decrement.
	/// Defaults to null, meaning the value will be retrieved.
	/// </summary>
	public PropertyDefinition Kind { get; } =
		new(
			Name: "_kind",
			Type: typeof(AssignmentKind?),
			Flags: PropertyFlags.None,
			Default: null,
			Display: new DisplayInfo(Title: "Kind", Description: "The operation this node will perform on the member."));

	/// <inheritdoc />
	protected AccessorNodeDefinition(NodeLibrary nodeLibrary, string identifier) : base(nodeLibrary, identifier)
	{
		DefaultBinding = NodeBinding.Create(
			new DisplayInfo(
				Title: "Accessor",
				Description: "Gets or modifies a member.",
				Group: "storage",
				IsPinned: true),
			properties: [Kind],
			inputs: [Value],
			outputs: [GetResult]);
	}

	/// <summary>
	/// Attempts to resolve the member to be accessed / modified.
	/// </summary>
	/// <param name="surface">The current binding surface. See <see cref="NodeDefinition.Bind(BindingSurface)"/>.</param>
	/// <param name="kind">The kind of operation being applied to the member, or <c>null</c> if not applicable.</param>
	/// <param name="member">The member that was determined to be accessed.</param>
	/// <param name="outMessages">Any validation messages that should be displayed.</param>
	/// <returns><c>true</c> if a member was successfully resolved, <c>false</c> otherwise.</returns>
	protected abstract bool TryResolveMember(BindingSurface surface, AssignmentKind? kind,
		[NotNullWhen(true)] out T member, List<NodeBinding.ValidationMessage> outMessages);

	/// <summary>
	/// Determines the type of value that will be gotten or been set.
	/// </summary>
	/// <param name="member"><inheritdoc cref="OnBind" path="/param[@name='member']"/></param>
	/// <returns>Type of the value being gotten or set.</returns>
	protected abstract Type GetMemberType(T member);

	/// <summary>
	/// Determines whether this member can be read from.
	/// </summary>
	/// <param name="member"><inheritdoc cref="OnBind" path="/param[@name='member']"/></param>
	/// <returns><c>true</c> if the member can be read from, and <c>false</c> otherwise.</returns>
	protected abstract bool CanRead(T member);

	/// <summary>
	/// Determines whether this member can be written to.
	/// </summary>
	/// <param name="member"><inheritdoc cref="OnBind" path="/param[@name='member']"/></param>
	/// <returns><c>true</c> if the member can be written to, and <c>false</c> otherwise.</returns>
	protected abstract bool CanWrite(T member);

	/// <summary>
	/// Retrieves display information about this accessor node given a resolved member.
	/// </summary>
	/// <param name="member"><inheritdoc cref="OnBind" path="/param[@name='member']"/></param>
	/// <returns>The display information the bound node will use.</returns>
	protected abstract DisplayInfo GetDisplayInfo(T member);

	/// <summary>
	/// Builds the necessary expression for the member to be gotten, or its
	/// pre-assignment state if the value is going to be updated.
	/// </summary>
	/// <param name="builder">The node expression builder. See <see cref="NodeDefinition.BuildExpression(INodeExpressionBuilder)"/>.</param>
	/// <param name="member"><inheritdoc cref="OnBind" path="/param[@name='member']"/></param>
	/// <returns>The expression to determine a value by accessing some given member.</returns>
	protected abstract Expression BuildAccessExpression(INodeExpressionBuilder builder, T member);

	/// <summary>
	/// Determines whether connections on this node suggest that this is a Setter
	/// and the member's current value is unimportant.
	/// If this returns <c>true</c> the node will be rebound with setter properties.
	/// </summary>
	/// <param name="surface"><inheritdoc cref="NodeDefinition.Bind(BindingSurface)" path="/param[@name='surface']"/></param>
	/// <param name="kind">The current kind of assignment being made, if applicable.</param>
	/// <param name="valueType">The assigned value type, if applicable.</param>
	/// <returns><c>true</c> if the node will be treated as a setter with connections,
	/// and <c>false</c> otherwise.</returns>
	protected virtual bool HasSetConnections(
		BindingSurface surface,
		out AssignmentKind? kind,
		out Type? valueType)
	{
		if ( !Kind.TryGetValue<AssignmentKind?>( surface.Properties, out kind ) )
		{
			kind = null;
		}

		valueType = surface.InputTypes.GetValueOrDefault( Value.Name );

		return kind is not null
			|| valueType is not null
			|| surface.InputTypes.ContainsKey( Value.Name ) // add/subtract/mul/div without a value
			|| surface.InputTypes.ContainsKey( InputSignal.Name ) // early execution override
			|| surface.OutputTypes.ContainsKey( OutputSignal.Name ); // early execution override
	}

	/// <summary>
	/// Determines whether connections on this node suggest that this is a Getter
	/// and the member's current value is important.
	/// If this returns <c>true</c> the node will be rebound as a getter.
	/// </summary>
	/// <param name="surface"><inheritdoc cref="NodeDefinition.Bind(BindingSurface)" path="/param[@name='surface']"/></param>
	/// <returns><c>true</c> if the node will be treated as a getter with connections,
	/// and <c>false</c> otherwise.</returns>
	protected virtual bool HasGetConnections( BindingSurface surface )
	{
		return surface.OutputTypes.ContainsKey( GetResult.Name );
	}

	private void GetKind(
		BindingSurface surface,
		out AssignmentKind? kind,
		out Type? valueType,
		out bool isAmbiguous)
	{
		var isSetter = HasSetConnections(surface, out kind, out valueType);
		var isGetter = HasGetConnections(surface);

		isAmbiguous = isGetter == isSetter;

		if ( isAmbiguous )
		{
			// we don't know which one it is
			return;
		}

		if ( isSetter )
		{
			kind ??= AssignmentKind.Set;
		}
		else
		{
			kind = null;
		}
	}

	/// <summary>
	/// Identifies all attributes to be applied to this node's binding.
	/// </summary>
	/// <param name="member"><inheritdoc cref="OnBind" path="/param[@name='member']"/></param>
	protected virtual IEnumerable<Attribute> GetCustomAttributes( T member )
	{
		return [];
	}

	/// <summary>
	/// Determines whether this node can be trivialized, e.g. simply inlined without a variable.
	/// Defaults to false.
	/// </summary>
	protected virtual bool IsTrivial => false;

	/// <summary>
	/// Creates the display information for this node where connections do not implicitly
	/// determine the operation this node will perform.
	/// </summary>
	/// <param name="member"><inheritdoc cref="OnBind" path="/param[@name='member']"/></param>
	/// <returns>The resulting node binding.</returns>
	protected virtual NodeBinding CreateAmbiguousBinding(T member)
	{
		var memberType = member is not null
			? GetMemberType( member )
			: typeof( object );

		var displayInfo = member is not null
			? GetDisplayInfo( member )
			: DefaultBinding.DisplayInfo;

		return DefaultBinding.With( displayInfo )
			.With( Value with { Type = memberType, Display = Value.Display with { Title = "Set" } }
				, GetResult with { Type = memberType, Display = GetResult.Display with { Title = "Get" } } );
	}

	/// <summary>
	/// Retrieves display information for a getter mode on this node and resolved member.
	/// </summary>
	/// <param name="member"><inheritdoc cref="OnBind" path="/param[@name='member']"/></param>
	/// <returns>The resulting node binding.</returns>
	protected virtual NodeBinding CreateGetBinding( T member )
	{
		var memberType = member is not null
			? GetMemberType( member )
			: typeof( object );

		var displayInfo = member is not null
			? GetDisplayInfo( member )
			: DefaultBinding.DisplayInfo;

		// Remove all inputs from the binding
		var result = DefaultBinding.With( displayInfo with { Title = $"Get {displayInfo.Title}" } )
			.Without( Value, Kind );

		return result.Replace(
			// update the output value definition to include the member type
			GetResult with { Type = memberType } );
	}

	private bool TestAssignmentOperation(
		AssignmentKind kind,
		Type memberType,
		Type? valueType,
		[NotNullWhen(false)] out NodeBinding.ValidationMessage? error)
	{
		try
		{
			//
			// we just create dummy expressions of each type and see if we have a
			// resulting expression to figure out if the operation is valid for these types
			//
			var opTest = BuildValueExpression(
				kind: kind,
				access: Expression.Parameter( memberType ),
				getValue: () => Expression.Parameter( valueType ?? memberType ) );

			if ( !opTest.Type.IsAssignableToExtended( memberType ) )
			{
				error = new NodeBinding.ValidationMessage( null,
					MessageLevel.Error, ValidationMessage.TypeMismatchMessage( memberType, opTest.Type ) );

				return false;
			}
		}
		catch (TargetInvocationException ex)
		{
			error = new NodeBinding.ValidationMessage( null,
				MessageLevel.Error, ex.InnerException!.Message );

			return false;
		}
		catch (Exception ex)
		{
			error = new NodeBinding.ValidationMessage( null, MessageLevel.Error, ex.Message );

			return false;
		}

		error = null;
		return true;
	}

	/// <summary>
	/// Creates the display information for a setter mode on this node and resolved member.
	/// </summary>
	/// <param name="member"><inheritdoc cref="OnBind" path="/param[@name='member']"/></param>
	/// <param name="kind">The mode of assignment being performed on the resolved member.</param>
	/// <param name="valueType">The assigned value type, if applicable.</param>
	/// <returns>The resulting node binding.</returns>
	protected virtual NodeBinding CreateSetBinding( T member, AssignmentKind kind, Type? valueType )
	{
		var memberType = member is not null
			? GetMemberType( member )
			: typeof( object );

		var displayInfo = member is not null
			? GetDisplayInfo( member )
			: DefaultBinding.DisplayInfo;

		// Remove result from the binding, add signal
		var result = DefaultBinding
			.With( displayInfo with { Title = $"{kind} {displayInfo.Title}" } )
			.Without( GetResult )
			.With( InputSignal, OutputSignal );

		// Update the Value type to the resolved member
		var final = result.Replace(
			Value with { Type = memberType } );

		switch ( kind )
		{
			case AssignmentKind.Increment:
			case AssignmentKind.Decrement:

				//
				// These kinds use a unit value, so no value input is needed
				//
				final = final.Without( Value );
				valueType = null;

				break;
		}

		if ( !TestAssignmentOperation( kind, memberType, valueType, out var error ) )
		{
			final = final.With( error.Value );
		}

		return final;
	}

	/// <summary>
	/// Creates the display information for this node given the resolved member
	/// and assignment mode.
	/// </summary>
	/// <param name="member"><inheritdoc cref="OnBind" path="/param[@name='member']"/></param>
	/// <param name="kind">The type of assignment to be performed on the resolved member, or <c>null</c> for Get mode.</param>
	/// <param name="valueType">The assigned value type, if applicable.</param>
	/// <param name="isAmbiguous"><see langword="true"/> if the mode could not be determined from connections, <see langword="false"/> otherwise.</param>
	/// <returns>The resulting node binding.</returns>
	private NodeBinding CreateBinding( T member, AssignmentKind? kind, Type? valueType, bool isAmbiguous )
	{
		if ( isAmbiguous )
		{
			return CreateAmbiguousBinding( member );
		}

		if ( kind is null )
		{
			return CreateGetBinding( member );
		}

		return CreateSetBinding( member, kind.Value, valueType );
	}

	/// <inheritdoc/>
	protected override NodeBinding OnBind( BindingSurface surface )
	{
		GetKind( surface, out var kind, out var valueType, out var isAmbiguous );

		var messages = new List<NodeBinding.ValidationMessage>();

		if ( !TryResolveMember( surface, kind, out var member, messages ) )
		{
			//
			// We can't even tell what member this instance wants to access,
			// so just let the user pick the mode in the graph.
			//

			return CreateBinding( default!, kind, valueType, isAmbiguous )
				.With( messages );
		}

		//
		// We have a member, so see what we can do with it.
		//
		var canRead = CanRead( member );
		var canWrite = CanWrite( member );

		if ( !canRead && !canWrite )
		{
			//
			// How can something be inaccessible...?
			//
			return DefaultBinding.With(
				new NodeBinding.ValidationMessage(
					Context: null,
					Level: MessageLevel.Error,
					Value: $"Member '{member}' is inaccessible." ) );
		}

		if ( !canRead )
		{
			//
			// Write-only member; we can only use this in Set mode
			//
			kind ??= AssignmentKind.Set;
			isAmbiguous = false;
		}

		if ( !canWrite )
		{
			//
			// Read-only member; we can only use this in Get mode
			//
			kind = null;
			isAmbiguous = false;
		}

		//
		// Create the display information, which includes the resolved member.
		//
		var binding = CreateBinding( member, kind, valueType, isAmbiguous );

		//
		// Generate some target data to feed back into this node's internal
		// methods to avoid overhead of re-resolving.
		//
		return binding with
		{
			Target = new BindingTarget( member, kind ),
			Attributes = GetCustomAttributes( member ).ToArray()
		};
	}

	private static Dictionary<Type, object> UnitValues { get; } = new()
	{
		{typeof( byte ), (byte)1},
		{typeof( sbyte ), (sbyte)1},
		{typeof( ushort ), (ushort)1},
		{typeof( short ), (short)1},
		{typeof( uint ), (uint)1},
		{typeof( int ), 1},
		{typeof( ulong ), 1ul},
		{typeof( long ), 1L},
		{typeof( float ), 1f},
		{typeof( double ), 1d},
		{typeof( decimal ), decimal.One},
	};

	private static Expression GetUnitValue( Type type )
	{
		if ( !UnitValues.TryGetValue( type, out var value ) )
			throw new Exception( $"Can't increment or decrement values of type '{type}'." );

		return Expression.Constant( value, type );
	}

	private Expression BuildValueExpression( AssignmentKind kind, Expression access,
		Func<Expression> getValue )
	{
		if ( kind == AssignmentKind.Set )
		{
			// This only happens in a Setter node when no incoming connection exists
			return getValue();
		}

		// Determine how we're going to update the value we're accessing with the setter
		var value = kind switch
		{
			AssignmentKind.Increment or AssignmentKind.Decrement => GetUnitValue( access.Type ),
			_ => getValue()
		};

		var binaryOperation = kind switch
		{
			AssignmentKind.Add or AssignmentKind.Increment => ExpressionType.Add,
			AssignmentKind.Subtract or AssignmentKind.Decrement => ExpressionType.Subtract,
			AssignmentKind.Multiply => ExpressionType.Multiply,
			AssignmentKind.Divide => ExpressionType.Divide,
			_ => throw new NotImplementedException()
		};

		var def = (ExpressionNodeDefinition)NodeLibrary.Get( binaryOperation );

		return def.BuildExpression( [access, value] );
	}

	/// <summary>
	/// Builds the expression for a setter node.
	/// Defaults to <see cref="Expression.Assign"/>.
	/// </summary>
	/// <param name="builder"><inheritdoc cref="OnBuildExpression" path="/param[@name='builder']"/></param>
	/// <param name="access">The accessed value. This will always be a member access, field or property.</param>
	/// <param name="value">The value being assigned, or an expression that produces the value.</param>
	/// <returns>The assignment expression, e.g. <c>member = value;</c></returns>
	protected virtual Expression OnBuildSetExpression( INodeExpressionBuilder builder, Expression access,
		Expression value )
	{
		return Expression.Assign( access, value );
	}

	/// <inheritdoc/>
	protected override Expression OnBuildExpression( INodeExpressionBuilder builder )
	{
		var (member, kind) = builder.GetBindingTarget<BindingTarget>();

		var memberType = GetMemberType( member );
		var accessExpr = BuildAccessExpression( builder, member );

		if ( kind is null )
		{
			if ( !IsTrivial )
			{
				// the node is getting the value, rather than updating it
				return builder.GetOutputValue().Assign( accessExpr );
			}

			builder.GetOutputValue().Define( accessExpr );
			return Expression.Empty();
		}

		var assignedValue = BuildValueExpression( kind.Value, accessExpr,
			() =>
				builder.GetInputValue( Value ) );

		return OnBuildSetExpression( builder, accessExpr, assignedValue.Coerce( memberType ) );
	}

	protected record BindingTarget(T Member, AssignmentKind? Kind);
}

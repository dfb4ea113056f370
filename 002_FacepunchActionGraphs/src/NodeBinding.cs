using System.Collections.Immutable;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Facepunch.ActionGraphs;

/// <summary>
/// Contains a series of property, input and output definitions that *bind* the
/// method on the target to the action graph.
/// </summary>
public record NodeBinding( DisplayInfo DisplayInfo,
							IReadOnlyCollection<PropertyDefinition> Properties,
							IReadOnlyCollection<InputDefinition> Inputs,
							IReadOnlyCollection<OutputDefinition> Outputs,
							IReadOnlyCollection<NodeBinding.ValidationMessage> Messages,
							IReadOnlyCollection<Attribute> Attributes,
							bool IsAsync,
							object Target )
{
	/// <summary>
	/// Context is null when the message concerns the whole node rather than one parameter.
	/// </summary>
	public record struct ValidationMessage( IParameterDefinition Context, MessageLevel Level, string Value, object UserData = null );

	/// <summary>
	/// What type of node this is - pure, or transition?
	/// </summary>
	public NodeKind Kind => Inputs.Any( x => x.IsSignal ) || Outputs.Any( x => x.IsSignal )
		? NodeKind.Transition
		: NodeKind.Pure;

	/// <summary>
	/// Create a <see cref="NodeBinding"/> with the given <paramref name="displayInfo"/>,
	/// <paramref name="properties"/>, <paramref name="inputs"/> and
	/// <paramref name="outputs"/>. Optionally, preset the <paramref name="isAsync"/> flag,
	/// <paramref name="messages"/>, <paramref name="attributes"/> and <paramref name="target"/>.
	/// </summary>
	public static NodeBinding Create( DisplayInfo displayInfo,
									IEnumerable<PropertyDefinition> properties = default,
									IEnumerable<InputDefinition> inputs = default,
									IEnumerable<OutputDefinition> outputs = default,
									IEnumerable<ValidationMessage> messages = default,
									IEnumerable<Attribute> attributes = default,
									bool isAsync = false,
									object target = default )
	{
		// Inputs are copied into arrays, and null collections become empty arrays, so no member is
		// ever null.
		return new (
			DisplayInfo: displayInfo,
			Properties: properties?.ToArray() ?? [],
			Inputs: inputs?.ToArray() ?? [],
			Outputs: outputs?.ToArray() ?? [],
			Messages: messages?.ToArray() ?? [],
			Attributes: attributes?.ToArray() ?? [],
			IsAsync: isAsync,
			Target: target );
	}

	/// <summary>
	/// Create an action node binding, with the given <paramref name="displayInfo"/>.
	/// </summary>
	public static NodeBinding CreateActionNode( DisplayInfo displayInfo )
	{
		return Create(
			displayInfo: displayInfo,
			inputs: [
				InputDefinition.PrimarySignal( "Run", "Triggers the execution of this node." )
			],
			outputs: [
				OutputDefinition.PrimarySignal( "Done", "Fires when this node has finished executing." )
			]
		);
	}

	/// <summary>
	/// A single binding is returned unchanged, without the error message. An empty call throws.
	/// </summary>
	internal static NodeBinding Merge( params NodeBinding[] bindings )
	{
		// If there aren't any bindings, then wtf?
		if ( bindings.Length == 0 )
		{
			throw new ArgumentException( "Expected at least one binding." );
		}

		if ( bindings.Length == 1 )
		{
			return bindings[0];
		}

		// Definitions with the same name across bindings merge into one. The first definition is
		// kept and its type is widened over all of them. Example: two inputs named "x" typed int
		// and float become one "x" whose type Either.CreateType builds from int and float. The
		// error message is always added, because a merged binding has no single method.
		return Create( bindings[0].DisplayInfo,
					bindings.SelectMany( x => x.Properties ).GroupBy( x => x.Name )
						.Select( x => x.First() with { Type = Either.CreateType( x.Select( y => y.Type ) ) } ).ToArray(),

					bindings.SelectMany( x => x.Inputs ).GroupBy( x => x.Name )
						.Select( x => x.First() with { Type = Either.CreateType( x.Select( y => y.Type ) ) } ).ToArray(),

					bindings.SelectMany( x => x.Outputs ).GroupBy( x => x.Name )
						.Select( x => x.First() with { Type = Either.CreateType( x.Select( y => y.Type ) ) } ).ToArray(),
					[new (null, MessageLevel.Error, "Unable to resolve method binding.")],
					bindings.SelectMany( x => x.Attributes ).ToArray() );
	}

	public NodeBinding With( DisplayInfo display )
	{
		// A null display returns this same instance.
		if ( display == null ) return this;
		return this with { DisplayInfo = DisplayInfo.Replace( display ) };
	}

	public NodeBinding Replace( params IParameterDefinition[] parameters )
	{
		// Each category is touched only when at least one definition of that kind is passed; the
		// rest are kept as they are.
		PropertyDefinition[] p = [.. parameters.OfType<PropertyDefinition>()];
		InputDefinition[] i = [.. parameters.OfType<InputDefinition>()];
		OutputDefinition[] o = [.. parameters.OfType<OutputDefinition>()];

		return this with
		{
			Properties = p.Length == 0 ? Properties : Properties.Replace( p ),
			Inputs = i.Length == 0 ? Inputs : Inputs.Replace( i ),
			Outputs = o.Length == 0 ? Outputs : Outputs.Replace( o )
		};
	}

	public NodeBinding With( params ValidationMessage[] messages )
	{
		return With( (IReadOnlyCollection<ValidationMessage>)messages );
	}

	public NodeBinding With( IReadOnlyCollection<ValidationMessage> messages )
	{
		// An empty list returns this. Otherwise new messages are appended after the existing ones.
		return messages.Count == 0 ? this : this with
		{
			Messages = [.. Messages.Concat( messages )]
		};
	}

	public NodeBinding With( params IParameterDefinition[] parameters )
	{
		PropertyDefinition[] p = [.. parameters.OfType<PropertyDefinition>()];
		InputDefinition[] i = [.. parameters.OfType<InputDefinition>()];
		OutputDefinition[] o = [.. parameters.OfType<OutputDefinition>()];

		return this with
		{
			Properties = p.Length == 0 ? Properties : Properties.With( p ),
			Inputs = i.Length == 0 ? Inputs : Inputs.With( i ),
			Outputs = o.Length == 0 ? Outputs : Outputs.With( o )
		};
	}

	public NodeBinding Without( params IParameterDefinition[] parameters )
	{
		PropertyDefinition[] p = [.. parameters.OfType<PropertyDefinition>()];
		InputDefinition[] i = [.. parameters.OfType<InputDefinition>()];
		OutputDefinition[] o = [.. parameters.OfType<OutputDefinition>()];

		return this with
		{
			Properties = p.Length == 0 ? Properties : Properties.Without( p ),
			Inputs = i.Length == 0 ? Inputs : Inputs.Without( i ),
			Outputs = o.Length == 0 ? Outputs : Outputs.Without( o )
		};
	}

	/// <summary>
	/// Indicates that this is the <i>only</i> output that signals the completion of this node.
	/// </summary>
	public NodeBinding WithCompletesAfter( params OutputDefinition[] outputs )
	{
		// First throws when there is no primary signal output, which is the case for pure nodes.
		var primaryDone = Outputs.First( x => x.IsPrimarySignal );

		// Outputs are updated first so the primary signal is written last. Its ProvidedBy is
		// replaced, not unioned, so earlier always-invoked signals stop completing the node.
		return this
			.With( outputs ) // Update the definitions for the outputs in `outputs`
			.With( primaryDone with { ProvidedBy = outputs.Select( x => x.Name ).ToImmutableHashSet() } ); // Update the primary output
	}

	/// <summary>
	/// Return a copy of this <see cref="NodeBinding"/> with the given <paramref name="target"/>.
	/// </summary>
	public NodeBinding WithTarget( object target )
	{
		return this with { Target = target };
	}

	public static NodeBinding FromDelegateType( Type delegateType, NodeLibrary nodeLibrary )
	{
		// Invoke carries the delegate's signature. Display info is taken from the delegate type
		// instead.
		var method = delegateType.GetMethod( "Invoke" );

		return FromMethodBase( method, nodeLibrary ) with
		{
			DisplayInfo = DisplayInfo.FromAttributes( delegateType )
		};
	}

	internal static string GetOutputName( string signalName, string parameterName )
	{
		// Example: signal "OnHit" and parameter "target" give "OnHit.target".
		return $"{signalName}.{parameterName}";
	}

	/// <summary>
	/// One delegate parameter becomes a signal output plus one output per delegate argument. Each
	/// argument output is provided by that signal and is named with GetOutputName.
	/// </summary>
	private static void AddDelegateOutput( List<OutputDefinition> outputs, ParameterInfo param, Type delegateType, bool nodeIsAsync )
	{
		var method = delegateType.GetMethod( "Invoke" );
		var output = new OutputDefinition(
			Name: param.Name,
			Type: typeof( Signal ),
			Flags: nodeIsAsync ? OutputFlags.None : OutputFlags.AlwaysInvoked, // If the containing node is async, then assume delegates aren't always called
			Display: DisplayInfo.FromAttributes( param ) );

		outputs.Add( output );

		// This check runs after the signal output is added. Any other return type aborts the whole
		// binding.
		if ( method.ReturnType != typeof( Task ) && method.ReturnType != typeof( void ) )
		{
			throw new NotImplementedException( "Expected output signal delegate return type to be Task or void." );
		}

		foreach ( var arg in method.GetParameters() )
		{
			outputs.Add( new OutputDefinition(
				Name: GetOutputName( param.Name, arg.Name ),
				Type: arg.GetSimpleParameterType(),
				Flags: OutputFlags.None,
				Display: DisplayInfo.FromAttributes( arg ),
				ProvidedBy: new HashSet<string>() { output.Name } ) );
		}
	}

	/// <summary>
	/// Work out what the node kind is for the given <paramref name="method"/>.
	/// </summary>
	internal static NodeKind GetNodeKind( MethodBase method, NodeLibrary nodeLibrary )
	{
		return nodeLibrary.IsPure( method ) ? NodeKind.Pure : NodeKind.Transition;
	}

	private static bool IsTypeParameterRequired( Type typeParam, IEnumerable<Type> inputTypes )
	{
		// True when no input type mentions the parameter, because then it cannot be inferred from
		// a connected input. An empty input list makes every type parameter required.
		return inputTypes.All( x => !x.ContainsTypeParameter( typeParam ) );
	}

	/// <summary>
	/// Get the return type of the given <paramref name="method"/>.
	/// </summary>
	private static Type GetReturnType( MethodBase method )
	{
		// A constructor's result is an instance of its declaring type.
		return method switch
		{
			ConstructorInfo constructor => constructor.DeclaringType,
			MethodInfo methodInfo => methodInfo.ReturnType,
			_ => throw new NotImplementedException()
		};
	}

	/// <summary>
	/// Create a <see cref="NodeBinding"/> from the given <paramref name="method"/>.
	/// </summary>
	/// <param name="method">Either a <see cref="MethodInfo"/> or <see cref="ConstructorInfo"/> describing the method.</param>
	public static NodeBinding FromMethodBase( MethodBase method, NodeLibrary nodeLibrary )
	{
		var displayInfo = DisplayInfo.FromAttributes( method );
		var kind = GetNodeKind( method, nodeLibrary );

		var actionProperties = new List<PropertyDefinition>();
		var actionInputs = new List<InputDefinition>();
		var inputTypes = new List<Type>();
		var actionOutputs = new List<OutputDefinition>();

		var returnType = GetReturnType( method );
		// Task<int> yields an int result output. Plain Task, or a type derived from Task that is
		// not Task<> itself, yields void, so no result output is added.
		var isAsync = returnType.IsAssignableTo( typeof( Task ) );

		if ( isAsync )
		{
			returnType = returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof( Task<> )
				? returnType.GetGenericArguments()[0]
				: typeof( void );
		}

		// If the declaring type is a delegate, we don't want to add a target input
		if ( method is MethodInfo && !method.IsStatic && !method.DeclaringType.IsAssignableTo( typeof( Delegate ) ) )
		{
			// Only instance methods get a Target input; constructors and static methods take none.
			actionInputs.Add( InputDefinition.Target( method.DeclaringType, title: "Target", description: "Object to call the method on." ) );
		}

		// If this is a closed method, map the parameters back to the definition so that we can correctly handle generic */out
		var definition = method;
		// Parameters of the closed method line up by index with the generic definition's. This
		// keeps the open types visible for the out, Input<> and type-parameter checks below.
		if ( method is MethodInfo methodInfo && method.IsConstructedGenericMethod )
		{
			definition = methodInfo.GetGenericMethodDefinition();
		}

		var parameters = method.GetParameters();
		var definitionParams = definition.GetParameters();

		for ( var i = 0; i < parameters.Length; i++ )
		{
			var param = parameters[i];
			var paramDef = definitionParams[i];

			var argType = param.GetSimpleParameterType();
			var typeDefType = paramDef.GetSimpleParameterType();

			// out params become outputs for return values...
			if ( paramDef.IsOut )
			{
				// Out parameters must be by-ref; the element type becomes the output's type.
				if ( !typeDefType.IsByRef ) throw new NotImplementedException();

				argType = argType.GetElementType();
				typeDefType = typeDefType.GetElementType();

				var output = new OutputDefinition(
					Name: param.Name,
					Type: argType,
					Flags: OutputFlags.None,
					Display: DisplayInfo.FromAttributes( param ) );

				actionOutputs.Add( output );
			}
			else
			{
				var value = param.DefaultValue;
				var required = !param.HasDefaultValue;

				if ( !argType.ContainsGenericParameters )
				{
					// A value-type parameter declared `= default` reports a null default value.
					// Create the zeroed instance so the stored default matches the type, e.g. 0
					// for int.
					if ( param != null && param.HasDefaultValue && param.DefaultValue == null && argType.IsValueType )
					{
						value = Activator.CreateInstance( argType );
					}

					// Don't treat last parameter of params array as required...
					if ( argType.IsArray && param.GetCustomAttribute<ParamArrayAttribute>() != null )
					{
						required = false;
						value = argType.ContainsGenericParameters ? null : Array.CreateInstance( argType.GetElementType(), 0 );
					}
				}

				// The property check runs before the delegate check. A delegate parameter the
				// library marks as a property becomes a property, not a signal output.
				if ( nodeLibrary.IsProperty( param ) )
				{
					// ... and non out args become properties - though we disallow required, non-generic types, out args, and delegates. Delegates
					// are treated as always-serialized properties.
					actionProperties.Add( new PropertyDefinition(
						Name: param.Name,
						Type: argType,
						Flags: required ? PropertyFlags.Required : PropertyFlags.None,
						Display: DisplayInfo.FromAttributes( param, param.Name ),
						Default: value,
						ConstraintType: null,
						Attributes: param.GetCustomAttributes().ToImmutableArray() ) );
				}
				else if ( typeof( Delegate ).IsAssignableFrom( argType ) )
				{
					AddDelegateOutput( actionOutputs, param, argType, isAsync );
				}
				else
				{
					var flags = required ? InputFlags.Required : InputFlags.None;

					// The definition's type is tested so Input<T> is recognised on closed generic
					// methods too. The input is typed as T and marked NoCaching.
					if ( typeDefType.IsGenericType && typeDefType.GetGenericTypeDefinition() == typeof( Input<> ) )
					{
						argType = argType.GetGenericArguments()[0];
						typeDefType = typeDefType.GetGenericArguments()[0];
						flags |= InputFlags.NoCaching;
					}

					if ( nodeLibrary.IsTarget( param ) )
					{
						flags |= InputFlags.Target;
					}

					actionInputs.Add( new InputDefinition(
						Name: param.Name,
						Type: argType,
						Flags: flags,
						Display: DisplayInfo.FromAttributes( param, param.Name ),
						Default: value,
						Attributes: param.GetCustomAttributes().ToImmutableArray() ) );

					// Only input types take part in type-parameter inference; properties and
					// outputs do not.
					inputTypes.Add( typeDefType );
				}
			}
		}

		// Do we have any generic type parameters?
		if ( definition.IsGenericMethodDefinition )
		{
			foreach ( var typeArg in definition.GetGenericArguments() )
			{
				if ( !typeArg.IsGenericParameter ) continue;

				// An open generic method always needs its type arguments chosen. A closed one
				// needs one only when no input type mentions it; otherwise the closed argument
				// becomes the default. Example: Foo<T>( T x ) closed as Foo<int> gives T not
				// required, with default typeof( int ).
				var required = !method.IsConstructedGenericMethod || IsTypeParameterRequired( typeArg, inputTypes );

				var flags = PropertyFlags.AlwaysSerialize;
				Type value = null;

				if ( required )
				{
					flags |= PropertyFlags.Required;
				}
				else
				{
					value = method.GetGenericArguments()[typeArg.GenericParameterPosition];
				}

				// Add a type parameter `type` property
				actionProperties.Add( new PropertyDefinition(
					Name: typeArg.Name,
					Type: typeof( Type ),
					Flags: flags,
					Display: DisplayInfo.FromAttributes( typeArg ),
					Default: value,
					ConstraintType: typeArg ) );
			}
		}

		if ( returnType != typeof( void ) )
		{
			// Add an output for the return value
			var result = (method as MethodInfo)?.ReturnParameter;

			// Constructors have no return parameter, so their result description is generated from
			// the type name.
			var resultDisplayInfo = result != null
				? DisplayInfo.FromAttributes( result ) with { Title = "Result" }
				: new DisplayInfo( "Result", $"A new {returnType.Name} instance." );

			var output = new OutputDefinition(
				Name: "_result",
				Type: returnType,
				Flags: OutputFlags.None,
				Display: resultDisplayInfo,
				Attributes: result?.GetCustomAttributes().ToImmutableArray() );

			actionOutputs.Add( output );
		}

		// Stays null when every assertion passes; Create turns null into an empty array.
		List<ValidationMessage> messages = default;

		// We currently have no way to uniquely handle an expression node that returns `Task`
		if ( kind == NodeKind.Expression )
		{
			Assert( ref messages, !actionInputs.Any( x => x.IsSignal ), "Expression nodes can't have signals." );
			Assert( ref messages, !actionOutputs.Any( x => x.IsSignal ), "Expression nodes can't have signals." );
			Assert( ref messages, !isAsync, "Expression nodes can't return a Task." );
			Assert( ref messages, actionOutputs.Count > 0, "Expression nodes must return a value." );
		}
		else
		{
			// Add a default signal - an input and an output - for transition nodes
			var primaryRun = InputDefinition.PrimarySignal( "Run", "Triggers the execution of this node." );

			// Make all non-signal inputs be run after the node is triggered
			for ( var i = 0; i < actionInputs.Count; i++ )
			{
				var input = actionInputs[i];
				// Inputs that already declare UsedBy keep it; signals are never bound to Run.
				if ( input is not null && !input.IsSignal && input.UsedBy == null )
				{
					actionInputs[i] = input with { UsedBy = new HashSet<string>() { primaryRun.Name } };
				}
			}

			actionInputs.Insert( 0, primaryRun );

			var primaryDone = OutputDefinition.PrimarySignal( "Done", "Fires when this node has finished executing." );

			// Make all non-signal outputs-get set to the node having executed (callers can override though)
			for ( var i = 0; i < actionOutputs.Count; i++ )
			{
				var output = actionOutputs[i];
				// Outputs that already declare ProvidedBy keep it.
				if ( output is not null && !output.IsSignal && output.ProvidedBy == null )
				{
					actionOutputs[i] = output with { ProvidedBy = new HashSet<string>() { primaryDone.Name } };
				}

				// Find any always-invoked signals and copy their names into the primary output so it knows to fire after they're invoked
				if ( output is not null && output.IsSignal && output.IsAlwaysInvoked )
				{
					primaryDone = primaryDone with
					{
						ProvidedBy = (primaryDone.ProvidedBy?.Union( [output.Name] ) ?? [output.Name]).ToImmutableHashSet()
					};
				}
			}

			// Done is inserted after the loop so it lands first and never scans itself.
			actionOutputs.Insert( 0, primaryDone );
		}

		if ( displayInfo.Title == null )
		{
			displayInfo = displayInfo with { Title = method.Name.ToTitleCase() };
		}

		// An unresolved generic method still yields a binding, carrying an error message.
		Assert( ref messages, !method.IsGenericMethodDefinition, "Unable to resolve type binding." );

		var attributes = method.GetCustomAttributes().ToArray();

		return Create(
			displayInfo: displayInfo,
			properties: actionProperties,
			inputs: actionInputs,
			outputs: actionOutputs,
			messages: messages,
			attributes: attributes,
			// An InheritAsync node is only async when one of its output signals invokes something async,
			// which graph validation sets through Node.ForceAsync.
			isAsync: isAsync && !attributes.OfType<INodeAttribute>().Any( x => x.InheritAsync ),
			target: method );
	}

	private static void Assert( ref List<ValidationMessage> messages, bool condition, string message )
	{
		if ( !condition )
		{
			// The list is allocated only on the first failure.
			messages ??= new List<ValidationMessage>();
			messages.Add( new ValidationMessage( null, MessageLevel.Error, message ) );
		}
	}

	/// <summary>
	/// Parse a <see cref="NodeBinding"/> from a <see cref="JsonNode"/> for the serialized
	/// <see cref="ActionGraph"/> it was written as.
	/// </summary>
	public static NodeBinding FromSerializedActionGraph( JsonNode node, NodeLibrary nodeLibrary, JsonSerializerOptions options )
	{
		// Unreadable input returns null rather than throwing, here and for missing or null
		// parameters.
		if ( node is not JsonObject jsonObject )
		{
			return null;
		}

		// Options are extended before the upgrade so the upgrader resolves types with the same
		// loader.
		options = options.ExtendOptions( nodeLibrary.TypeLoader );

		// Upgrade the parameters to the latest format
		jsonObject = ActionGraphUpgrader.Upgrade( jsonObject, nodeLibrary, options );

		var parameters = jsonObject["Parameters"];
		if ( parameters is not JsonNode paramsNode )
		{
			return null;
		}

		var paramsModel = paramsNode.Deserialize<ActionGraphParametersModel>( options );
		if ( paramsModel is null )
		{
			return null;
		}

		return FromParametersModel( paramsModel, options );
	}

	/// <summary>
	/// Create a binding for the given parameters model. This is typically used to create an
	/// untyped binding for older serialized action graphs - allowing us to load them without
	/// issue and reason about inputs and outputs.
	/// </summary>
	/// <param name="model">The action graph parameters model to restore a binding for.</param>
	/// <param name="options">The <see cref="JsonSerializerOptions"/> we're using to deserialize.</param>
	internal static NodeBinding FromParametersModel( ActionGraphParametersModel model, JsonSerializerOptions options )
	{
		var inputs = model.Inputs?.Select( x => InputDefinition.Deserialize( x, options ) ).ToList() ?? [];
		var outputs = model.Outputs?.Select( x => OutputDefinition.Deserialize( x, options ) ).ToList() ?? [];

		// A missing DefaultSignals value counts as false.
		if ( model.DefaultSignals ?? false )
		{
			inputs.Insert( 0, InputDefinition.PrimarySignal( "Run", "Triggers the execution of this node." ) );
			outputs.Insert( 0, OutputDefinition.PrimarySignal( "Done", "Fires when this node has finished executing." ) );
		}

		// The rebuilt binding has no properties and no target.
		return Create(
			displayInfo: new( "Unknown" ),
			null,
			inputs: inputs,
			outputs: outputs );
	}
}

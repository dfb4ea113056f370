/*
 * Builds the diagnostics for an action graph. Each factory pairs a context (a graph, node, link,
 * variable, parameter or output) with a level and fixed or formatted text. Most factories produce
 * errors, while unreachable and obsolete nodes yield warnings. Callers get small value records
 * that they can test with IsError and print through ToString.
 */
namespace Facepunch.ActionGraphs;

public record struct ValidationMessage( IMessageContext Context, MessageLevel Level, string Value, object UserData = null )
{
	/// <summary>
	/// Any level ordered at or above Error counts, so this compares enum order rather than testing
	/// for equality.
	/// </summary>
	public bool IsError => Level >= MessageLevel.Error;

	internal static ValidationMessage CycleDetected( Link context )
	{
		return new ValidationMessage( context, MessageLevel.Error, "Cycle detected." );
	}

	/// <summary>
	/// The text is built separately from TypeMismatch so that callers needing only the wording can
	/// reuse it; each Type prints through its own ToString.
	/// </summary>
	internal static string TypeMismatchMessage( Type expected, Type actual )
	{
		return $"Type mismatch: expected '{expected}', but found '{actual}'.";
	}

	internal static ValidationMessage TypeMismatch( IMessageContext context, Type expected, Type actual )
	{
		return new ValidationMessage( context, MessageLevel.Error, TypeMismatchMessage( expected, actual ) );
	}

	internal static ValidationMessage InvalidValue( IMessageContext context, InvalidValue value )
	{
		return new ValidationMessage( context, MessageLevel.Error, $"Invalid value: could not parse an instance of '{value.ExpectedType}' from the given JSON node." );
	}

	internal static ValidationMessage MissingValue( IMessageContext context )
	{
		return new ValidationMessage( context, MessageLevel.Error, "Missing value for required parameter." );
	}

	internal static ValidationMessage NotArrayInput( Link context )
	{
		return new ValidationMessage( context, MessageLevel.Error, "Not an array input." );
	}

	/// <summary>
	/// ProvidedBy must not be null, because both Select and Count are called on it.
	/// </summary>
	internal static ValidationMessage ValueNotAlwaysAvailable( Link context )
	{
		var defs = context.Source.Definition.ProvidedBy.Select( x => $"'{x}'" );
		// The plural "s" is dropped only when exactly one provider exists. For example, two
		// providers a and b give "depends on output signals 'a', 'b'.", and zero providers give
		// "signals" followed by an empty list.
		return new ValidationMessage( 
			context, 
			MessageLevel.Error, 
			$"Value not always available, depends on output signal{(context.Source.Definition.ProvidedBy.Count == 1 ? "" : "s")} {string.Join( ", ", defs )}." );
	}

	internal static ValidationMessage MissingVariable( IMessageContext context, string name )
	{
		return new ValidationMessage( context, MessageLevel.Error, $"Variable '{name}' is not defined." );
	}

	internal static ValidationMessage VariableNotAlwaysAssigned( Node node, Variable variable )
	{
		return new ValidationMessage( node, MessageLevel.Error, $"Variable '{variable}' is not assigned before being accessed." );
	}

	internal static ValidationMessage NameNotUnique( Variable variable )
	{
		return new ValidationMessage( variable, MessageLevel.Error, $"Variable name is not unique." );
	}

	internal static ValidationMessage NameNotUnique( Node node )
	{
		return new ValidationMessage( node, MessageLevel.Error, $"Node name is not unique." );
	}

	internal static ValidationMessage MissingInputNode( ActionGraph graph )
	{
		return new ValidationMessage( graph, MessageLevel.Error, $"Expected exactly one input node." );
	}

	internal static ValidationMessage MissingOutputNode( ActionGraph graph )
	{
		return new ValidationMessage( graph, MessageLevel.Error, $"Expected exactly one output node." );
	}

	internal static ValidationMessage MissingParameter( Node.IParameter parameter )
	{
		// The concrete runtime class name of the parameter leads the text, so one factory serves
		// every parameter kind.
		return new ValidationMessage( parameter, MessageLevel.Error, $"{parameter.GetType().Name} '{parameter.Name}' is not recognized." );
	}

	internal static ValidationMessage TooManyInputs( Node node )
	{
		return new ValidationMessage( node, MessageLevel.Error, "Expected exactly one input node." );
	}

	internal static ValidationMessage TooManyPrimaryOutputs( Node node )
	{
		return new ValidationMessage( node, MessageLevel.Error, $"Only one output can be the primary output." );
	}

	internal static ValidationMessage Unreachable( Node node )
	{
		return new ValidationMessage( node, MessageLevel.Warning, "Node is unreachable." );
	}

	internal static ValidationMessage NoAsyncInExpressionGraph( Node.Output output )
	{
		return new ValidationMessage( output, MessageLevel.Error,
			"Expression graphs can't include async actions between the input and output." );
	}

	/// <summary>
	/// Exception.ToString is appended after a newline, so the full message and stack trace become
	/// part of the text.
	/// </summary>
	internal static ValidationMessage UnhandledException( IMessageContext ctx, Exception e )
	{
		return new ValidationMessage( ctx, MessageLevel.Error,
			$"An unhandled exception occurred, please report this.{Environment.NewLine}{e}" );
	}

	/// <summary>
	/// The attribute is also passed as UserData, so consumers can inspect it beyond the formatted
	/// text. A null attribute message falls back to the generic sentence.
	/// </summary>
	internal static ValidationMessage Obsolete( Node node, ObsoleteAttribute attribute )
	{
		return new ValidationMessage(
			node,
			MessageLevel.Warning,
			attribute.Message is not null
				? $"This node type is obsolete: '{attribute.Message}'"
				: $"This node type is obsolete.",
			attribute );
	}
	
	/// <summary>
	/// Produces text like "[Error] Cycle detected. (context)", with the context printed through its
	/// own ToString.
	/// </summary>
	public override string ToString()
	{
		return $"[{Level}] {Value} ({Context})";
	}
}

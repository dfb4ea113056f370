namespace Facepunch.ActionGraphs;

/// <summary>
/// Whether a node (or graph) is triggered by signals, or evaluated on demand for its value.
/// </summary>
public enum NodeKind
{
	/// <summary>
	/// Has signal inputs or outputs, and runs when triggered.
	/// </summary>
	Action,

	/// <summary>
	/// Has no signals, and is evaluated when one of its outputs is read.
	/// </summary>
	Expression,

	/// <inheritdoc cref="Action"/>
	Transition = Action,

	/// <inheritdoc cref="Expression"/>
	Pure = Expression,

	/// <summary>
	/// Legacy name of <see cref="Expression"/> graphs.
	/// </summary>
	Function = Expression
}

/// <summary>
/// Severity of a validation message. Levels from <see cref="Error"/> onwards count as errors.
/// </summary>
public enum MessageLevel
{
	Warning,
	Error
}

/// <summary>
/// Additional metadata about an <see cref="InputDefinition"/>.
/// </summary>
[Flags]
public enum InputFlags
{
	None = 0,
	Required = 1,
	Primary = 2,
	Target = 4,
	NotAlwaysAccessed = 8,
	NoCaching = 16,
	Missing = 32
}

/// <summary>
/// Additional metadata about an <see cref="OutputDefinition"/>.
/// </summary>
[Flags]
public enum OutputFlags
{
	None = 0,
	Primary = 1,
	AlwaysInvoked = 2,
	NotAwaited = 4,
	Missing = 8
}

/// <summary>
/// Additional metadata about a <see cref="PropertyDefinition"/>.
/// </summary>
[Flags]
public enum PropertyFlags
{
	None = 0,
	Required = 1,
	AlwaysSerialize = 2,
	Missing = 4
}

/// <summary>
/// The operation an accessor node performs on its member. A <see langword="null"/> kind means "get".
/// </summary>
public enum AssignmentKind
{
	Set,
	Add,
	Subtract,
	Multiply,
	Divide,
	Increment,
	Decrement
}

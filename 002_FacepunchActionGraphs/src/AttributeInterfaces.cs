namespace Facepunch.ActionGraphs;

public interface ITitleAttribute
{
	string Value { get; }
}

public interface IDescriptionAttribute
{
	string Value { get; }
}

public interface IGroupAttribute
{
	string Value { get; }
}

public interface IIconAttribute
{
	string Value { get; }
}

public interface ITagsAttribute
{
	string[] Value { get; }
}

public interface IHiddenAttribute;

/// <summary>
/// Marks a method, constructor or property as a node, see <see cref="NodeAttribute"/>.
/// </summary>
public interface INodeAttribute
{
	string Identifier { get; }

	/// <summary>
	/// The node is only async if one of its output signals invokes something async.
	/// </summary>
	bool InheritAsync { get; }
}

/// <summary>
/// Marks a <see cref="NodeDefinition"/> class that <see cref="NodeLibrary.AddAssembly"/> should create.
/// </summary>
public interface INodeDefinitionAttribute;

/// <summary>
/// Marks a method as having no side effects.
/// </summary>
public interface IPureAttribute;

/// <summary>
/// Marks a method as having side effects.
/// </summary>
public interface IImpureAttribute;

/// <summary>
/// Marks a method parameter to be bound as a node property rather than an input.
/// </summary>
public interface IPropertyAttribute;

/// <summary>
/// Marks a method parameter as the target input of its node.
/// </summary>
public interface ITargetAttribute;

/// <summary>
/// Marks a type whose values are exposed as graph inputs rather than cached in compiled graphs.
/// </summary>
public interface IExposeWhenCachedAttribute;

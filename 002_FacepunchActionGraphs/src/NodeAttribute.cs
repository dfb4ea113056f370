namespace Facepunch.ActionGraphs;

/// <summary>
/// Exposes a method, constructor or property as a node with the given identifier.
/// Members sharing an identifier become overloads of one node.
/// </summary>
[AttributeUsage( AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property )]
public sealed class NodeAttribute : Attribute, INodeAttribute
{
	public NodeAttribute( string identifier ) => Identifier = identifier;
	public string Identifier { get; }
	public bool InheritAsync { get; set; }
}

/// <summary>
/// Marks a <see cref="NodeDefinition"/> class to be added to a <see cref="NodeLibrary"/> with its assembly.
/// </summary>
[AttributeUsage( AttributeTargets.Class )]
public sealed class NodeDefinitionAttribute : Attribute, INodeDefinitionAttribute;

[AttributeUsage( AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property )]
public sealed class PureAttribute : Attribute, IPureAttribute;

[AttributeUsage( AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property )]
public sealed class ImpureAttribute : Attribute, IImpureAttribute;

[AttributeUsage( AttributeTargets.Parameter )]
public sealed class PropertyAttribute : Attribute, IPropertyAttribute;

[AttributeUsage( AttributeTargets.Parameter )]
public sealed class TargetAttribute : Attribute, ITargetAttribute;

[AttributeUsage( AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface )]
public sealed class ExposeWhenCachedAttribute : Attribute, IExposeWhenCachedAttribute;

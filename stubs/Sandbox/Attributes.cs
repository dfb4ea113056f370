// Stand-in for the game engine: the attributes the games put on their members. They only hold values, except
// [Property] (GameObject.Clone copies those properties) and [RequireComponent] (filled before OnAwake).
namespace Sandbox;

[AttributeUsage( AttributeTargets.Property | AttributeTargets.Field )]
public sealed class PropertyAttribute : Attribute
{
}

/// <summary>The component in this property is found or created on the same GameObject before OnAwake.</summary>
[AttributeUsage( AttributeTargets.Property )]
public sealed class RequireComponentAttribute : Attribute
{
}

[AttributeUsage( AttributeTargets.All )]
public sealed class TitleAttribute( string value ) : Attribute
{
	public string Value { get; } = value;
}

[AttributeUsage( AttributeTargets.All )]
public sealed class GroupAttribute( string value ) : Attribute
{
	public string Value { get; } = value;
}

[AttributeUsage( AttributeTargets.All )]
public sealed class CategoryAttribute( string value ) : Attribute
{
	public string Value { get; } = value;
}

[AttributeUsage( AttributeTargets.All )]
public sealed class DescriptionAttribute( string value ) : Attribute
{
	public string Value { get; } = value;
}

[AttributeUsage( AttributeTargets.All )]
public sealed class IconAttribute( string value ) : Attribute
{
	public string Value { get; } = value;
}

[AttributeUsage( AttributeTargets.All )]
public sealed class HideAttribute : Attribute
{
}

[AttributeUsage( AttributeTargets.All )]
public sealed class DefaultValueAttribute( object value ) : Attribute
{
	public object Value { get; } = value;
}

[AttributeUsage( AttributeTargets.All )]
public sealed class DefaultAttribute( object value ) : Attribute
{
	public object Value { get; } = value;
}

[AttributeUsage( AttributeTargets.Property | AttributeTargets.Field )]
public sealed class RangeAttribute( float min, float max ) : Attribute
{
	public float Min { get; } = min;
	public float Max { get; } = max;
}

/// <summary>Networked property; on the single local host it is a plain property.</summary>
[AttributeUsage( AttributeTargets.Property )]
public sealed class SyncAttribute( SyncFlags flags = 0 ) : Attribute
{
	public SyncFlags Flags { get; } = flags;
}

[Flags]
public enum SyncFlags
{
	FromHost = 1,
	Query = 2,
	Interpolate = 4,
}

/// <summary>Names the method to call when the property changes (the property's setter calls it).</summary>
[AttributeUsage( AttributeTargets.Property )]
public sealed class ChangeAttribute( string name ) : Attribute
{
	public string Name { get; } = name;
}

/// <summary>Marks an attribute whose methods the engine's code generator wraps; there is no generator here.</summary>
[AttributeUsage( AttributeTargets.Class )]
public sealed class CodeGeneratorAttribute( CodeGeneratorFlags type, string callbackName ) : Attribute
{
	public CodeGeneratorFlags Type { get; } = type;
	public string CallbackName { get; } = callbackName;
}

[Flags]
public enum CodeGeneratorFlags
{
	WrapMethod = 1,
	Instance = 2,
}

/// <summary>A call handed to a code-generator callback: Resume runs the original body.</summary>
public struct WrappedMethod
{
	public object Object { get; set; }
	public Attribute[] Attributes { get; set; }
	public Action Resume { get; set; }
}

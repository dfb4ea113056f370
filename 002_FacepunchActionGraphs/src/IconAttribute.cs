namespace Facepunch.ActionGraphs;

/// <summary>
/// Inheritable attribute for a <see cref="TypeDescription"/>.
/// </summary>
[AttributeUsage( AttributeTargets.All )]
public sealed class IconAttribute : Attribute, IIconAttribute
{
    public IconAttribute( string value ) => Value = value;
    public string Value { get; }
}

namespace Facepunch.ActionGraphs;

/// <summary>
/// Inheritable attribute for a <see cref="TypeDescription"/>.
/// </summary>
[AttributeUsage( AttributeTargets.All )]
public sealed class DescriptionAttribute : Attribute, IDescriptionAttribute
{
    public DescriptionAttribute( string value ) => Value = value;
    public string Value { get; }
}

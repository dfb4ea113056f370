namespace Facepunch.ActionGraphs;

/// <summary>
/// Inheritable attribute for a <see cref="TypeDescription"/>.
/// </summary>
[AttributeUsage( AttributeTargets.All )]
public sealed class GroupAttribute : Attribute, IGroupAttribute
{
    public GroupAttribute( string value ) => Value = value;
    public string Value { get; }
}

namespace Facepunch.ActionGraphs;

/// <summary>
/// Inheritable attribute for a <see cref="TypeDescription"/>.
/// </summary>
[AttributeUsage( AttributeTargets.All, AllowMultiple = true )]
public sealed class TagsAttribute : Attribute, ITagsAttribute
{
    public TagsAttribute( params string[] value ) => Value = value;
    public string[] Value { get; }
}

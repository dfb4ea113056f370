namespace Facepunch.ActionGraphs;

/// <summary>
/// Inheritable attribute for a <see cref="TypeDescription"/>.
/// </summary>
[AttributeUsage( AttributeTargets.All )]
public sealed class TitleAttribute : Attribute, ITitleAttribute
{
	public TitleAttribute( string value ) => Value = value;
	public string Value { get; }
}

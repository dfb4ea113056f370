namespace Facepunch.ActionGraphs;

/// <summary>
/// Connects a node output to a node input.
/// </summary>
public class Link : IMessageContext, IComparable<Link>
{
	public Node.Output Source => throw new NotImplementedException();
	public Node.Input Target => throw new NotImplementedException();

	/// <summary>
	/// The type of value the source provides.
	/// </summary>
	public Type Type => throw new NotImplementedException();

	/// <summary>
	/// Is this one of the links of an array input?
	/// </summary>
	public bool IsArrayElement => throw new NotImplementedException();

	public ActionGraph ActionGraph => throw new NotImplementedException();
	IMessageContext? IMessageContext.Parent => throw new NotImplementedException();
	public string StackTraceIdentifier => throw new NotImplementedException();

	public int CompareTo( Link? other )
	{
		throw new NotImplementedException();
	}

	internal void Validate( List<ValidationMessage>? outMessages )
	{
		throw new NotImplementedException();
	}
}

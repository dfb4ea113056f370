namespace Facepunch.ActionGraphs;

/// <summary>
/// Connects a node output to a node input.
/// </summary>
public class Link : IMessageContext, IComparable<Link>
{
	internal Link( Node.Output source, Node.Input target )
	{
		Source = source;
		Target = target;
	}

	public Node.Output Source { get; }
	public Node.Input Target { get; }

	/// <summary>
	/// The type of value the source provides.
	/// </summary>
	public Type Type => Source.Type;

	/// <summary>
	/// Is this one of the links of an array input?
	/// </summary>
	public bool IsArrayElement => Target.LinkArray is not null;

	public ActionGraph ActionGraph => Target.Node.ActionGraph;
	IMessageContext? IMessageContext.Parent => Target;
	public string StackTraceIdentifier => $"{Target.StackTraceIdentifier}.Link[{Source.Node.Id}.{Source.Name}]";

	/// <summary>
	/// Orders links by when their target node runs, then by target input, array index and source output.
	/// </summary>
	public int CompareTo( Link? other )
	{
		if ( ReferenceEquals( this, other ) ) return 0;
		if ( other is null ) return 1;

		var sortedCompare = Nullable.Compare( Target.Node.SortedIndex, other.Target.Node.SortedIndex );
		if ( sortedCompare != 0 ) return sortedCompare;

		var targetCompare = ((IComparable<Node.Input>)Target).CompareTo( other.Target );
		if ( targetCompare != 0 ) return targetCompare;

		var indexCompare = Target.IndexOfLink( this ) - other.Target.IndexOfLink( other );
		return indexCompare != 0 ? indexCompare : ((IComparable<Node.Output>)Source).CompareTo( other.Source );
	}

	public override string ToString() => $"{Source} -> {Target}";

	internal void Validate( List<ValidationMessage>? outMessages )
	{
		throw new NotImplementedException();
	}
}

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

	/// <summary>
	/// Checks the link's type against its target, and that its value is available wherever it's read.
	/// Only graph validation collects messages; a rebind passes <see langword="null"/>.
	/// </summary>
	internal void Validate( List<ValidationMessage>? outMessages )
	{
		if ( outMessages is null )
			return;

		// A constant null has no type of its own, it fits any reference or nullable input.
		var type = Source.Node.Definition == Source.Node.NodeLibrary.Constant && Source.Node.Properties.Value.Value is null
			? typeof( Null )
			: Type;
		var expected = IsArrayElement ? Target.ElementType : Target.Type;

		if ( IsArrayElement && !Target.IsArray )
			outMessages.Add( ValidationMessage.NotArrayInput( this ) );
		else if ( !type.IsAssignableToExtended( expected ) )
			outMessages.Add( ValidationMessage.TypeMismatch( this, expected, type ) );

		if ( Source is { IsSignal: false, Definition.ProvidedBy: not null } && !ActionGraph.IsAlwaysAvailable( this ) )
			outMessages.Add( ValidationMessage.ValueNotAlwaysAvailable( this ) );
	}
}

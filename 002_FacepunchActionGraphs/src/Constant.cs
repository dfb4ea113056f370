using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

#nullable enable

namespace Facepunch.ActionGraphs;

/// <summary>
/// A constant value that can be sampled at runtime, not compile-time.
///
/// This is purely a convenience object to allow <see cref="ILinkSource"/>s
/// to be coalesced into constant values directly.
/// </summary>
public record struct Constant( object? Value ) : ILinkSource
{
	/// <summary>
	/// Shared instance whose Value is null, so linking it adds a constant node holding null. As a
	/// record struct it compares equal to default(Constant), which also has a null Value.
	/// </summary>
	public static Constant Null { get; } = new( null );

	/// <summary>
	/// Add <see cref="NodeLibrary.Constant"/> to <paramref name="target"/>'s node,
	/// with its value set to <see cref="Value"/>.
	/// Return the created node's output.
	/// </summary>
	Node.Output ILinkSource.GetOutput( Node.Input target )
		=> target.Node.AddConstantNode( Value ).Outputs.Result;

	/// <summary>
	/// Is this output pointing to a <see cref="NodeLibrary.Constant"/> with the same value as this?
	/// </summary>
	bool ILinkSource.Equals( Node.Output output )
		=> (object)output.Node.Definition == output.Node.NodeLibrary.Constant
		&& Equals( output.Node.Properties.Value.Value, Value );
}

/*
 * Two value-type records that bundle operation results: the variables, nodes and links from an
 * insert, and a new graph with its node.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;

namespace Facepunch.ActionGraphs;

public record struct InsertResult( IReadOnlyCollection<Variable> Variables, IReadOnlyCollection<Node> Nodes,
	IReadOnlyCollection<Link> Links );

public record struct CreateSubGraphResult( ActionGraph NewGraph, Node GraphNode );

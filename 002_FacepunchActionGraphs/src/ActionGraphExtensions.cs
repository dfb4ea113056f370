/*
 * Extension helpers for building action graphs: each AddNode overload resolves a node definition
 * from the container's NodeLibrary by id, delegate, declaring type and method name, or expression
 * type, then adds it through the container's own AddNode. The variable and constant helpers add
 * the library's built-in definitions and fill in their properties, and the sub-graph helper turns
 * a write callback into a node factory.
 */
#nullable enable
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Linq.Expressions;

namespace Facepunch.ActionGraphs;

public static class ActionGraphExtensions
{
    public static Node AddNode( this INodeContainer graph, string id )
    {
        var nodeDef = graph.NodeLibrary.Get( id );
        return graph.AddNode( nodeDef );
    }

    public static Node AddNode<T>( this INodeContainer graph, T func )
        where T : System.Delegate
    {
        var nodeDef = graph.NodeLibrary.Get( func );
        return graph.AddNode( nodeDef );
    }

    public static Node AddNode( this INodeContainer graph, System.Type declaringType, string methodName )
    {
        var nodeDef = graph.NodeLibrary.Get( declaringType, methodName );
        return graph.AddNode( nodeDef );
    }

    public static Node AddNode( this INodeContainer graph, ExpressionType expressionType ) 
    {
        var nodeDef = graph.NodeLibrary.Get( expressionType );
        return graph.AddNode( nodeDef );
    }
    /// <summary>
    /// Adds a single variable node to this graph.
    /// </summary>
    /// <param name="variable">The variable this node points to.</param>
    /// <param name="kind">The assignment mode, or <see langword="null"/> if this is a variable read.</param>
    public static Node AddVariableNode( this INodeContainer graph, Variable variable, AssignmentKind? kind = null )
    {
        // The node is added first and configured afterwards, and UpdateParameters is called only
        // once both properties are set, so it sees the final variable and kind.
        var node = graph.AddNode( graph.NodeLibrary.Variable );
        node.Properties.Variable.Value = variable;
        node.Properties.Kind.Value = kind;
        node.UpdateParameters();
        return node;
    }
    /// <summary>
    /// Adds a node of type <see cref="ConstantNodeDefinition"/> to this graph.
    /// </summary>
    /// <param name="value">The value to store in this constant node.</param>
    public static Node AddConstantNode( this INodeContainer graph, object value )
    {
        // As with variable nodes, the value is assigned before UpdateParameters is called.
        var node = graph.AddNode( graph.NodeLibrary.Constant );
        node.Properties.Value.Value = value;
        node.UpdateParameters();
        return node;
    }

    public static IReadOnlyList<Link> SetLinks( this ActionGraph graph, Node.Input target, params ILinkSource[] sources )
    {
        // Passes the params array on to the enumerable overload, so a call with no sources passes
        // an empty sequence.
        return graph.SetLinks( target, sources.AsEnumerable() );
    }

    /// <summary>
    /// The returned string is stored as the path on the graph node that the sub-graph helper
    /// creates.
    /// </summary>
    public delegate Task<string> WriteSubGraphDelegate( ActionGraph subGraph );

    /// <inheritdoc cref="ActionGraph.CreateSubGraphAsync(System.Collections.Generic.IEnumerable{Node},System.Text.Json.JsonSerializerOptions,CreateSubGraphNodeDelegate)"/>
    public static Task<CreateSubGraphResult?> CreateSubGraphAsync( this ActionGraph graph,
        IEnumerable<Node> nodes,
        JsonSerializerOptions jsonOptions,
        WriteSubGraphDelegate writeSubGraph )
    {
        // For the extracted sub-graph, the callback awaits writeSubGraph, adds a library Graph
        // node to this graph, and returns that node to CreateSubGraphAsync.
        return graph.CreateSubGraphAsync( nodes, jsonOptions, async subGraph =>
        {
            var path = await writeSubGraph( subGraph );
            var graphNode = graph.AddNode( graph.NodeLibrary.Graph );

            // The property is looked up by the Graph definition's name.
            graphNode.Properties[GraphNodeDefinition.Graph.Name].Value = path;
            return graphNode;
        } );
    }
}

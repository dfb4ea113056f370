/*
 * Wraps a node's parameter dictionary as a read-only view whose enumeration is ordered by each
 * parameter's Index rather than by dictionary order. Three sealed subclasses add shorthand
 * accessors for reserved underscore-prefixed keys, and the input and output views also flatten
 * every parameter's links into one sequence.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using static Facepunch.ActionGraphs.Node;

namespace Facepunch.ActionGraphs;

public abstract class NodeParameters<T> : IReadOnlyDictionary<string, T> where T : IParameter
{
    private readonly IReadOnlyDictionary<string, T> _inner;

    internal NodeParameters( IReadOnlyDictionary<string, T> inner )
    {
        _inner = inner;
    }

    /// <summary>
    /// Sorting runs on every enumeration, and OrderBy is stable, so parameters with equal Index
    /// values keep the inner dictionary's order.
    /// </summary>
    public IEnumerator<KeyValuePair<string, T>> GetEnumerator() => _inner
        .OrderBy( x => x.Value.Index )
        .GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public int Count => _inner.Count;

    public bool ContainsKey( string key ) => _inner.ContainsKey( key );
    public bool TryGetValue( string key, out T value ) => _inner.TryGetValue( key, out value );

    public T this[string key] => _inner[key];
    /// <summary>
    /// Keys and Values go through the ordered enumerator so they line up with it, while lookups by
    /// key skip sorting.
    /// </summary>
    public IEnumerable<string> Keys => this.Select( x => x.Key );
    public IEnumerable<T> Values => this.Select( x => x.Value );
}

public sealed class NodeProperties : NodeParameters<Property>
{
    internal NodeProperties( IReadOnlyDictionary<string, Property> inner ) : base( inner ) { }

    /// <summary>
    /// Each shorthand indexes the inner dictionary, so a node without that key throws
    /// KeyNotFoundException, and TryGetValue avoids that.
    /// </summary>
    public Property Variable => this["_var"];
    public Property Type => this["_type"];
    public Property Name => this["_name"];
    public Property IsStatic => this["_isStatic"];
    public Property Kind => this["_kind"];
    public Property Value => this["_value"];
}

public sealed class NodeInputs : NodeParameters<Input>
{
    internal NodeInputs( IReadOnlyDictionary<string, Input> inner ) : base( inner ) { }

    public Input Signal => this["_signal"];
    public Input Target => this["_target"];
    public Input Result => this["_result"];
    public Input Value => this["_value"];
    public IEnumerable<Link> Links => this.SelectMany( x => x.Value.Links );
}

public sealed class NodeOutputs : NodeParameters<Output>
{
    internal NodeOutputs( IReadOnlyDictionary<string, Output> inner ) : base( inner ) { }

    public Output Signal => this["_signal"];
    public Output Result => this["_result"];
    public IEnumerable<Link> Links => this.SelectMany( x => x.Value.Links );
}

#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Facepunch.ActionGraphs.Compilation;

namespace Facepunch.ActionGraphs;

public static class DelegateExtensions
{
    private static Type ClosureType { get; } = typeof(CallSite).Assembly.GetType("System.Runtime.CompilerServices.Closure")!;
    private static FieldInfo ClosureLocals { get; } = ClosureType.GetField("Locals")!;

    /// <summary>
    /// Gets the <see cref="IActionGraphDelegate"/> associated with a single-cast
    /// <see cref="Delegate"/> created by <see cref="IActionGraphDelegate.Delegate"/>,
    /// or <see langword="null"/> if no such object is associated with this delegate.
    /// </summary>
    public static IActionGraphDelegate? GetActionGraphInstance( this Delegate func )
    {
        if ( func?.GetInvocationList().Length != 1 )
			return null;

        if ( func.Target is not { } target || !ClosureType.IsInstanceOfType( target ) )
            return null;

        return (object[]?)ClosureLocals.GetValue( target ) is [ IStrongBox { Value: IActionGraphDelegate result } ]
            ? result
            : null;
    }
    /// <summary>
    /// Gets the <see cref="ActionGraphDelegate{T}"/> associated with a single-cast 
    /// <see cref="Delegate"/> created by <see cref="IActionGraphDelegate.Delegate"/>,
    /// or <see langword="null"/> if no such object is associated with this delegate.
    /// </summary>
    public static ActionGraphDelegate<T>? GetActionGraphInstance<T>( this T func )
        where T : Delegate
    {
        return ((Delegate?)func)?.GetActionGraphInstance() as ActionGraphDelegate<T>;
    }
    /// <summary>
    /// Gets any <see cref="IActionGraphDelegate"/>s in this <see cref="Delegate"/>'s invocation list.
    /// </summary>
    public static IReadOnlyList<IActionGraphDelegate> GetActionGraphInstances( this Delegate func )
    {
        if ( func?.GetInvocationList() is not { } invocationList )
            return [];

        return invocationList
            .Select( x => x.GetActionGraphInstance() )
            .OfType<IActionGraphDelegate>()
            .ToArray();
    }
    /// <inheritdoc cref="GetActionGraphInstances(Delegate)"/>
    public static IReadOnlyList<ActionGraphDelegate<T>> GetActionGraphInstances<T>( this T func )
        where T : Delegate
    {
        if ( ((Delegate?)func)?.GetInvocationList() is not { } invocationList )
            return [];

        return invocationList
            .Select( x => x.GetActionGraphInstance() )
            .OfType<ActionGraphDelegate<T>>()
            .ToArray();
    }
}

/// <summary>
/// Exposes an <see cref="ActionGraph"/> as a delegate of type <typeparamref name="T"/>.
/// The graph is compiled when the delegate is first invoked, and compiled again
/// whenever the previously compiled graph is no longer valid.
/// </summary>
public sealed class ActionGraphDelegate<T> : IActionGraphDelegate
    where T : Delegate
{
    /// <summary>
    /// Gets this graph's delegate implementation.
    /// </summary>
    public static implicit operator T( ActionGraphDelegate<T> agDelegate ) => agDelegate.Delegate;

    /// <summary>
    /// The available delegate implementation for this <see cref="ActionGraphDelegate{T}"/>.
    /// </summary>
    /// <remarks>The delegate is created once on first access; the graph itself is compiled
    /// when the delegate is invoked.</remarks>
    public T Delegate => _outerDelegate ?? (_outerDelegate = BuildOuterDelegate());

    System.Delegate IActionGraphDelegate.Delegate => Delegate;

    /// <inheritdoc />
    public Type DelegateType => typeof( T );

    /// <inheritdoc />
    public ActionGraph Graph { get; }

    /// <inheritdoc />
    public IReadOnlyDictionary<string, object> Defaults { get; set; }

    internal ActionGraphDelegate( ActionGraph graph, IReadOnlyDictionary<string, object>? defaults = null )
    {
        Graph = graph;
        Defaults = defaults ?? ImmutableDictionary<string, object>.Empty;
        graph.RegisterDelegate( this );
    }

    private T? _outerDelegate;
    private T? _innerDelegate;
    private CompiledActionGraph<T>? _compiled;
    private T BuildOuterDelegate()
    {
        var options = new DelegateBuilderOptions( Graph.NodeLibrary.HasVoidTaskFaultHandler );
        if ( OuterDelegateBuilderCache.TryGetValue( options, out var builder ) )
            return builder( this );

        OuterDelegateBuilderCache[options] = builder = BuildOuterDelegateBuilder();
        return builder( this );
    }

    private T GetInnerDelegate()
    {
        if ( _compiled?.IsValid is true )
            return _innerDelegate!;

        _compiled = Graph.Compile<T>();
        _innerDelegate = _compiled.Wrap( this );
        return _innerDelegate;
    }

    private static OuterDelegateBuilderDelegate BuildOuterDelegateBuilder()
    {
        var delegateType = typeof( T );
        var invokeMethod = delegateType.GetMethod( "Invoke" )!;

        var targetParam = Expression.Parameter( typeof( ActionGraphDelegate<T> ) );
        var invokeParams = invokeMethod
            .GetParameters()
            .Select( x => Expression.Parameter( x.ParameterType, x.Name ) )
            .ToArray();

        var getInnerDelegateInfo = typeof( ActionGraphDelegate<T> ).GetMethod( nameof( GetInnerDelegate ), BindingFlags.Instance | BindingFlags.NonPublic )!;

        Expression outerBody = Expression.Invoke( Expression.Call( targetParam, getInnerDelegateInfo ), invokeParams );
        var outerLambda = Expression.Lambda<T>( outerBody, "OuterDelegate", invokeParams );
        return Expression.Lambda<OuterDelegateBuilderDelegate>( outerLambda, "OuterDelegateBuilder", [targetParam] ).Compile();
    }

    private delegate T OuterDelegateBuilderDelegate( ActionGraphDelegate<T> target );

    private static Dictionary<DelegateBuilderOptions, OuterDelegateBuilderDelegate> OuterDelegateBuilderCache { get; } = new();
    private record struct DelegateBuilderOptions( bool HasVoidTaskFaultHandler );
}

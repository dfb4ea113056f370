namespace Facepunch.ActionGraphs;

/// <summary>
/// Returns the node library in use at any given moment.
/// </summary>
public delegate NodeLibrary GetNodeLibraryDelegate();

/// <summary>
/// Handles an exception thrown by the task of a graph invoked through a delegate returning void.
/// </summary>
public delegate void VoidTaskFaultHandler( ActionGraph graph, Exception e );

/// <summary>
/// Upgrades a serialized graph model, see <see cref="VersionUpgraderAttribute"/>.
/// </summary>
internal delegate JsonObject VersionUpgraderDelegate( JsonObject model, NodeLibrary nodeLibrary, JsonSerializerOptions options );

/// <summary>
/// Runs a compiled graph with named inputs, returning its named outputs once it completes.
/// </summary>
public delegate Task<IReadOnlyDictionary<string, object>> InvokeAsyncDelegate( IReadOnlyDictionary<string, object> inputs,
	IReadOnlyDictionary<string, OutputDelegate> outputs );

/// <summary>
/// Evaluates a compiled expression graph with named inputs, returning its named outputs.
/// </summary>
public delegate IReadOnlyDictionary<string, object> EvaluateDelegate( IReadOnlyDictionary<string, object> inputs );

/// <summary>
/// Called when a graph fires a secondary output signal, with the values that signal provides.
/// </summary>
public delegate Task OutputDelegate( IReadOnlyDictionary<string, object?> values );

/// <summary>
/// Creates the node that replaces the nodes moved into <paramref name="subGraph"/>.
/// </summary>
public delegate Task<Node> CreateSubGraphNodeDelegate( ActionGraph subGraph );

namespace Facepunch.ActionGraphs;

/// <summary>
/// Serialized data model for <see cref="ActionGraphParameters"/>.
/// </summary>
internal record ActionGraphParametersModel(
    IReadOnlyCollection<ActionGraphInputModel>? Inputs = null,
    IReadOnlyCollection<ActionGraphOutputModel>? Outputs = null,
    bool? DefaultSignals = null );

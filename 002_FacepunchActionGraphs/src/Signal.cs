namespace Facepunch.ActionGraphs;

/// <summary>
/// The type of signal inputs and outputs, which carry no value.
/// </summary>
public static class Signal;

/// <summary>
/// The type of a link from a constant <see langword="null"/>, assignable to any reference or nullable type.
/// </summary>
public static class Null;

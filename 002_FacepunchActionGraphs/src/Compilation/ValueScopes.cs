/*
 * Pairs two read-only lookups that give a ValueScope for each signal output and each value input.
 */
namespace Facepunch.ActionGraphs.Compilation;

internal record struct ValueScopes(
    IReadOnlyDictionary<Node.Output, ValueScope> FromSignalOutput,
    IReadOnlyDictionary<Node.Input, ValueScope> FromValueInput );

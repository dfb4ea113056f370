/*
 * Groups two boolean options into one positional record struct with value equality.
 */
#nullable enable

namespace Facepunch.ActionGraphs.Compilation;

/// <summary>
/// A default instance leaves both flags false.
/// </summary>
public record struct ExpressionBuilderOptions( bool WrapExceptions, bool DispatchLinkTriggeredEvents );

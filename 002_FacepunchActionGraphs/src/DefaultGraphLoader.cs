/*
 * Graph loader that finds nothing: every path passed in yields null.
 */
using System.Text.Json;

namespace Facepunch.ActionGraphs;

/// <inheritdoc />
public class DefaultGraphLoader : IGraphLoader
{
    /// <inheritdoc />
    public ActionGraph? LoadGraph( string path )
    {
        return null;
    }
}

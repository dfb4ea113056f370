/*
 * Finds a playable video path by probing the mounted file system with variants of each given path.
 * Each raw path is trimmed, backslashes become slashes and leading slashes are dropped. The result
 * is then tried as is, and with an assets/ prefix added or removed. The first existing candidate
 * wins, and every probed path is returned as well.
 */
using System;
using System.Collections.Generic;

[Description( "Resolves a video path for <span style=\"color: #4EC9B0;\">VideoPlayer</span>.<span style=\"color: #DCDCAA;\">Play</span>(<span style=\"color: #4EC9B0;\">string</span>). Raw media must be listed in <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">Resources</code> inside the <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">.sbproj</code> for standalone export." )]
public static class MountedVideoPath
{
	public static bool tryResolve( string rawPath, out string playbackPath, out List<string> checkedPaths )
	{
		checkedPaths = new List<string>();
		playbackPath = null;

		foreach ( var candidate in buildCandidates( rawPath ) ) {
			checkedPaths.Add( candidate );

			if ( FileSystem.Mounted.FileExists( candidate ) ) {
				playbackPath = candidate;
				return true;
			}
		}

		return false;
	}

	public static bool tryResolveAny( IEnumerable<string> rawPaths, out string playbackPath, out List<string> checkedPaths )
	{
		checkedPaths = new List<string>();
		playbackPath = null;

		foreach ( var rawPath in rawPaths ) {
			if ( string.IsNullOrWhiteSpace( rawPath ) )
				continue;

			// Paths from a successful attempt are added too, so checkedPaths ends with the path
			// that was found.
			if ( tryResolve( rawPath, out playbackPath, out var pathsFromAttempt ) ) {
				checkedPaths.AddRange( pathsFromAttempt );
				return true;
			}

			checkedPaths.AddRange( pathsFromAttempt );
		}

		return false;
	}

	private static IEnumerable<string> buildCandidates( string rawPath )
	{
		var seen = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
		var trimmed = rawPath?.Trim() ?? string.Empty;

		if ( trimmed.Length == 0 )
			yield break;

		// For example, \Videos\intro.mp4 becomes Videos/intro.mp4, so the candidates are that path
		// and assets/Videos/intro.mp4.
		var normalized = trimmed.Replace( '\\', '/' ).TrimStart( '/' );

		foreach ( var candidate in expandPathVariants( normalized ) ) {
			if ( seen.Add( candidate ) )
				yield return candidate;
		}
	}

	private static IEnumerable<string> expandPathVariants( string path )
	{
		yield return path;

		if ( path.StartsWith( "assets/", StringComparison.OrdinalIgnoreCase ) ) {
			yield return path.Substring( "assets/".Length );
		}
		else {
			yield return "assets/" + path;
		}
	}
}

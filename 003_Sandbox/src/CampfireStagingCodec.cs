/*
 * Turns the staging multiset into a compact "id=count" string joined by '|' for syncing, and
 * parses it back. Encode sorts the keys ordinally and skips non-positive counts, so equal contents
 * give the same string. Decode drops malformed parts, normalizes ids and sums duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>Encode le multiset staging feu de camp pour <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">[Sync]</code> (host → clients).</summary>
public static class CampfireStagingCodec
{
	const char Sep = '|';
	const char Eq = '=';

	public static string Encode( Dictionary<string, int> staging )
	{
		if ( staging == null || staging.Count == 0 )
			return "";

		var sb = new StringBuilder();
		foreach ( var kv in staging.OrderBy( x => x.Key, StringComparer.Ordinal ) )
		{
			// For example, {"b":2,"a":1,"c":0} encodes as "a=1|b=2".
			if ( kv.Value <= 0 )
				continue;
			if ( sb.Length > 0 )
				sb.Append( Sep );
			sb.Append( kv.Key ).Append( Eq ).Append( kv.Value );
		}

		return sb.ToString();
	}

	public static Dictionary<string, int> Decode( string blob )
	{
		var d = new Dictionary<string, int>( StringComparer.Ordinal );
		if ( string.IsNullOrWhiteSpace( blob ) )
			return d;

		foreach ( var part in blob.Split( Sep, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries ) )
		{
			var i = part.IndexOf( Eq );
			// This rejects parts with no '=' or an empty id before it, such as "=3".
			if ( i <= 0 )
				continue;

			var id = part.Substring( 0, i ).Trim();
			if ( !int.TryParse( part[(i + 1)..], out var c ) || c <= 0 )
				continue;

			var norm = GameItemCatalog.NormalizeResourceId( id );
			if ( string.IsNullOrEmpty( norm ) )
				continue;

			// Parts that normalize to the same id add up, so "a=1|a=2" decodes to a count of 3.
			d[norm] = d.TryGetValue( norm, out var x ) ? x + c : c;
		}

		return d;
	}
}

/*
 * Holds JSON that failed to deserialize as an expected type; converting it to Type always throws.
 */
using System;
using System.Text.Json.Nodes;

namespace Facepunch.ActionGraphs;

internal record InvalidValue( Type ExpectedType, JsonNode Source,
	Exception Exception = null )
{
	public static implicit operator Type( InvalidValue value )
	{
		// Rethrows the stored exception if any, otherwise builds one naming the type and JSON.
		throw value.Exception ??
			new Exception(
				$"Unable to deserialize {value.ExpectedType}: {value.Source}" );
	}
}

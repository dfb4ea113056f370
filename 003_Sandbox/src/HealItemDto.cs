/*
 * JSON shapes for heal item data: a root object holding an items list, where each entry ties a
 * resource id to its heal values, with property names matching the JSON keys exactly.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Sandbox;

internal sealed class HealItemFileDto
{
	[JsonPropertyName( "items" )]
	public List<HealItemDto> Items { get; set; }
}

internal sealed class HealItemDto
{
	[JsonPropertyName( "resourceId" )]
	public string ResourceId { get; set; }

	[JsonPropertyName( "healType" )]
	public string HealType { get; set; }

	[JsonPropertyName( "healAmount" )]
	public float HealAmount { get; set; }

	[JsonPropertyName( "healPerSecond" )]
	public float HealPerSecond { get; set; }

	[JsonPropertyName( "durationSeconds" )]
	public float DurationSeconds { get; set; }
}

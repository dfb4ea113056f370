/*
 * Empty marker component; the only data it carries is its GameObject's position.
 */
using Sandbox;

[Title( "Spawn Point" ),
	Description( "Marks a world position as a player spawn point. " +
				 "Add to any GameObject and reference it in GameManager.SpawnPoints." )]
public sealed class SpawnPoint : Component
{
}

/*
 * Byte-sized NPC alertness states, numbered so that a higher value means more alert.
 */
using Sandbox;

public enum NpcAiMood : byte
{
	[Description( "Patrouille / errance." )]
	Idle = 0,
	[Description( "Poursuite d'une dernière position ou info de faction sans vue directe." )]
	Searching = 1,
	[Description( "Voit le joueur ou est en combat actif." )]
	Alert = 2
}

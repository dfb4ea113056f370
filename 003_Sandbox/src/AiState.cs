/*
 * Defines the four AI alert states, patrol, suspect, search and combat, each carrying a French
 * Description attribute text.
 */
using System.ComponentModel;

public enum AiState
{
	[Description("Errance / patrouille, aucune menace détectée.")]
	Patrol,
	[Description("Bruit ou aperçu partiel : enquête avant de déclencher le combat.")]
	Suspect,
	[Description("Menace perdue de vue : recherche vers la dernière position connue.")]
	Search,
	[Description("Combat actif : cible en vue ou mémoire fraîche.")]
	Combat,
}

/*
 * Runs one combat-FSM tick against a target. The subclass hooks decide awareness and engagement.
 * Losing sight then chooses between personal memory and faction knowledge, and the result updates
 * the state. Finally the current state picks the returned movement wish.
 */
namespace TheFirstSpark.AI;

public abstract partial class NpcBrainBase
{
	/// <summary>Un tick de FSM face à une cible : perception, mémoire, hivemind, puis wish de l’état courant.</summary>
	private Vector3 RunCombatFsm( GameObject target, Faction myFaction )
	{
		var dist = (target.WorldPosition - WorldPosition).Length;
		UpdatePersonalAwareness( target, dist, out var isAware );
		var engaging = IsEngaging( target, dist, isAware );

		if ( engaging )
		{
			// Engaging refreshes personal memory and shares the position with the faction, which
			// feeds other members' hive chase.
			LastSeenEnemyPos = target.WorldPosition;
			SinceCombatSight = 0f;
			HadCombatSight = true;
			State = AiState.Combat;
			FactionPlayerKnowledge.Report( myFaction, LastSeenEnemyPos );
		}

		// Hors vue : la mémoire personnelle d'abord, puis l'info de la faction (si assez proche et déjà en alerte).
		var memoryChase = !engaging && HadCombatSight && SinceCombatSight < MemorySeconds
			&& dist <= GetMemoryRadius( dist, isAware, engaging );
		// This runs even while engaging, because huntPos and factionKnows also go to
		// ResolveSearchFocus.
		var factionKnows = FactionPlayerKnowledge.TryGet( myFaction, FactionKnowledgeMaxAge, out var huntPos );
		// A radius or maximum distance of zero or less turns that check off.
		var hiveChase = !engaging && !memoryChase && factionKnows
			&& (HivePullsFromPatrol || State != AiState.Patrol)
			&& (HiveReactRadius <= 0f || (huntPos - WorldPosition).Length <= HiveReactRadius)
			&& (FactionChaseMaxDistance <= 0f || dist <= FactionChaseMaxDistance);

		// Losing sight during Combat always enters Search. Patrol switches to Search only through
		// a hive chase or a sound alert. Search clears aggro once SearchDuration has passed.
		if ( !engaging && (State == AiState.Combat
			|| State == AiState.Patrol && (hiveChase || IsSoundAlert( target, dist, isAware, engaging ))) )
			EnterSearch();
		else if ( State == AiState.Search && _sinceEnteredSearch > SearchDuration )
			ClearAggro();

		switch ( State )
		{
			// Only Combat performs the attack action. Suspect shares the search wish, and any
			// other state patrols.
			case AiState.Combat:
				OnCombatAction( target, dist, myFaction );
				return BuildCombatWish( target, dist, myFaction );
			case AiState.Search:
			case AiState.Suspect:
				return BuildSearchWish( target, dist, myFaction,
					ResolveSearchFocus( target, factionKnows, huntPos, memoryChase, hiveChase ) );
			default:
				return BuildPatrolWish();
		}
	}
}

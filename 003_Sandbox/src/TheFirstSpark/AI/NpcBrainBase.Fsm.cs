namespace TheFirstSpark.AI;

public abstract partial class NpcBrainBase
{
	/// <summary>Un tick de FSM face à une cible : perception, mémoire, hivemind, puis wish de l’état courant.</summary>
	private Vector3 RunCombatFsm( GameObject target, Faction myFaction ) => throw new NotImplementedException();
}

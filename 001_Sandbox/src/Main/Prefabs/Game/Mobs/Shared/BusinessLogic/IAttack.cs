/*
 * Attack contract that takes either a single GameObject target or any enumerable sequence of
 * targets.
 */
using System.Collections.Generic;

namespace Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic
{
    public interface IAttack
    {
        void attack(GameObject objectAttack);
        void attackList(IEnumerable<GameObject> objectAttacks);
    }
}

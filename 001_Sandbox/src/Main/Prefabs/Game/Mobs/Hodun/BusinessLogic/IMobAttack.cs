/*
 * Contract for a mob to attack one target passed as a GameObject.
 */
namespace Sandbox.Main.Prefabs.Game.Mobs.Hodun.BusinessLogic
{
    public interface IMobAttack
    {
        void attack(GameObject objectAttack);
    }
}

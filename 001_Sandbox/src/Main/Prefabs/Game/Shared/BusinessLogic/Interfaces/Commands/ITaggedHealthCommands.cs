/*
 * Contract for applying float damage to health chosen by a string tag, which returns a bool.
 */
namespace Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Interfaces.Commands
{
    public interface ITaggedHealthCommands
    {
        bool damageByTag( string tag , float damage );
    }
}

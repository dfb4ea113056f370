/*
 * Applies a fixed damage to every living Health on scene objects carrying a tag, returning true if
 * at least one was hit; a blank tag or non-positive damage does nothing.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Interfaces.Commands;

namespace Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

[Title("Tagged Health Damage")]
[Category("Health")]
public sealed class TaggedHealthDamager : Component, ITaggedHealthCommands
{
    public bool damageByTag(string tag, float damage)
    {
        if (string.IsNullOrWhiteSpace(tag) || damage <= 0f)
            return false;

        bool damaged = false;

        foreach (GameObject gameObject in Scene.FindAllWithTag(tag))
        {
            if (gameObject is null || !gameObject.IsValid())
                continue;

            // Only the first Health in the object or its descendants is used.
            Health? health = gameObject.Components.Get<Health>(FindMode.EverythingInSelfAndDescendants);
            if (health is null || health.IsDead)
                continue;

            health.damage(damage);
            damaged = true;
        }

        return damaged;
    }
}

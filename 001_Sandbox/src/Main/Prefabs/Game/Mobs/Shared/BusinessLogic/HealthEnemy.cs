/*
 * Handles an enemy's death. death hands a DeathAttribute-tagged WrappedMethod to
 * EventSystem.onEventCall, and its Resume body does the work once. It awards PointsDeathForHero to
 * the first player that has an IHeroPoints and may spawn a cocoon clone at the enemy's position
 * and rotation. It then notifies death listeners. Cocoon odds and buffs come from the first
 * MobSpawner in the scene. The GameObject is destroyed here only when no MobVisualState exists on
 * it or its descendants.
 */
using System.Linq;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces;
using Sandbox.Main.Prefabs.Game.Mobs.Cocoon.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Spawner.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events.EventAttributes;

namespace Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;

public class HealthEnemy : Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Health
{
    [Property] public int PointsDeathForEnemies { get; set; }

    [Property] public int PointsDeathForHero { get; set; }

    [Property] public GameObject? CocoonPrefab { get; set; }

    [Death]
    protected override void death()
    {
        EventSystem.onEventCall(new WrappedMethod
        {
            Object = this,
            Attributes = [new DeathAttribute()],
            Resume = () =>
            {
                // Repeated death calls, or a call after the object became invalid, do nothing.
                if (isDead || !GameObject.IsValid())
                {
                    return;
                }

                // The flag is set before the side effects, so any death call made while they run
                // stops at the guard above.
                isDead = true;
                awardPointsToHero();
                spawnCocoon();
                notifyDied();

                if (!hasMobVisualState())
                {
                    destroyAfterDeath();
                }
            }
        });
    }

    private bool hasMobVisualState()
    {
        return Components.Get<MobVisualState>(FindMode.EverythingInSelfAndDescendants) != null;
    }

    private void awardPointsToHero()
    {
        foreach (var player in Scene.FindAllWithTag("player"))
        {
            var heroPoints = player.Components.Get<IHeroPoints>(FindMode.EverythingInSelfAndDescendants);
            if (heroPoints != null)
            {
                heroPoints.addPoints(PointsDeathForHero);
                // Only the first player found with IHeroPoints gets the points, even if several
                // match.
                break;
            }
        }
    }

    private void spawnCocoon()
    {
        // The roll runs before any cloning, so a failed roll creates nothing.
        if (!rollCocoonSpawn())
        {
            return;
        }

        var cocoonObject = createCocoonObject();

        if (cocoonObject is null)
        {
            return;
        }

        cocoonObject.WorldPosition = GameObject.WorldPosition;
        cocoonObject.WorldRotation = GameObject.WorldRotation;

        var cocoon = cocoonObject.Components.Get<Cocoon.BusinessLogic.Cocoon>(FindMode.EverythingInSelfAndDescendants);

        if (cocoon is null)
        {
            return;
        }

        cocoon.setup(PointsDeathForEnemies);
        applyCocoonBuffs(cocoonObject, cocoon);

        // The clone starts disabled so setup and buffs are applied before it is switched on here;
        // each early return above leaves it disabled.
        cocoonObject.Enabled = true;
    }

    private void applyCocoonBuffs(GameObject cocoonObject, Cocoon.BusinessLogic.Cocoon cocoon)
    {
        var spawner = Scene.GetAllComponents<MobSpawner>().FirstOrDefault();

        if (spawner is null)
        {
            return;
        }

        // A multiplier of exactly 1 is skipped as a no-op; 1.5, for example, goes to
        // scaleMaxHealth if a HealthCocoon exists.
        if (spawner.CocoonHealthMultiplier != 1f)
        {
            cocoonObject.Components.Get<HealthCocoon>(FindMode.EverythingInSelfAndDescendants)?.scaleMaxHealth(spawner.CocoonHealthMultiplier);
        }

        // A bonus of 2 raises ClicksRequired by 2; zero or negative bonuses are ignored.
        if (spawner.CocoonClicksBonus > 0)
        {
            cocoon.ClicksRequired += spawner.CocoonClicksBonus;
        }
    }

    private GameObject? createCocoonObject()
    {
        // Returns null for an unset or invalid prefab; spawnCocoon then skips the cocoon.
        if (CocoonPrefab is null || !CocoonPrefab.IsValid())
        {
            return null;
        }

        var config = new CloneConfig()
        {
            StartEnabled = false
        };

        return CocoonPrefab.Clone(in config);
    }

    private bool rollCocoonSpawn()
    {
        var spawner = Scene.GetAllComponents<MobSpawner>().FirstOrDefault();

        // The spawner decides when one exists; without a spawner the random draw decides.
        return spawner?.rollCocoonSpawnOnEnemyKill() ?? Sandbox.Game.Random.Float(0f, 1f) < 1f;
    }
}

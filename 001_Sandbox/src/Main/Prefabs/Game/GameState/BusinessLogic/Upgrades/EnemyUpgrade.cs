/*
 * Shared base for enemy buffs that the player levels up. apply checks CanUpgrade, runs the
 * subclass effect and only then raises the private level counter, the only place it changes.
 * Subclasses describe their numbers through statsForLevel, and StatLines and NextLevelPreview turn
 * those into display text.
 */
using Sandbox.Main.Prefabs.Game.Mobs.Spawner.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using System.Collections.Generic;
using System.Linq;

namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Upgrades;

/// <summary>
/// Base class for post-wave upgrades that buff enemy stats/spawning.
/// </summary>
public abstract class EnemyUpgrade : Component, IEnemyUpgrade {
    [Property] public int MaxLevel { get; set; } = 5;

    [Property, Title("Unlock At Enemy Scale Level"), DefaultValue(1)]
    public int UnlockScaleLevel { get; set; } = 1;

    public void apply() {
        // CanUpgrade is virtual, so subclass gates such as mob unlocking also block apply.
        if (!CanUpgrade) {
            return;
        }

        applyEffect();
        level++;
    }

    protected abstract void applyEffect();

    protected MobSpawner findSpawner() {
        return Scene.GetAllComponents<MobSpawner>().FirstOrDefault();
    }

    protected EnemyPoints findEnemyPoints() {
        return Scene.GetAllComponents<EnemyPoints>().FirstOrDefault();
    }

    protected virtual IReadOnlyList<UpgradeStat> statsForLevel(int statLevel) {
        return emptyStats;
    }

    public virtual string Emoji => "💀";
    public abstract string UpgradeName { get; }
    public abstract string Title { get; }
    public abstract string Description { get; }

    public IReadOnlyList<string> StatLines {
        get {
            var lines = new List<string>();
            foreach (var stat in statsForLevel(Level)) {
                lines.Add($"{stat.Label}: {stat.Value}");
            }

            return lines;
        }
    }

    public IReadOnlyList<string> NextLevelPreview {
        get {
            // Rows are paired by index and the loop stops at the shorter list, so an upgrade
            // returning emptyStats shows no preview. Unchanged values appear once; changed ones
            // appear as old → new.
            var current = statsForLevel(Level);
            var next = statsForLevel(Level + 1);
            var lines = new List<string>();

            for (var i = 0; i < current.Count && i < next.Count; i++) {
                if (current[i].Value == next[i].Value) {
                    lines.Add($"{current[i].Label}: {next[i].Value}");
                    continue;
                }

                lines.Add($"{current[i].Label}: {current[i].Value} → {next[i].Value}");
            }

            return lines;
        }
    }

    public int Level => level;


    /// <summary>
    /// With MaxLevel 5, apply succeeds at levels 0 to 4, so five times.
    /// </summary>
    public virtual bool CanUpgrade => level < MaxLevel;

    private int level;
    protected static readonly List<UpgradeStat> emptyStats = new();
}

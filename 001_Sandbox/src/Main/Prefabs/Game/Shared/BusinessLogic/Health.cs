/*
 * Holds a GameObject's hit points, which OnStart fills to MaxHealth. damage and death pass their
 * real work to EventSystem.onEventCall as Resume callbacks; a killing blow marks the object dead,
 * raises onDied, then destroys it.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events.EventAttributes;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

public class Health : Component, IHealthData, Component.IUpdateSubscriber
{
    [Property, DefaultValue(100f)]
    public float MaxHealth { get; set; } = 100f;

    /// <summary>
    /// Zero until OnStart, so any non-negative damage before then triggers death.
    /// </summary>
    protected float currentHealth;
    protected bool isDead;
    protected GameObject? lastAttacker;

    public float CurrentHealth => currentHealth;
    public bool IsDead => isDead;
    public GameObject? LastAttacker => lastAttacker;

    public event Action? onDied;

    protected virtual void destroyAfterDeath()
    {
        GameObject.Destroy();
    }

    protected override void OnStart()
    {
        initHealth();
    }

    protected override void OnUpdate()
    {
    }
    
    /// <summary>
    /// Records the attacker even when the object is already dead.
    /// </summary>
    public virtual void damage(float damageValue, GameObject attacker)
    {
        lastAttacker = attacker;
        damage(damageValue);
    }

    [Damage]
    public virtual void damage(float damageValue)
    {
        // Health changes only when EventSystem runs Resume, and isDead is checked at that moment,
        // not at call time.
        EventSystem.onEventCall(new WrappedMethod
        {
            Object = this,
            Attributes = [new DamageAttribute()],
            Resume = () =>
            {
                if (isDead)
                    return;

                currentHealth -= damageValue;

                if (currentHealth <= 0)
                    death();
            }
        }, damageValue);
    }

    public void heal(float healValue)
    {
        if (isDead || healValue <= 0)
            return;
        
        // With 90 of 100, heal(30) gives 100.
        currentHealth = MathF.Min(currentHealth + healValue, MaxHealth);
    }

    public void increaseMaxHealth(float extraMaxHealth)
    {
        if (extraMaxHealth <= 0f)
            return;

        // Missing health is kept: 40/100 plus 50 becomes 90/150.
        MaxHealth += extraMaxHealth;
        currentHealth += extraMaxHealth;
    }

    public void scaleMaxHealth(float factor)
    {
        if (factor <= 0f)
            return;

        // Scales both in proportion: 40/100 at factor 1.5 becomes 60/150.
        MaxHealth *= factor;
        currentHealth *= factor;
    }

    [Death]
    protected virtual void death()
    {
        EventSystem.onEventCall(new WrappedMethod
        {
            Object = this,
            Attributes = [new DeathAttribute()],
            Resume = () =>
            {
                // Also skips an object that is already destroyed.
                if (isDead || !GameObject.IsValid())
                    return;

                // Set before onDied fires, so damage reached from a handler returns early instead
                // of dying twice.
                isDead = true;
                notifyDied();
                destroyAfterDeath();
            }
        });
    }

    protected void notifyDied()
    {
        onDied?.Invoke();
    }

    void initHealth()
    {
        currentHealth = MaxHealth;
    }
}

using Sandbox;

/// <summary>Interface for entities that accept damage.</summary>
public interface IDamageable
{
	/// <summary>Appliqué uniquement côté host en multijoueur.</summary>
	void ApplyDamage( float amount, GameObject attacker );

	bool IsAlive { get; }
}

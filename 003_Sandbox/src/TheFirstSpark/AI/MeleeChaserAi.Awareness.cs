namespace TheFirstSpark.AI;

public partial class MeleeChaserAi
{
	/// <summary>Vue frontale (cône) ou, plus près, LOS de flanc dans toutes les directions.</summary>
	protected override void UpdatePersonalAwareness( GameObject target, float dist, out bool isAware )
	{
		isAware = Perception.CanSee( Scene, WorldPosition, WorldRotation.Forward, GameObject, target.WorldPosition,
				DetectionRange, ViewHalfAngle, targetRoot: target )
			|| Perception.CanSeeIgnoringFacing( Scene, WorldPosition, GameObject, target.WorldPosition, FlankSenseRange,
				losEndRadius: FlankLosRadius, targetRoot: target );
	}

	protected override float GetMemoryRadius( float dist, bool isAware, bool engaging ) => DetectionRange * MemoryRangeMultiplier;

	/// <summary>Morsure / coup au contact, au plus une fois par <see cref="MeleeCooldownSeconds"/>.</summary>
	protected override void OnCombatAction( GameObject target, float dist, Faction myFaction )
	{
		if ( dist > MeleeRange || _sinceMelee < MeleeCooldownSeconds ) return;
		var health = target.Components.Get<HealthComponent>( FindMode.InSelfAndDescendants );
		if ( health == null || !health.IsAlive ) return;

		_sinceMelee = 0f;
		health.ApplyDamage( MeleeDamage, GameObject );
	}
}

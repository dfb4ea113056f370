/// <summary>Trigger enfant du feu de camp : dépose les <see cref="WorldPickup"/> dans <see cref="CampfireBuildable"/>.</summary>
[Title( "Campfire Deposit Volume" )]
public sealed class CampfireDepositVolume : Component, Component.ITriggerListener
{
	public void OnTriggerEnter( Collider other )
	{
		var b = GameObject.Parent?.Components.Get<CampfireBuildable>();
		if ( b == null || !b.IsValid )
			return;
		b.HostNotifyPickupDeposit( other?.GameObject );
	}

	public void OnTriggerExit( Collider other )
	{
	}
}

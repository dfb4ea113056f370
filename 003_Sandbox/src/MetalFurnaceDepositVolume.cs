/// <summary>
/// Whenever any collider enters this trigger, it looks up a MetalFurnaceBuildable on the parent
/// GameObject and passes the entering collider's GameObject to HostNotifyPickupDeposit; it does
/// nothing if none is found or it is invalid, and ignores exits.
/// </summary>
[Title( "Metal Furnace Deposit Volume" )]
[Description( "Trigger enfant du four : dépose les <span style=\"color: #4EC9B0;\">WorldPickup</span> dans <span style=\"color: #4EC9B0;\">MetalFurnaceBuildable</span>." )]
public sealed class MetalFurnaceDepositVolume : Component, Component.ITriggerListener
{
	public void OnTriggerEnter( Collider other )
	{
		var m = GameObject.Parent?.Components.Get<MetalFurnaceBuildable>();
		if ( m == null || !m.IsValid )
			return;
		m.HostNotifyPickupDeposit( other?.GameObject );
	}
	public void OnTriggerExit( Collider other ) { }
}

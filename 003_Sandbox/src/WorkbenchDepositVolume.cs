using Sandbox;

/// <summary>
/// Volume trigger enfant de l'établi : transfère les <see cref="WorldPickup"/> au <see cref="WorkbenchBuildable"/> parent.
/// </summary>
[Title("Workbench Deposit Volume")]
[Description( "Volume trigger enfant de l'établi : transfère les <span style=\"color: #4EC9B0;\">WorldPickup</span> au <span style=\"color: #4EC9B0;\">WorkbenchBuildable</span> parent." )]
public sealed class WorkbenchDepositVolume : Component, Component.ITriggerListener
{
	public void OnTriggerEnter( Collider other )
	{
		var bench = GameObject.Parent?.Components.Get<WorkbenchBuildable>( false );
		if ( bench is null || !bench.IsValid )
			return;

		bench.HostNotifyPickupDeposit( other?.GameObject );
	}

	public void OnTriggerExit( Collider other )
	{
	}
}

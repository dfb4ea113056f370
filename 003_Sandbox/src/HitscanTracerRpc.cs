using Sandbox;

/// <summary>Réplique les tracers hitscan sur tous les clients (même effet que le joueur).</summary>
public static class HitscanTracerRpc
{
	[Rpc.Broadcast( NetFlags.Reliable )]
	public static void PushTracers( Vector3[] starts, Vector3[] ends )
	{
		HitscanTracerVisual.Append( starts, ends );
	}
}

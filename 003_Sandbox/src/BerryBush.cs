/*
 * Lets a player pick berries from a bush once, dropping one to three berry pickups scattered on
 * the ground, and turns the bush into a fiber drop when its health runs out. A networked client
 * sends its pick request to the host by RPC. The host checks the distance, spawns the pickups and
 * sets the synced BerriesPicked flag, which hides the "berrys" child visual on every peer. A
 * shared helper raycasts each spawn point down onto the ground. The fiber loot component polls
 * health on the host each fixed step and destroys the bush after dropping one stack.
 */
using System;
using Sandbox;

[Description( "Buisson à baies : interaction host pour faire tomber 1–3 baies au sol une fois ; destruction donne des fibres." )]
public sealed class BerryBush : InteractableBase
{
	/// <summary>
	/// Largest distance between the picking pawn and the bush that the host accepts for a pick.
	/// </summary>
	[Property]
	[DefaultValue( 200f )]
	public float HostPickMaxDistance { get; set; } = 200f;

	/// <summary>Jitter radius per berry pickup.</summary>
	[Property]
	[DefaultValue( 28f )]
	[Description( "Rayon horizontal pour disperser chaque pickup de baie." )]
	public float BerryDropScatterRadius { get; set; } = 28f;

	/// <summary>
	/// Host-owned flag replicated to clients; once it is true the bush can't be picked again and
	/// its berry visual is hidden.
	/// </summary>
	[Sync( SyncFlags.FromHost )]
	[Change( nameof( OnBerriesPickedChanged ) )]
	public bool BerriesPicked
	{
		get => _berriesPicked;
		// Stores the value and refreshes the visual directly, but only when the value actually
		// changes, so a host-side assignment updates the bush right away.
		set { var old = _berriesPicked; _berriesPicked = value; if ( old != value ) OnBerriesPickedChanged( old, value ); }
	}

	private bool _berriesPicked;

	/// <summary>
	/// Cached "berrys" child; it is looked up again whenever the cached reference is no longer
	/// valid.
	/// </summary>
	private GameObject _berrysVisualGo;

	public override string InteractLabel => BerriesPicked ? "" : "Cueillir";

	public override bool CanInteract( GameObject interactor )
	{
		return base.CanInteract( interactor ) && !BerriesPicked;
	}

	protected override void OnStart()
	{
		base.OnStart();
		_berrysVisualGo = FindDescendantByName( GameObject, "berrys" );
		UpdateBerrysVisualEnabled();
	}

	private void OnBerriesPickedChanged( bool oldValue, bool newValue )
	{
		UpdateBerrysVisualEnabled();
	}

	/// <summary>
	/// Looks the child up again if it was destroyed or never found, then shows the berries only
	/// while they are unpicked; does nothing if the bush has no such child.
	/// </summary>
	private void UpdateBerrysVisualEnabled()
	{
		if ( _berrysVisualGo is not { IsValid: true } )
			_berrysVisualGo = FindDescendantByName( GameObject, "berrys" );
		if ( _berrysVisualGo is { IsValid: true } )
			_berrysVisualGo.Enabled = !BerriesPicked;
	}

	/// <summary>
	/// Depth-first search through all descendants; returns the first child whose name equals <paramref name="name"/>.
	/// </summary>
	private static GameObject FindDescendantByName( GameObject root, string name )
	{
		if ( root is not { IsValid: true } || string.IsNullOrEmpty( name ) )
			return null;

		foreach ( var child in root.Children )
		{
			if ( child is not { IsValid: true } )
				continue;
			// A child's own name is tested before its subtree, and its whole subtree before the
			// next sibling, so a deep match under an earlier child wins over a direct later child.
			if ( child.Name == name )
				return child;
			var hit = FindDescendantByName( child, name );
			if ( hit != null )
				return hit;
		}

		return null;
	}

	public override void Interact( GameObject interactor )
	{
		// Also stops a client that already sees the synced flag from sending a pointless RPC.
		if ( interactor == null || BerriesPicked )
			return;

		// A networked client can't spawn pickups itself, so it asks the host; offline play and the
		// host go straight to HostPick.
		if ( Networking.IsActive && !Networking.IsHost )
		{
			RpcHostAttemptPick();
			return;
		}

		HostPick( interactor );
	}

	[Rpc.Host]
	private void RpcHostAttemptPick()
	{
		if ( !Networking.IsHost )
			return;

		// The pawn is found from the connection that sent the RPC, so no interactor is passed over
		// the network.
		var conn = Rpc.Caller;
		if ( conn is null )
			return;

		var pc = ScenePlayerRegistry.FindByOwner( GameObject.Scene, conn );
		if ( pc is null )
			return;

		HostPick( pc.GameObject );
	}

	private void HostPick( GameObject interactor )
	{
		// Repeats the flag check on the host, so two near-simultaneous requests give only one
		// drop.
		if ( !GameNetworkAuthority.IsOfflineOrHost || BerriesPicked )
			return;

		var pawn = interactor?.Components.Get<PlayerController>();
		if ( pawn == null )
			return;

		// Full 3D distance between origins; with the 200 default, a pawn 150 units away passes and
		// one 250 away fails.
		if ( (pawn.WorldPosition - WorldPosition).Length > HostPickMaxDistance )
			return;

		// The upper bound is exclusive, giving 1, 2 or 3 berries.
		int count = Random.Shared.Next( 1, 4 );
		var sc = Scene;
		Vector3 baseP = WorldPosition;
		// A negative radius clamps to 0, which drops every berry straight above the bush's origin.
		float scatter = MathF.Max( 0f, BerryDropScatterRadius );

		for ( int i = 0; i < count; i++ )
		{
			// Each pickup gets a fresh one-berry item; if the resource can't be built, that berry
			// is skipped and the others still spawn.
			var berryItem = InventoryItem.FromResource( "berry", 1 );
			if ( berryItem == null )
				continue;

			// Random angle and radius inside the scatter disc; for example, angle π/2 with dist 14
			// gives offset (0, 14, 0).
			float angle = Random.Shared.NextSingle() * MathF.PI * 2f;
			float dist = scatter > 0.01f
				? Random.Shared.NextSingle() * scatter
				: 0f;
			var offset = new Vector3( MathF.Cos( angle ) * dist, MathF.Sin( angle ) * dist, 0f );
			var around = BerryBushDropHelper.SnapSpawnToGround( sc, baseP + offset + Vector3.Up * 12f );
			var rot = Rotation.FromYaw( Random.Shared.NextSingle() * 360f );
			// Random vectors handed to the spawner: horizontal parts within ±28 and upward 0–18,
			// then spin within ±1.4 on X and Y and ±0.9 on Z.
			var axisW = new Vector3(
				(Random.Shared.NextSingle() * 2f - 1f) * 28f,
				(Random.Shared.NextSingle() * 2f - 1f) * 28f,
				Random.Shared.NextSingle() * 18f );
			var angW = new Vector3(
				(Random.Shared.NextSingle() * 2f - 1f) * 1.4f,
				(Random.Shared.NextSingle() * 2f - 1f) * 1.4f,
				(Random.Shared.NextSingle() * 2f - 1f) * 0.9f );
			WorldPickupSpawner.SpawnAt( sc, around, rot, berryItem, axisW, angW );
		}

		// Set only after spawning; the setter hides the berry visual and sync pushes the flag to
		// clients.
		BerriesPicked = true;
	}
}

/// <summary>
/// Shared raycast down for bush pickup spawns (fibres, berries). Physics pickups snap to terrain / ground.
/// </summary>
[Description( "Raycast sol commun baies / fibres." )]
internal static class BerryBushDropHelper
{
	/// <summary>
	/// Casts from 200 units above the guess and 1200 units down, reaching 1000 below it. For
	/// example, a guess at z=112 traces from 312 to -888, and ground hit at z=100 returns z=104.
	/// With no scene or no hit, the guess is returned raised by 4.
	/// </summary>
	internal static Vector3 SnapSpawnToGround( Scene sc, Vector3 approximate )
	{
		if ( sc == null )
			return approximate + Vector3.Up * 4f;

		const float traceUp = 200f;
		const float traceDown = 1200f;
		var start = approximate + Vector3.Up * traceUp;
		var tr = sc.Trace.Ray( new Ray( start, Vector3.Down ), traceDown ).Run();
		if ( !tr.Hit )
			return approximate + Vector3.Up * 4f;

		return tr.HitPosition + Vector3.Up * 4f;
	}
}

/// <summary>
/// On <see cref="HealthComponent"/> death: a fiber stack (4-5) then <see cref="GameObject.Destroy"/> on the bush (host is authoritative).
/// </summary>
[Description( "À la mort du buisson : une pile <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">fiber</code> (4–5), puis destruction du GO." )]
public sealed class BerryBushFiberLoot : Component
{
	[Property]
	public HealthComponent Health { get; set; }

	[Property]
	[DefaultValue( 25f )]
	public float SpawnScatterRadius { get; set; } = 25f;

	private bool _spawned;

	/// <summary>
	/// Falls back to a HealthComponent on the same object, then turns off its self-destroy so the
	/// death is handled here after the loot spawns.
	/// </summary>
	protected override void OnStart()
	{
		if ( Health is not { IsValid: true } )
			Health = Components.Get<HealthComponent>();
		if ( Health is { IsValid: true } )
			Health.DestroyOnDeath = false;
	}

	protected override void OnFixedUpdate()
	{
		// Runs only on the host or offline; _spawned keeps the drop to one stack even if the
		// object lingers until Destroy completes.
		if ( !GameNetworkAuthority.IsOfflineOrHost || _spawned )
			return;
		if ( Health is not { IsValid: true } )
			return;
		if ( Health.IsAlive )
			return;

		_spawned = true;
		// The upper bound is exclusive: 4 or 5 fibers in a single stack.
		int n = Random.Shared.Next( 4, 6 );
		var item = InventoryItem.FromResource( "fiber", n );
		// If the item can't be created, the bush is still destroyed, just without loot.
		if ( item != null )
		{
			Vector3 center = WorldPosition;
			float angle = Random.Shared.NextSingle() * MathF.PI * 2f;
			float scatter = MathF.Max( 0f, SpawnScatterRadius );
			float r = scatter > 0.01f
				? Random.Shared.NextSingle() * scatter
				: 0f;
			var offset = new Vector3( MathF.Cos( angle ) * r, MathF.Sin( angle ) * r, 0f );
			var around = BerryBushDropHelper.SnapSpawnToGround( Scene, center + offset + Vector3.Up * 12f );
			var rot = Rotation.FromYaw( Random.Shared.NextSingle() * 360f );
			var axisW = new Vector3(
				(Random.Shared.NextSingle() * 2f - 1f) * 28f,
				(Random.Shared.NextSingle() * 2f - 1f) * 28f,
				Random.Shared.NextSingle() * 18f );
			var angW = new Vector3(
				(Random.Shared.NextSingle() * 2f - 1f) * 1.4f,
				(Random.Shared.NextSingle() * 2f - 1f) * 1.4f,
				(Random.Shared.NextSingle() * 2f - 1f) * 0.9f );
			WorldPickupSpawner.SpawnAt( Scene, around, rot, item, axisW, angW );
		}

		GameObject.Destroy();
	}
}

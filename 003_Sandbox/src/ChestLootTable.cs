using System.Collections.Generic;
using Sandbox;

/// <summary>
/// Table de loot d’un coffre du monde : au démarrage (host), les lignes <see cref="Entries"/> sont tirées par
/// <see cref="LootTableRoller"/> dans le <see cref="WagonChestBuildable"/> du même objet. Désactivée pour les coffres
/// posés par un joueur.
/// </summary>
[Title( "Chest Loot Table" )]
public sealed class ChestLootTable : Component
{
	[Property] public List<ChestLootRollEntry> Entries { get; set; } = new();

	protected override void OnStart()
	{
		var chest = Components.Get<WagonChestBuildable>( true );
		if ( GameNetworkAuthority.IsOfflineOrHost && chest is not null )
			chest.HostFillEmptySlots( LootTableRoller.RollLootStacks( Entries ) );
	}

	/// <summary>Coffre construit par un joueur : pas de loot.</summary>
	public static void DisableForPlayerPlacedChest( GameObject chestRoot )
	{
		var table = chestRoot?.Components.Get<ChestLootTable>( true );
		if ( table is not null )
			table.Enabled = false;
	}
}

using Sandbox;

/// <summary>
/// Helper centralisé pour les composants HUD : détection du joueur local.
/// </summary>
public static class HUDHelper
{
	/// <summary>True quand l'inventaire est ouvert. HUDWeaponName se cache dans ce cas.</summary>
	public static bool IsInventoryVisible { get; set; }

	/// <summary>Menu Échap interne ouvert : le gameplay local doit ignorer les entrées (sans mettre le jeu en pause).</summary>
	public static bool IsEscapeMenuOpen { get; set; }

	/// <summary>Encyclopédie HUD ouverte (touche rebindable <code>Encyclopedia</code>).</summary>
	public static bool IsEncyclopediaOpen { get; set; }

	/// <summary>Vrai si un panneau plein écran bloque le gameplay (échap, encyclopédie, …).</summary>
	public static bool IsAnyModalUiOpen => IsEscapeMenuOpen || IsEncyclopediaOpen;

	static bool _suppressEscapeMenuOnce;

	/// <summary>Appelé quand un autre panneau consomme Échap (inventaire, focus interactif, etc.).</summary>
	public static void NotifyEscapeConsumedByOtherUi()
	{
		_suppressEscapeMenuOnce = true;
	}

	/// <summary>
	/// Si un autre UI a demandé à ignorer l’ouverture du menu Échap pour cette pression, consomme le signal
	/// et retourne <code>true</code>.
	/// </summary>
	public static bool ConsumeEscapeMenuSuppression()
	{
		if ( !_suppressEscapeMenuOnce )
			return false;

		_suppressEscapeMenuOnce = false;
		return true;
	}

	public enum HudInventoryEquipmentMode
	{
		Both,
		InventoryOnly,
		EquipmentOnly
	}

	static bool _hudInventoryOpenRequested;
	static bool _hudInventoryCloseRequested;

	/// <summary>Mode d'affichage du panneau (grille sac / colonne armes).</summary>
	public static HudInventoryEquipmentMode InventoryEquipmentPanelMode { get; set; } = HudInventoryEquipmentMode.Both;

	/// <summary>
	/// Ouvre le panneau HUD sur l'onglet inventaire avec le mode donné (sans simuler la touche).
	/// </summary>
	public static void OpenInventoryPanel( HudInventoryEquipmentMode mode = HudInventoryEquipmentMode.Both )
	{
		InventoryEquipmentPanelMode = mode;
		_hudInventoryOpenRequested = true;
	}

	/// <summary>Utilisé par <code>HUDInventory</code> : consomme une demande d'ouverture.</summary>
	public static bool ConsumeHudInventoryOpenRequest()
	{
		if ( !_hudInventoryOpenRequested )
			return false;
		_hudInventoryOpenRequested = false;
		return true;
	}

	/// <summary>Ferme le panneau inventaire HUD (consommé par <code>HUDInventory</code>).</summary>
	public static void RequestCloseInventoryPanel()
	{
		_hudInventoryCloseRequested = true;
	}

	public static bool ConsumeHudInventoryCloseRequest()
	{
		if ( !_hudInventoryCloseRequested )
			return false;
		_hudInventoryCloseRequested = false;
		return true;
	}

	/// <summary>Coffre actuellement affiché dans le HUD transfert (null = fermé).</summary>
	public static WagonChestBuildable ActiveChestForUi { get; private set; }

	public static bool IsChestStorageUiOpen => ActiveChestForUi is { IsValid: true };

	public static void OpenChestStorageUi( WagonChestBuildable chest )
	{
		if ( chest == null || !chest.IsValid )
			return;
		CloseWorkbenchStorageUi();
		if ( ActiveChestForUi == chest )
		{
			CloseChestStorageUi();
			return;
		}

		ActiveChestForUi = chest;
		InventoryPanelPreferRightDock = true;
		OpenInventoryPanel();
	}

	public static void CloseChestStorageUi()
	{
		var hadChest = ActiveChestForUi is { IsValid: true };
		ActiveChestForUi = null;
		if ( !hadChest )
			return;

		InventoryPanelPreferRightDock = false;
		RequestCloseInventoryPanel();
	}

	/// <summary>Établi actuellement affiché dans le HUD transfert (null = fermé).</summary>
	public static WorkbenchBuildable ActiveWorkbenchForUi { get; private set; }

	public static bool IsWorkbenchStorageUiOpen => ActiveWorkbenchForUi is { IsValid: true };

	public static void OpenWorkbenchStorageUi( WorkbenchBuildable bench )
	{
		if ( bench == null || !bench.IsValid )
			return;
		CloseChestStorageUi();
		if ( ActiveWorkbenchForUi == bench )
		{
			CloseWorkbenchStorageUi();
			return;
		}

		ActiveWorkbenchForUi = bench;
		InventoryPanelPreferRightDock = true;
		OpenInventoryPanel();
	}

	public static void CloseWorkbenchStorageUi()
	{
		var hadBench = ActiveWorkbenchForUi is { IsValid: true };
		ActiveWorkbenchForUi = null;
		if ( !hadBench )
			return;

		InventoryPanelPreferRightDock = false;
		RequestCloseInventoryPanel();
	}

	/// <summary>Réservoir du train pendant le mode levier : dépôt inventaire 3D + affichage monde (<code>TrainHoldFuelDisplay</code>).</summary>
	public static TrainFuelTank ActiveFuelTankForUi { get; private set; }

	public static bool IsTrainHoldUiOpen => ActiveFuelTankForUi is { IsValid: true };

	/// <summary>Quand vrai, le panneau <code>HUDInventory</code> s'aligne à droite (mode levier / soute).</summary>
	public static bool InventoryPanelPreferRightDock { get; private set; }

	public static void OpenTrainHoldUi( TrainFuelTank tank )
	{
		if ( tank == null || !tank.IsValid )
			return;
		CloseChestStorageUi();
		CloseWorkbenchStorageUi();
		ActiveFuelTankForUi = tank;
		InventoryPanelPreferRightDock = true;
	}

	public static void CloseTrainHoldUi()
	{
		ActiveFuelTankForUi = null;
		InventoryPanelPreferRightDock = false;
	}

	/// <summary>
	/// Retourne le joueur local (host ou client).
	/// Null si pas encore spawné.
	/// </summary>
	/// <param name="componentScene">Scène du composant appelant (optionnel, pour fallback client).</param>
	public static PlayerController GetLocalPlayer( Scene componentScene = null )
	{
		var lp = GameManager.LocalPlayer;
		if ( lp is { IsValid: true } )
			return lp;

		var scenes = new System.Collections.Generic.List<Scene>();

		// ActiveScene avant singleton : sinon un singleton "vide" peut bloquer la recherche
		if ( Game.ActiveScene != null )
			scenes.Add( Game.ActiveScene );

		// Scène du GameManager (changement de scène / multi-scènes)
		if ( GameManager.Instance != null && GameManager.Instance.Scene != null && !scenes.Contains( GameManager.Instance.Scene ) )
			scenes.Add( GameManager.Instance.Scene );

		// Scène du composant appelant (client : le GameObject est spawné côté serveur, parfois pas encore dans ActiveScene)
		if ( componentScene != null && !scenes.Contains( componentScene ) )
			scenes.Add( componentScene );

		foreach ( var scene in scenes )
		{
			var players = scene.GetAllComponents<PlayerController>();
			foreach ( var p in players )
			{
				// Joueur local quand le net est prêt ; fallback si Network.Owner pas encore propagé (UI au premier frame)
				var isLocal = Connection.Local != null
					? p.Network.Owner == Connection.Local
					: !p.IsProxy;

				if ( isLocal )
				{
					GameManager.SetLocalPlayerFromFallback( p );
					return p;
				}
			}
		}

		return null;
	}
}

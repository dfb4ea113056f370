using Sandbox.Network;

/// <summary>
/// Logique « host » : en multijoueur actif seulement le host simule ; hors connexion (éditeur, scène locale)
/// tout tourne en local.
/// </summary>
[Description( "Logique « host » : en multijoueur actif seulement le host simule ; hors connexion (éditeur, scène locale) tout tourne en local." )]
public static class GameNetworkAuthority
{
    /// <summary>Hors réseau actif, ou celui qui possède le GameManager / simule le réseau.</summary>
    public static bool IsOfflineOrHost => !Networking.IsActive || Networking.IsHost;
}

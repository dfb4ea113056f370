using System.Collections.Generic;
using Sandbox;

/// <summary>
/// Mémoire partagée par faction (host uniquement) : quand un NPC voit le joueur,
/// tous les membres de la même faction peuvent en bénéficier (hivemind limité).
/// La position n'est rééchantillonnée qu'à intervalle régulier pour éviter l'effet GPS.
/// </summary>
public static class FactionPlayerKnowledge
{
    private const float ResampleInterval = 0.35f;
    private const float ResampleMinMove = 64f;

    private struct Record
    {
        public Vector3 Position;
        public TimeSince Age;
        public TimeSince SinceResample;
    }

    private static readonly Dictionary<Faction, Record> Records = new();

    /// <summary>Un NPC de <paramref name="faction"/> voit le joueur en <paramref name="position"/> : l'info est rafraîchie,
    /// la position n'est reprise que toutes les <see cref="ResampleInterval"/> s et si le joueur a bougé d'au moins <see cref="ResampleMinMove"/>.</summary>
    public static void Report( Faction faction, Vector3 position )
    {
        if ( !Records.TryGetValue( faction, out var record )
            || record.SinceResample >= ResampleInterval && (position - record.Position).Length >= ResampleMinMove )
        {
            record.Position = position;
            record.SinceResample = 0f;
        }

        record.Age = 0f;
        Records[faction] = record;
    }

    /// <summary>Dernière position du joueur connue de la faction, si le rapport date de moins de <paramref name="maxAge"/> secondes.</summary>
    public static bool TryGet( Faction faction, float maxAge, out Vector3 position )
    {
        var known = Records.TryGetValue( faction, out var record ) && record.Age <= maxAge;
        position = known ? record.Position : default;
        return known;
    }
}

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
}

using System.Text.Json.Serialization;
using Sandbox;

/// <summary>
/// Données par espèce d'animal pour <see cref="AnimalAiController"/>.
/// À placer sur le même GameObject que le contrôleur.
/// </summary>
public sealed class AnimalSpeciesConfig : Component
{
    /// <summary>Si true, la créature attaque (utilisez <see cref="MeleeChaserAi"/> à la place pour les prédateurs).</summary>
    [Property] public bool Hostile { get; set; }

    /// <summary>Fuit quand un joueur est détecté.</summary>
    [Property] public bool FleeOnSeePlayer { get; set; } = true;

    // Vitesse de fuite (u/s).
    [Property] public float FleeSpeed { get; set; } = 220f;

    // Rayon d'errance autour de la position d'ancrage (u).
    [Property] public float WanderRadius { get; set; } = 280f;

    // Intervalle entre deux destinations d'errance (s).
    [Property] public float WanderIntervalSeconds { get; set; } = 2.8f;

    // Vitesse d'errance normale (u/s).
    [Property] public float WanderSpeed { get; set; } = 80f;

    // Distance de détection des joueurs (u).
    [Property] public float DetectionRange { get; set; } = 360f;

    // Demi-angle du cône de vision (degrés, 150 = grand angle).
    [Property] public float ViewHalfAngleDegrees { get; set; } = 150f;
}

/*
 * Watches the Hummer's strike data and spawns a HummerStrikeRingEffect on a new scene object
 * whenever the strike sequence changes. OnStart records the current sequence, so strikes made
 * before start produce no ring. If the sequence changes several times between frames, only one
 * ring appears, at the latest strike's position and radius.
 */
using Sandbox.Main.Prefabs.Game.Hummer.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Hummer.Visual.Effects;

[Title("Hummer Strike Ring Visual")]
[Category("Hummer")]
public sealed class HummerStrikeRingVisual : Component
{
    [RequireComponent]
    public global::Sandbox.Main.Prefabs.Game.Hummer.BusinessLogic.Hummer? Hummer { get; set; }

    [Property, Title("Длительность расширения"), Default( 0.15f )]
    public float ExpandDuration { get; set; } = 0.15f;

    [Property, Title("Длительность затухания"), Default( 0.25f )]
    public float FadeDuration { get; set; } = 0.25f;

    [Property, Title("Смещение по Z"), Default( 4f )]
    public float HeightOffset { get; set; } = 4f;

    protected override void OnStart()
    {
        // The Hummer serves as the strike data source; if it is null, OnUpdate does nothing.
        strikeData = Hummer;

        if ( strikeData != null )
            lastStrikeSequence = strikeData.StrikeSequence;
    }

    protected override void OnUpdate()
    {
        if ( strikeData == null )
            return;

        if ( strikeData.StrikeSequence == lastStrikeSequence )
            return;

        lastStrikeSequence = strikeData.StrikeSequence;
        spawnRing( strikeData.LastStrikePosition, strikeData.LastStrikeRadius );
    }

    private void spawnRing( Vector3 worldPosition, float strikeRadius )
    {
        var go = Scene.CreateObject();
        go.Name = "HummerStrikeRing";

        var ring = go.Components.Create<HummerStrikeRingEffect>();
        // The new ring takes this component's timing and height settings.
        ring.setup( worldPosition, strikeRadius, ExpandDuration, FadeDuration, HeightOffset );
    }

    private int lastStrikeSequence = -1;
    private IHummerStrikeData? strikeData;
}

/*
 * Steering helpers for NPCs that move through a CharacterController. ApplyUnstuck counts
 * consecutive stalled ticks and then applies a timed sideways bias. AdjustForWalls casts rays
 * along the wanted horizontal direction and, if they hit, tries sideways alternatives. The caller
 * keeps the unstuck state per NPC through ref parameters.
 */
using System;
using Sandbox;

/// <summary>
/// Ajustements de direction pour les NPC qui utilisent le CharacterController directement
/// (sans NavMeshAgent). Évite de rester bloqué contre un mur et sort du stuck.
/// </summary>
public static class AiSteering
{
    /// <summary>
    /// Détecte si un mur bloque la direction souhaitée et retourne une direction
    /// alternative. Ne modifie pas la vitesse (longueur du vecteur conservée).
    /// </summary>
    public static Vector3 AdjustForWalls(
        Scene scene, Vector3 origin, Vector3 wish,
        GameObject ignoreRoot,
        float probeDistance = 120f,
        float eyeHeight = 18f )
    {
        // A wish shorter than 2 units (squared length under 4) is returned unchanged.
        if ( scene == null || wish.LengthSquared < 4f ) return wish;

        float speed = wish.Length;
        // Z is dropped so the probe is horizontal. A nearly vertical wish leaves almost nothing
        // and is returned as is below.
        Vector3 prefDir = ( wish / speed ).WithZ( 0f ).Normal;
        if ( prefDir.LengthSquared < 0.01f ) return wish;

        // The probe length grows with speed and is capped at 150. For speed 100 it is max(120, 45)
        // = 120; for 300 it is 135; for 400 it is 150.
        float probe = MathF.Min( 150f, MathF.Max( probeDistance, speed * 0.45f ) );

        if ( !IsSectorBlocked( scene, origin, prefDir, probe, ignoreRoot, eyeHeight ) )
            return wish;

        Vector3 right = SafePerp( prefDir );
        // The first unblocked entry in array order wins, so within each pair the right-hand side
        // is tried before the left.
        Vector3[] alternatives = new Vector3[8];
        alternatives[0] = (prefDir * 0.65f + right * 0.35f).Normal;
        alternatives[1] = (prefDir * 0.65f - right * 0.35f).Normal;
        alternatives[2] = (prefDir * 0.45f + right * 0.55f).Normal;
        alternatives[3] = (prefDir * 0.45f - right * 0.55f).Normal;
        alternatives[4] = right;
        alternatives[5] = -right;
        alternatives[6] = (prefDir * 0.25f + right * 0.75f).Normal;
        alternatives[7] = (prefDir * 0.25f - right * 0.75f).Normal;

        float altProbe = probe * 0.92f;
        foreach ( Vector3 dir in alternatives )
        {
            if ( dir.LengthSquared < 0.01f ) continue;
            if ( IsSectorBlocked( scene, origin, dir, altProbe, ignoreRoot, eyeHeight ) ) continue;
            return dir * speed;
        }

        // When every alternative is blocked, the NPC backs off at 35% speed. This is the only path
        // that changes the vector's length.
        return -prefDir * (speed * 0.35f);
    }

    /// <summary>
    /// Applique un biais latéral quand le NPC est bloqué (ne bouge pas malgré un wish fort).
    /// Doit être appelé avant <see cref="AdjustForWalls"/>.
    /// </summary>
    public static Vector3 ApplyUnstuck(
        Vector3 wish,
        CharacterController cc,
        ref int stuckTicks,
        ref TimeUntil unstuckEnd,
        ref int unstuckSign,
        float wishThreshold = 35f,
        float velocityThreshold = 22f,
        int stuckThreshold = 26,
        float unstuckDuration = 1.1f )
    {
        bool wantsMove = wish.Length > wishThreshold;
        bool barelyMoving = cc.Velocity.WithZ( 0f ).Length < velocityThreshold;

        // Any tick that misses one condition resets the count, so a stall needs stuckThreshold
        // consecutive calls.
        if ( wantsMove && barelyMoving && cc.IsOnGround )
            stuckTicks++;
        else
            stuckTicks = 0;

        // TimeUntil is true once its time has elapsed, so the side is cleared after the bias
        // window ends.
        if ( unstuckEnd ) unstuckSign = 0;

        // A new random side is picked only when no bias window is active.
        if ( stuckTicks >= stuckThreshold && unstuckEnd )
        {
            stuckTicks   = 0;
            unstuckSign  = System.Random.Shared.Next( 0, 2 ) == 0 ? 1 : -1;
            unstuckEnd   = unstuckDuration;
        }

        // While the window runs, the wish becomes 25% forward and 75% sideways, rescaled to its
        // original length.
        if ( !unstuckEnd && unstuckSign != 0 && wish.LengthSquared > 1f )
        {
            Vector3 prefDir = wish.Normal;
            Vector3 right  = SafePerp( prefDir ) * unstuckSign;
            Vector3 biased  = prefDir * 0.25f + right * 0.75f;
            return biased.Normal * wish.Length;
        }

        return wish;
    }

    // ── Sondes internes ───────────────────────────────────────────────────────

    private static bool IsSectorBlocked(
        Scene scene, Vector3 origin, Vector3 dir, float dist,
        GameObject ignore, float eyeHeight )
    {
        // Rays are cast at eye height and at 10 units; a hit from either one counts as blocked.
        Vector3[] heights = {
            origin + Vector3.Up * eyeHeight,
            origin + Vector3.Up * 10f
        };

        foreach ( Vector3 from in heights )
        {
            if ( IsRayBlocked( scene, from, dir, dist, ignore ) )
                return true;
        }

        return false;
    }

    private static bool IsRayBlocked( Scene scene, Vector3 from, Vector3 dir, float dist, GameObject ignore )
    {
        // The NPC's own hierarchy is ignored so its colliders don't block its own rays.
        return scene.Trace
            .Ray( from, from + dir * dist )
            .IgnoreGameObjectHierarchy( ignore )
            .Run()
            .Hit;
    }

    private static Vector3 SafePerp( Vector3 dir )
    {
        // Crossing with Up gives a horizontal perpendicular. For a nearly vertical direction that
        // result is close to zero, so Forward is used instead.
        Vector3 right = Vector3.Cross( Vector3.Up, dir );
        if ( right.LengthSquared < 0.01f )
            right = Vector3.Cross( dir, Vector3.Forward );
        return right.Normal;
    }
}

/*
 * Spawns a wave of enemy clones for testing. On the host or offline, SpawnWave clones EnemyPrefab
 * SpawnCount times at random points inside a flat disc of radius RadiusSpread around the
 * component, then network-spawns each clone. OnStart calls it when SpawnOnStart is set; otherwise
 * something else must call it. In the editor, the disc edge is drawn as a circle gizmo.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sandbox;
using Sandbox.Internal;
using Sandbox.Mounting;
using Sandbox.Network;

[Title( "AI — Spawn ennemis" )]
[Description( "Outil de spawn rapide pour les tests : spawn <span style=\"color: #4EC9B0;\">AiEnemySpawnDirector</span>.<span style=\"color: #DCDCDC;\">SpawnCount</span> clones d'un prefab ennemi dans un rayon autour du directeur, avec NetworkSpawn." )]
public sealed class AiEnemySpawnDirector : Component
{
    // Assigner le prefab de l'ennemi à spawner (ex. client/ennemis/_standard_gruntenemy/standardgrunt_1.prefab).
    [Property] public GameObject EnemyPrefab { get; set; }

    // Nombre d'ennemis à spawner en une fois.
    [Property] public int SpawnCount { get; set; } = 1;

    // Rayon de dispersion autour de la position du directeur.
    [Property] public float RadiusSpread { get; set; } = 150f;

    // Spawn automatique au démarrage de la scène (décocher pour déclencher via trigger).
    [Property] public bool SpawnOnStart { get; set; } = true;

    protected override void OnStart()
    {
        if ( SpawnOnStart )
            SpawnWave();
    }

    /// <summary>Peut être appelé depuis un trigger ou un directeur de vague externe.</summary>
    public void SpawnWave()
    {
        // Clients return here so that only one peer creates the networked clones.
        if ( !GameNetworkAuthority.IsOfflineOrHost ) return;
        if ( EnemyPrefab == null || !EnemyPrefab.IsValid )
        {
            Log.Warning( "[AI] AiEnemySpawnDirector: EnemyPrefab non assigné." );
            return;
        }

        // A SpawnCount of zero or less spawns nothing.
        for ( int i = 0; i < SpawnCount; i++ )
        {
            float angle = System.Random.Shared.NextSingle() * MathF.PI * 2f;
            // Taking the square root of the uniform value spreads clones evenly over the disc's
            // area instead of bunching them at the centre. For example, 0.25 gives 0.5 × 150 = 75
            // units.
            float dist  = RadiusSpread * MathF.Sqrt( System.Random.Shared.NextSingle() );
            Vector3 offset = new( MathF.Cos( angle ) * dist, MathF.Sin( angle ) * dist, 0f );
            // The offset's Z is zero, so every clone starts at the director's height, with no
            // rotation.
            EnemyPrefab.Clone( WorldPosition + offset, Rotation.Identity ).NetworkSpawn();
        }
    }

    private Vector3 GizmoLocal( Vector3 world ) => WorldTransform.PointToLocal( world );

    protected override void DrawGizmos()
    {
        // A zero or negative radius draws nothing.
        if ( RadiusSpread <= 0f ) return;

        Gizmo.Draw.Color = Color.FromRgba( 0xFF9933CC );
        const int segments = 48;
        Vector3? prev = null;
        Vector3 origin = GameObject.WorldPosition;
        // Using <= gives 49 points for 48 segments; the last point equals the first, which closes
        // the circle.
        for ( int i = 0; i <= segments; i++ )
        {
            float a = i / (float)segments * MathF.PI * 2f;
            Vector3 pt = origin + new Vector3( MathF.Cos( a ) * RadiusSpread, MathF.Sin( a ) * RadiusSpread, 0f );
            // Each world-space point is converted into this object's local space before drawing.
            Vector3 local = GizmoLocal( pt );
            if ( prev.HasValue )
            {
                var p = prev.Value;
                Gizmo.Draw.Line( ref p, ref local );
            }
            prev = local;
        }
    }
}

using Sandbox;

// Marqueur posé par le level designer : point de couverture utilisable par HumanNpcBrain.
// Le NPC s'y déplace pour tirer depuis derrière un obstacle, à condition d'avoir LOS sur la cible.
[Title( "AI — Cover Point" )]
[Icon( "shield" )]
[Description( "Marqueur posé par le level designer : point de couverture utilisable par <span style=\"color: #4EC9B0;\">HumanNpcBrain</span>. Le NPC s'y déplace pour tirer depuis derrière un obstacle, à condition d'avoir LOS sur la cible." )]
public sealed class CoverPoint : Component
{
    [Property, DefaultValue( true )]
    [Description( "Si false, le point est ignoré par tous les NPC." )]
    public bool Available { get; set; } = true;

    protected override void DrawGizmos()
    {
        Gizmo.Draw.Color = Available
            ? Color.Green.WithAlpha( 0.7f )
            : Color.Gray.WithAlpha( 0.4f );

        // Boîte approximative
        Gizmo.Draw.LineBBox( BBox.FromPositionAndSize( Vector3.Zero, new Vector3( 20f, 20f, 36f ) ) );

        // Ligne verticale (point d'yeux typique d'un NPC caché)
        Gizmo.Draw.Line( Vector3.Zero, new Vector3( 0f, 0f, 36f ) );
    }
}

/*
 * Exposes the NPC's mood as a synced value and attaches a mood-bubble display to it. On start, an
 * existing child named "AiMoodBubble" is reused and only repositioned and rescaled. Otherwise a
 * non-networked child is created with a WorldPanel and an NpcAiMoodBubble.
 */
namespace TheFirstSpark.AI;

[Description( "Composant repliqué (host → clients) qui expose l'humeur du NPC. Crée automatiquement un enfant WorldPanel + NpcAiMoodBubble pour afficher la bulle." )]
public sealed class NpcAiMoodSync : Component
{
	/// <summary>
	/// With NetworkMode.Never the bubble object is not replicated. Each machine builds its own
	/// bubble in OnStart, and only Mood travels over the network.
	/// </summary>
	private const NetworkMode LocalOnlyNetworkMode = NetworkMode.Never;
	[Property] public Vector3 BubbleLocalOffset { get; set; } = new Vector3( 0f, 0f, 72f );

	[Property, DefaultValue( 6f ),
		Description( "Échelle monde de la bulle (le texte garde sa taille UI en pixels)." )]
	public float BubbleWorldScale { get; set; } = 6f;

	[Sync] public NpcAiMood Mood { get; set; }

	protected override void OnStart()
	{
		EnsureBubbleChild();
	}

	void EnsureBubbleChild()
	{
		// Matching by name stops a second bubble being created when one already exists under this
		// object. Only the first match is updated.
		foreach ( var child in GameObject.Children )
		{
			if ( child.Name != "AiMoodBubble" )
				continue;

			child.LocalPosition = BubbleLocalOffset;
			ApplyBubbleScale( child );
			return;
		}

		var go = new GameObject( true, "AiMoodBubble" )
		{
			NetworkMode = LocalOnlyNetworkMode,
			Parent = GameObject,
			LocalPosition = BubbleLocalOffset
		};
		ApplyBubbleScale( go );
		go.Components.Create<WorldPanel>();
		go.Components.Create<NpcAiMoodBubble>();
	}

	void ApplyBubbleScale( GameObject go )
	{
		// A scale of 0.01 or less falls back to 1. For example, 0 gives a uniform scale of (1, 1,
		// 1) instead of a collapsed panel.
		var s = BubbleWorldScale > 0.01f ? BubbleWorldScale : 1f;
		go.LocalScale = new Vector3( s, s, s );
	}
}

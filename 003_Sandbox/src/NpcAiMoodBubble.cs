/*
 * Shows a one-glyph mood bubble above an NPC. Each frame it finds the nearest mood sync component
 * on this object or an ancestor and a HealthComponent, maps Searching to "?", Alert to "!" and
 * every other mood to "...", and hides the panel unless both components exist and the NPC is
 * alive.
 */
using Sandbox;
using Sandbox.UI;
using TheFirstSpark.AI;

/// <summary>Bulle ... / ? / ! au-dessus du NPC (pair avec <code>WorldPanel</code>).</summary>
public sealed class NpcAiMoodBubble : PanelComponent
{
	const float MoodFontPx = 48f;
	const float PanelWFactor = 4.2f;
	const float PanelHFactor = 1.35f;

	Label _label;

	protected override void OnTreeFirstBuilt()
	{
		base.OnTreeFirstBuilt();
		Panel.AddClass( "npc-ai-mood" );
		// Largeur comfortable pour "?" / "..." ; hauteur assez pour la ligne + marges (texte large souvent tronqué avec beaucoup de marges XY).
		Panel.Style.Width = Length.Pixels( MoodFontPx * PanelWFactor );
		Panel.Style.Height = Length.Pixels( MoodFontPx * PanelHFactor );
		Panel.Style.JustifyContent = Justify.Center;
		Panel.Style.AlignItems = Align.Center;
		Panel.Style.PointerEvents = PointerEvents.None;

		_label = new Label { Parent = Panel };
		_label.Style.FontSize = Length.Pixels( MoodFontPx );
		_label.Style.FontWeight = 800;
		_label.Style.FontColor = Color.White;
	}

	protected override void OnUpdate()
	{
		var sync = FindMoodSync();
		var hp = GameObject.Components.Get<HealthComponent>( FindMode.InSelf | FindMode.InAncestors );
		var visible = sync != null && hp != null && hp.IsAlive;

		// With no sync the glyph falls back to "...", but the panel is hidden in that case anyway.
		var glyph = sync?.Mood switch
		{
			NpcAiMood.Searching => "?",
			NpcAiMood.Alert => "!",
			_ => "...",
		};

		Panel.Style.Display = visible ? DisplayMode.Flex : DisplayMode.None;
		if ( _label != null )
			_label.Text = glyph;
	}

	NpcAiMoodSync FindMoodSync()
	{
		// Walks from this object up through its parents and returns the first match, so the
		// nearest one wins.
		for ( var go = GameObject; go != null && go.IsValid; go = go.Parent )
		{
			var s = go.Components.Get<NpcAiMoodSync>();
			if ( s != null )
				return s;
		}

		return null;
	}
}

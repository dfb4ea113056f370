/// <summary>Équipe du GameObject (joueur, IA, animal…). Utilisé pour filtrer dégâts / perception.</summary>
public sealed class FactionComponent : Component
{
	[Property, DefaultValue( Faction.Neutral )]
	public Faction Faction { get; set; }
}

/*
 * Gathers tagged scene objects under one parent when the scene starts, keeping their world
 * placement. OnStart resolves that parent, then scans every scene object. It keeps those with the
 * tag, those with a TreeFallLoot when RequireTreeFallLoot is set, and those not already below the
 * parent. It reparents them and logs how many moved.
 */
using Sandbox;
using System.Linq;

/// <summary>
/// Au démarrage de la scène, reparente les objets tagués (ex. <c>clutter_painted</c>) sous
/// un dossier <c>forest</c>, en conservant <see cref="GameObject.WorldPosition"/> /
/// <see cref="GameObject.WorldRotation"/>. À placer une seule fois sur la scène (souvent sur
/// l’objet vide <c>forest</c>).
/// </summary>
[Description(
	"Au démarrage de la scène, reparente les objets tagués (ex. <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">clutter_painted</code>) sous un dossier <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">forest</code>, en conservant <span style=\"color: #4EC9B0;\">GameObject</span>.<span style=\"color: #DCDCDC;\">WorldPosition</span> / <span style=\"color: #4EC9B0;\">GameObject</span>.<span style=\"color: #DCDCDC;\">WorldRotation</span>. À placer une seule fois sur la scène (souvent sur l’objet vide <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">forest</code>)." )]
public sealed class ForestClutterOrganizer : Component
{
	[Property, DefaultValue( "forest" )]
	public string ForestName { get; set; } = "forest";

	[Property, DefaultValue("clutter_painted")]
	public string ClutterTag { get; set; } = "clutter_painted";

	[Property, DefaultValue(true)]
	public bool RequireTreeFallLoot { get; set; } = true;

	/// <summary>
	/// Si défini, utilisé comme parent à la place d’un objet nommé <see cref="ForestName"/>.
	/// </summary>
	[Property, Description( "Si défini, utilisé comme parent à la place d’un objet nommé <span style=\"color: #4EC9B0;\">ForestClutterOrganizer</span>.<span style=\"color: #DCDCDC;\">ForestName</span>." )]
	public GameObject ForestRoot { get; set; }

	/// <summary>
	/// Keeps the reparenting to a single run per component instance.
	/// </summary>
	private bool _ran;

	protected override void OnStart()
	{
		if ( _ran )
			return;
		_ran = true;

		var forest = ResolveForestRoot();
		if ( forest is null || !forest.IsValid )
		{
			Log.Warning( $"[ForestClutterOrganizer] Objet « {ForestName} » introuvable — rien à faire." );
			return;
		}

		var all = Scene?.GetAllObjects( true );
		if ( all is null )
			return;

		var n = 0;
		foreach ( var g in all )
		{
			if ( g is null || !g.IsValid )
				continue;
			// The parent may carry the tag itself, so it is excluded to avoid parenting it to
			// itself.
			if ( g == forest )
				continue;
			if ( !g.Tags.Has( ClutterTag ) )
				continue;
			if ( RequireTreeFallLoot && g.Components.Get<TreeFallLoot>( FindMode.InSelf ) is null )
				continue;
			// Objects already nested anywhere below the parent, not only direct children, stay
			// where they are.
			if ( IsUnderParent( g, forest ) )
				continue;

			// World pose is captured before changing Parent and written back after it, so the
			// object stays where it was whatever the parent's own transform.
			var wp = g.WorldPosition;
			var wr = g.WorldRotation;
			g.Parent = forest;
			g.WorldPosition = wp;
			g.WorldRotation = wr;
			n++;
		}

		if ( n > 0 )
			Log.Info( $"[ForestClutterOrganizer] {n} arbre(s) / clutter reparenté(s) sous « {forest.Name} »." );
	}

	/// <summary>
	/// Tries the explicit ForestRoot if valid, then this component's own object if its name equals
	/// ForestName ignoring case, then the first matching name in the scene. It returns null when
	/// none match, which OnStart reports.
	/// </summary>
	private GameObject ResolveForestRoot()
	{
		if ( ForestRoot is { IsValid: true } )
			return ForestRoot;
		if ( string.Equals( GameObject.Name, ForestName, System.StringComparison.OrdinalIgnoreCase ) )
			return GameObject;
		return Scene?.GetAllObjects( true )
			?.FirstOrDefault( g => g is { IsValid: true } && string.Equals( g.Name, ForestName, System.StringComparison.OrdinalIgnoreCase ) );
	}

	private static bool IsUnderParent( GameObject child, GameObject ancestor )
	{
		// Starts at the child itself, so an object counts as under itself. For example, a tree two
		// levels below the parent returns true on the third step.
		for ( var p = child; p is not null; p = p.Parent )
		{
			if ( p == ancestor )
				return true;
		}

		return false;
	}
}

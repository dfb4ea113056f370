/*
 * Lets the local player trigger one workbench recipe by interacting with this object. CanInteract
 * allows the prompt only when the ancestor WorkbenchBuildable exists and reports the recipe
 * craftable, and the interactor's player is owned locally and within range. Interact repeats those
 * checks, then asks the bench to craft on the host, passing the recipe as its integer value.
 */
using Sandbox;

/// <summary>
/// Bouton craft 3D sur l'établi : interaction (E) quand la recette est possible.
/// </summary>
[Title("Workbench Craft Prompt")]
[Description("Bouton craft 3D sur l'établi : interaction (E) quand la recette est possible.")]
public sealed class WorkbenchCraftInteractable : InteractableBase
{
	/// <summary>Identifiant de recette (JSON) : trame, plan, etc.</summary>
	[Property]
	public WorkbenchBuildable.CraftRecipeId Recipe { get; set; }

	[Property, Range( 40f, 800f ), DefaultValue( 220f )]
	public float InteractMaxDistance { get; set; } = 220f;

	public override string InteractLabel
	{
		get
		{
			// Falls back to the fixed label when the catalog has no such recipe or its button
			// label is blank.
			if ( !WorkbenchRecipeCatalog.TryGetRecipe( Recipe, out var r ) || string.IsNullOrWhiteSpace( r.ButtonLabel ) )
				return "Fabriquer";
			return r.ButtonLabel;
		}
	}

	private WorkbenchBuildable ResolveBench()
	{
		return GameObject.Components.Get<WorkbenchBuildable>( FindMode.InAncestors );
	}

	public override bool CanInteract( GameObject interactor )
	{
		if ( !base.CanInteract( interactor ) )
			return false;

		var bench = ResolveBench();
		if ( bench is null || !bench.IsValid )
			return false;

		if ( !bench.IsRecipeCraftable( Recipe ) )
			return false;

		var pc = interactor.Components.Get<PlayerController>( FindMode.InSelf | FindMode.InAncestors );
		if ( pc is null || pc.IsProxy )
			return false;

		// Checked only when a local connection exists; the player must then be owned by it.
		if ( Connection.Local is not null && pc.Network?.Owner != Connection.Local )
			return false;

		if ( (pc.WorldPosition - WorldPosition).Length > InteractMaxDistance )
			return false;

		return true;
	}

	public override void Interact( GameObject interactor )
	{
		if ( !CanInteract( interactor ) )
			return;

		var bench = ResolveBench();
		if ( bench is null || !bench.IsValid )
			return;

		bench.RpcHostTryCraft( (int)Recipe );
	}
}

/// <summary>Interaction focalisée où le joueur doit maintenir une action (ex. clic gauche / LeverGrip) pour effectuer l'action continue, après être entré avec <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">Use</code>.</summary>
public abstract class InteractableGripped : InteractableFocused
{
	[Property] public string GripInputAction { get; set; } = "Attack1";

	/// <summary>True pendant que l'entrée de grip est maintenue.</summary>
	public bool IsGripping { get; private set; }

	/// <inheritdoc/>
	public override void OnFocusUpdate( GameObject player )
	{
		var gripping = Input.Down( GripInputAction );

		if ( gripping && !IsGripping )
		{
			IsGripping = true;
			OnGripStart( player );
		}
		else if ( !gripping && IsGripping )
		{
			IsGripping = false;
			OnGripStop( player );
		}

		if ( IsGripping )
		{
			OnGripUpdate( player );
		}
	}

	/// <inheritdoc/>
	public override void OnFocusExit( GameObject player )
	{
		if ( IsGripping )
		{
			IsGripping = false;
			OnGripStop( player );
		}

		base.OnFocusExit( player );
	}

	protected virtual void OnGripStart( GameObject player )
	{
	}

	protected virtual void OnGripUpdate( GameObject player )
	{
	}

	protected virtual void OnGripStop( GameObject player )
	{
	}
}

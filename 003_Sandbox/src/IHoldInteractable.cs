using Sandbox;

/// <summary>Interaction is held — fires once when the hold completes.</summary>
public interface IHoldInteractable
{
	/// <summary>Vrai si un maintien prolongé a un effet (ex. four idle avec staging).</summary>
	bool CanStartHoldInteract( GameObject interactor );

	float HoldClearSeconds { get; }
	void OnHoldInteractComplete( GameObject interactor );
}

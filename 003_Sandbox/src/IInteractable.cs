using Sandbox;

public interface IInteractable
{
	/// <summary>Short label shown in the HUD, e.g. "Ouvrir", "S'asseoir", "Activer".</summary>
	string InteractLabel { get; }

	/// <summary>Returns true if the given interactor is currently allowed to interact. Use this to gate interactions (already open, occupied, locked, etc.).</summary>
	bool CanInteract( GameObject interactor );

	/// <summary>Called when the interactor presses the interact key.</summary>
	void Interact( GameObject interactor );
}

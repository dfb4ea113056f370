using System.Collections.Generic;

/// <summary>
/// Flash visuel dégâts : applique le matériau <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">damage_flash</code>
/// via <span style="color: #4EC9B0;">ModelRenderer</span>.<span style="color: #DCDCDC;">MaterialOverride</span> pendant
/// <span style="color: #4EC9B0;">DamageFlashReceiver</span>.<span style="color: #DCDCDC;">FlashDuration</span> secondes, puis le retire automatiquement.
/// Ajouté dynamiquement par <span style="color: #4EC9B0;">HealthComponent</span> lors d'un dégât.
/// </summary>
[Title( "Damage Flash Visual" )]
public sealed class DamageFlashReceiver : Component
{
	[Property, Range( 0.05f, 0.6f ), Sandbox.DefaultValue( 0.14f )] public float FlashDuration { get; set; } = 0.14f;

	private TimeSince _sinceFlashStarted;
	private bool _playing;
	private readonly List<ModelRenderer> _flashing = new();

	/// <summary>Déclenche le flash (appelé depuis <span style="color: #4EC9B0;">HealthComponent</span>).</summary>
	public void PlayFlash()
	{
		if ( !IsValid || GameObject == null || !GameObject.IsValid )
			return;

		if ( !GameFxMaterials.TryGetDamageFlash( out var mh ) )
			return;

		_flashing.Clear();

		foreach ( var rend in GameObject.Components.GetAll<ModelRenderer>( FindMode.InSelf | FindMode.InDescendants ) )
		{
			if ( rend == null || !rend.IsValid || !rend.Enabled )
				continue;
			rend.MaterialOverride = mh;
			_flashing.Add( rend );
		}

		_playing = true;
		_sinceFlashStarted = 0f;
	}

	protected override void OnUpdate()
	{
		if ( !_playing || _sinceFlashStarted < FlashDuration )
			return;

		Restore();
		_playing = false;
	}

	private void Restore()
	{
		foreach ( var rend in _flashing )
		{
			if ( rend != null && rend.IsValid )
				rend.ClearMaterialOverrides();
		}

		_flashing.Clear();
	}

	protected override void OnDisabled()
	{
		if ( _playing )
			Restore();

		_playing = false;
	}

	protected override void OnDestroy()
	{
		Restore();
		_playing = false;
	}
}

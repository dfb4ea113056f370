using Sandbox;
using System;

public sealed class IsometricCamera : Component
{
	[Property, Description( "The GameObject the camera follows (typically the Player root)." )]
	public GameObject Target { get; set; }

	[Property, Description( "Normal camera offset (close view for exploration)." )]
	public Vector3 Offset { get; set; } = new Vector3( -400f, -400f, 600f );

	/// <summary>Offset when the player is driving. Should be further away than <see cref="Offset"/> to give a wider field of view of the road ahead.</summary>
	[Property]
	public Vector3 DriveOffset { get; set; } = new Vector3( -700f, -700f, 1000f );

	[Property, Description( "Offset when aiming (further = dezoom). Used when player holds Attack2." )]
	public Vector3 AimOffset { get; set; } = new Vector3( -550f, -550f, 800f );

	[Property, Range( 0.5f, 15f ), DefaultValue( 3f ), Description( "How fast the offset lerps between normal, drive and aim view (units: 1/s)." )]
	public float DriveZoomSpeed { get; set; } = 3f;

	[Property, Range( 1f, 89f ), DefaultValue( 45f )]
	[Description( "Vertical look angle in degrees. 45° = classic isometric." )]
	public float Pitch { get; set; } = 45f;

	[Property, DefaultValue( 45f )]
	[Description( "Horizontal camera rotation in degrees." )]
	public float Yaw { get; set; } = 45f;

	[Property, Range( 10f, 720f ), DefaultValue( 120f )]
	[Description( "Vitesse de rotation horizontale quand la touche est maintenue (degrés/seconde)." )]
	public float RotateSpeed { get; set; } = 120f;

	[Property, Range( 0f, 30f ), DefaultValue( 0f ), Description( "Position follow speed. 0 = instant snap." )]
	public float FollowSpeed { get; set; }

	/// <summary>
	/// When set by <see cref="PlayerFocusController"/>, the camera moves to this GameObject's world position/rotation each frame
	/// instead of following the player. Set to null to resume normal isometric follow.
	/// </summary>
	public GameObject FocusOverride { get; set; }

	[Property, Range( 0.5f, 20f ), DefaultValue( 6f ), Description( "How fast the camera lerps toward the FocusOverride anchor (units: 1/s)." )]
	public float FocusLerpSpeed { get; set; } = 6f;

	private PlayerController _playerController;
	private Vector3 _activeOffset;
	private Rotation _orbitAuthorRotation;

	protected override void OnStart()
	{
		LocalRotation = Rotation.From( Pitch, Yaw, 0f );
		_activeOffset = Offset;
		_orbitAuthorRotation = Rotation.From( Pitch, Yaw, 0f );
		if ( Target != null )
			_playerController = Target.Components.Get<PlayerController>();
	}

	protected override void OnUpdate()
	{
		if ( FocusOverride is { IsValid: true } )
		{
			var focusLerp = FocusLerpSpeed * Time.Delta;
			WorldPosition = Vector3.Lerp( WorldPosition, FocusOverride.WorldPosition, focusLerp );
			WorldRotation = Rotation.Slerp( WorldRotation, FocusOverride.WorldRotation, focusLerp );
			return;
		}

		// Sans Target : le joueur local, qui n’existe qu’après son spawn.
		var target = Target ?? HUDHelper.GetLocalPlayer( Scene )?.GameObject;
		if ( target is not { IsValid: true } )
			return;
		if ( _playerController?.GameObject != target )
			_playerController = target.Components.Get<PlayerController>();

		var turn = (TryDownInputAction( "CameraRotateLeft" ) ? 1f : 0f) - (TryDownInputAction( "CameraRotateRight" ) ? 1f : 0f);
		if ( turn != 0f )
			ApplyCameraRotation( turn * RotateSpeed * (ClientLocalSettings.ReduceCameraMotion ? 0.5f : 1f) * Time.Delta );

		var wantedOffset = _playerController is { IsValid: true, SyncedSeat: not null } ? DriveOffset
			: _playerController is { IsValid: true, IsAiming: true } ? AimOffset : Offset;
		_activeOffset = Vector3.Lerp( _activeOffset, wantedOffset, DriveZoomSpeed * Time.Delta );

		// Les offsets sont écrits pour le lacet d’origine : ils tournent avec le lacet courant.
		var orbit = Rotation.FromYaw( Yaw - _orbitAuthorRotation.Angles().yaw );
		var wantedPosition = target.WorldPosition + orbit * _activeOffset;
		WorldPosition = FollowSpeed > 0f ? Vector3.Lerp( WorldPosition, wantedPosition, FollowSpeed * Time.Delta ) : wantedPosition;
		WorldRotation = Rotation.From( Pitch, Yaw, 0f );
	}

	/// <summary>
	/// Même garde que pour <see cref="Input.Pressed(string)"/> : <see cref="Input.Down(string,bool)"/> lève si l’action est absente.
	/// </summary>
	private static bool TryDownInputAction( string actionName )
	{
		bool has = false;
		foreach ( var n in Input.ActionNames )
		{
			if ( string.Equals( n, actionName, StringComparison.OrdinalIgnoreCase ) )
			{
				has = true;
				break;
			}
		}
		return has && Input.Down( actionName );
	}

	// Orbite de deltaDegrees et synchronise le yaw du joueur.
	private void ApplyCameraRotation( float deltaDegrees )
	{
		Yaw += deltaDegrees;
		Yaw = (Yaw % 360f + 360f) % 360f;
		var pc = _playerController;
		if ( pc.IsValid() )
			pc.CameraYaw = Yaw;
	}
}

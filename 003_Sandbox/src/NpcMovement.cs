using Sandbox;

/// <summary>
/// Composant de mouvement partagé entre tous les NPC (cerveaux hostiles et animaux).
/// Gère : choix CC / NavMeshAgent, physique du personnage, errance idle, poursuite
/// avec cercles locaux, et anti-blocage. À placer sur le même GameObject que le cerveau IA.
/// </summary>
public sealed class NpcMovement : Component
{
	/// <summary>Préfère pathfinder via NavMesh quand disponible.</summary>
	[Property, DefaultValue( true )] public bool PreferNavMesh { get; set; } = true;
	/// <summary>Distance de sondage des murs (CharacterController uniquement).</summary>
	[Property, DefaultValue( 72f )] public float WallProbeDistance { get; set; } = 72f;

	/// <summary>Rayon max de l'errance idle autour du point d'ancrage.</summary>
	[Property, DefaultValue( 320f )] public float WanderRadius { get; set; } = 320f;
	/// <summary>Intervalle entre deux picks de destination idle.</summary>
	[Property, DefaultValue( 3.5f )] public float WanderInterval { get; set; } = 3.5f;
	/// <summary>Distance d'arrivée pour déclarer la destination idle atteinte.</summary>
	[Property, DefaultValue( 40f )] public float WanderArriveDistance { get; set; } = 40f;

	/// <summary>Rayon de la recherche locale autour du dernier point connu.</summary>
	[Property, DefaultValue( 200f )] public float LocalSearchRadius { get; set; } = 200f;
	/// <summary>Distance pour considérer le focus de recherche atteint et passer aux cercles locaux.</summary>
	[Property, DefaultValue( 80f )] public float LocalSearchArriveDistance { get; set; } = 80f;

	/// <summary>Point d'ancrage de l'errance idle (figé au spawn).</summary>
	public Vector3 AnchorPosition { get; private set; }

	private CharacterController _cc;
	private NavMeshAgent _nav;

	private Vector3 _wanderTarget;
	private TimeUntil _nextWander;

	private Vector3 _localSearchSpot;
	private TimeUntil _nextLocalSearchRepick;

	private Vector3 _lastNavGoal;
	private bool _hadNavGoal;
	private bool _ccSuspended;

	private bool _navAgentMovesTransform;

	private int _stuckTicks;
	private TimeUntil _unstuckEnd;
	private int _unstuckSign;

	protected override void OnStart()
	{
		EnsureRefs();
		AnchorPosition = WorldPosition;
		PickWanderTarget();

		if ( _nav is not null && _nav.IsValid() )
		{
			ApplyCharacterDrivenNavMode();
		}
	}

	private void EnsureRefs()
	{
		_cc ??= Components.Get<CharacterController>();
		_nav ??= Components.Get<NavMeshAgent>();
	}

	/// <summary>Applique le vecteur d'intention (wish) via NavMesh ou CharacterController. À appeler depuis le FixedUpdate du cerveau.</summary>
	public void Drive( Vector3 wish, bool allowNavMesh = true )
	{
		EnsureRefs();

		bool useNav = allowNavMesh && PreferNavMesh && _nav is not null && _nav.IsValid();
		bool wantsToMove = wish.WithZ( 0f ).LengthSquared >= 4f;

		bool navOk = false;
		if ( useNav && wantsToMove )
		{
			ApplyNavMeshDrivenNavMode();
			navOk = NpcNavMeshMovement.TryDrive( _nav, Scene, WorldPosition, wish, ref _lastNavGoal, ref _hadNavGoal );
			if ( navOk && !_ccSuspended && _cc is not null )
			{
				_cc.Enabled = false;
				_ccSuspended = true;
			}
		}

		if ( !navOk )
		{
			ApplyCharacterDrivenNavMode();
			if ( _ccSuspended && _cc is not null )
			{
				_cc.Enabled = true;
				_ccSuspended = false;
			}
			ApplyPhysics( wish );
			if ( _nav is not null && _nav.IsValid() )
			{
				_nav.SetAgentPosition( WorldPosition );
			}
		}
	}

	/// <summary>Arrête le NavMeshAgent et réactive le CharacterController si nécessaire. Utile quand le cerveau passe en mode CC direct (ex. strafe de combat proche).</summary>
	public void StopNavAndUseCC()
	{
		EnsureRefs();
		ApplyCharacterDrivenNavMode();
		if ( _ccSuspended && _cc is not null )
		{
			_cc.Enabled = true;
			_ccSuspended = false;
		}
	}

	/// <summary>
	/// Le CC déplace le corps : l'agent ne doit pas réécrire le transform (voir doc NavMeshAgent.UpdatePosition).
	/// </summary>
	private void ApplyCharacterDrivenNavMode()
	{
		if ( _nav is null || !_nav.IsValid() )
			return;

		_nav.Stop();
		_hadNavGoal = false;
		_nav.UpdatePosition = false;
		_nav.UpdateRotation = false;
		_navAgentMovesTransform = false;
	}

	/// <summary>Le NavMesh pilote le corps : réactiver la synchro transform avant MoveTo.</summary>
	private void ApplyNavMeshDrivenNavMode()
	{
		if ( _nav is null || !_nav.IsValid() )
			return;

		if ( !_navAgentMovesTransform )
		{
			_nav.SetAgentPosition( WorldPosition );
			_nav.UpdatePosition = true;
			_nav.UpdateRotation = false;
			_navAgentMovesTransform = true;
		}
	}

	/// <summary>Calcule un vecteur wish pour l'errance idle autour de <see cref="AnchorPosition"/>.</summary>
	public Vector3 ComputeWanderWish( float speed )
	{
		if ( _nextWander )
			PickWanderTarget();

		Vector3 toTarget = (_wanderTarget - WorldPosition).WithZ( 0f );
		float reached = MathF.Max( 16f, WanderArriveDistance * 0.4f );
		if ( toTarget.Length <= reached )
		{
			PickWanderTarget();
			toTarget = (_wanderTarget - WorldPosition).WithZ( 0f );
		}

		return FlatWishOrZero( toTarget, speed );
	}

	/// <summary>Calcule un wish vers <paramref name="focus"/> ; une fois arrivé, tourne en cercles locaux.</summary>
	public Vector3 ComputeChaseOrLocalSearchWish( Vector3 focus, float chaseSpeed, float localSpeed )
	{
		Vector3 toward = (focus - WorldPosition).WithZ( 0f );
		if ( toward.Length > LocalSearchArriveDistance )
			return FlatWishOrZero( toward, chaseSpeed );

		if ( _nextLocalSearchRepick )
			PickLocalSpot( focus );

		Vector3 toSpot = (_localSearchSpot - WorldPosition).WithZ( 0f );
		if ( toSpot.LengthSquared <= (20f * 20f) )
		{
			PickLocalSpot( focus );
			toSpot = (_localSearchSpot - WorldPosition).WithZ( 0f );
		}

		return FlatWishOrZero( toSpot, localSpeed );
	}

	/// <summary>Applique gravité, friction et déplace le CharacterController.</summary>
	public void ApplyPhysics( Vector3 wish )
	{
		if ( _cc is null )
			return;

		wish = AiSteering.ApplyUnstuck( wish, _cc, ref _stuckTicks, ref _unstuckEnd, ref _unstuckSign,
			35f, 22f, 26, 1.1f );
		wish = AiSteering.AdjustForWalls( Scene, WorldPosition, wish, GameObject, WallProbeDistance, 18f );

		Vector3 gravity = Scene.PhysicsWorld.Gravity;

		if ( _cc.IsOnGround )
		{
			_cc.Velocity = _cc.Velocity.WithZ( 0f );
			_cc.Accelerate( wish );
			_cc.ApplyFriction( 5f, 140f );
		}
		else
		{
			_cc.Velocity += gravity * Time.Delta * 0.5f;
			_cc.Accelerate( wish.ClampLength( 50f ) );
			_cc.ApplyFriction( 0.15f, 140f );
		}

		_cc.Move();

		if ( _cc.IsOnGround )
			_cc.Velocity = _cc.Velocity.WithZ( 0f );
		else
			_cc.Velocity += gravity * Time.Delta * 0.5f;
	}

	private void PickWanderTarget()
	{
		float a = Random.Shared.NextSingle() * MathF.PI * 2f;
		float r = Random.Shared.NextSingle() * WanderRadius;
		_wanderTarget = AnchorPosition + new Vector3( MathF.Cos( a ) * r, MathF.Sin( a ) * r, 0f );
		_nextWander = WanderInterval;
	}

	private void PickLocalSpot( Vector3 center )
	{
		float a = Random.Shared.NextSingle() * MathF.PI * 2f;
		float r = Random.Shared.NextSingle() * LocalSearchRadius;
		_localSearchSpot = center + new Vector3( MathF.Cos( a ) * r, MathF.Sin( a ) * r, 0f );
		_nextLocalSearchRepick = 0.7f + Random.Shared.NextSingle() * 0.55f;
	}

	private static Vector3 FlatWishOrZero( Vector3 flat, float speed )
	{
		if ( flat.LengthSquared < 0.01f )
			return Vector3.Zero;
		return flat.Normal * speed;
	}
}

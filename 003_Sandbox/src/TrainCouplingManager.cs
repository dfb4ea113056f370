using System.Collections.Generic;
using System.Linq;
using Sandbox;

/// <summary>
/// Gestionnaire de couplage entre wagons adjacents. Placé sur la racine du train (<see cref="TeamTrain"/>).
/// <br/>
/// Au démarrage, pour chaque paire (cars[i], cars[i+1]) dans <see cref="TrainAlongRail.CarsInOrder"/> :
/// <ul>
///   <li>Cherche le socket <see cref="GangwaySocketSide.Back"/> du wagon avant et le <see cref="GangwaySocketSide.Front"/> du wagon arrière.</li>
///   <li>Crée un GangwayGo avec BoxCollider (vérité gameplay) + visuel (<c>models/dev/box.vmdl</c>) entre ces deux sockets.</li>
/// </ul>
/// <br/>
/// Chaque tick physique, pose / rotation / échelles sont mises à jour pour suivre les wagons (incl. courbes).
/// <br/>
/// </summary>
[Title( "Train Coupling Manager" )]
[Description(
	"Gestionnaire de couplage entre wagons adjacents. Placé sur la racine du train " +
	"(<span style=\"color: #4EC9B0;\">TeamTrain</span>). <br/>" +
	"Au démarrage, pour chaque paire (cars[i], cars[i+1]) dans " +
	"<span style=\"color: #4EC9B0;\">TrainAlongRail</span>.<span style=\"color: #DCDCDC;\">CarsInOrder</span> : " +
	"<ul style=\"margin-left: 0; -qt-block-indent: 0;\"><li></li><li></li></ul><br/>" +
	"<br/>Chaque tick physique, pose / rotation / échelles sont mises à jour pour suivre les wagons (incl. courbes)." +
	"<br/>" )]
public sealed partial class TrainCouplingManager : Component, Component.IFixedUpdateSubscriber
{
	/// <summary>Largeur de la passerelle (en unités, axe latéral du bloc passerelle).</summary>
	[Property, DefaultValue( 44f )]
	public float GangwayWidth { get; set; } = 44f;

	/// <summary>Épaisseur (hauteur) de la passerelle en unités.</summary>
	[Property, DefaultValue( 12f )]
	public float GangwayHeight { get; set; } = 12f;

	/// <summary>Teinte du rectangle visuel (<code style="color: #DCDCDC; background-color: #111111; padding: 4px;">models/dev/box.vmdl</code>).</summary>
	[Property]
	public Color GangwayTint { get; set; } = new Color( 0.35f, 0.35f, 0.36f, 1f );

	/// <summary>Éditeur : dessine les segments passerelle en plus du mesh.</summary>
	[Property]
	[Description( "Éditeur : dessine les segments passerelle en plus du mesh." )]
	public bool ShowGangwayGizmo { get; set; }

	private struct CouplingInfo
	{
		public GameObject CarA;
		public GameObject CarB;
		public TrainGangwaySocket SocketBackA;
		public TrainGangwaySocket SocketFrontB;
		public GameObject GangwayGo;
		public GameObject VisualGo;
	}

	private readonly List<CouplingInfo> _couplings = new();

	/// <summary>
	/// Modèle de bloc-dev de s&d. Référence pour normaliser les échelles &mdash;
	/// quelle que soit la taille intrinsèque du modèle, <c>scale</c> = mesures voulues / taille modèle.
	/// </summary>
	private const string DevBoxVmdl = "models/dev/box.vmdl";

	/// <summary>
	/// Taille intrinsèque du modèle <see cref="DevBoxVmdl"/> en unités monde (cube d&eacute;
	/// 50&times;50&times;50, source r&eacute;elle du s&amp;d). Utilis&eacute;e comme r&eacute;f&eacute;rence pour
	/// convertir largeur/hauteur centim&eacute;triques en <c>LocalScale</c>.
	/// </summary>
	private const float DevBoxReferenceSize = 50f;

	protected override void OnStart()
	{
		SetupCouplings();
	}

	protected override void OnDestroy()
	{
		foreach ( var c in _couplings )
		{
			if ( c.GangwayGo is { IsValid: true } )
				c.GangwayGo.Destroy();
		}
		_couplings.Clear();
		base.OnDestroy();
	}

	// -------------------------------------------------------------------------
	// Setup
	// -------------------------------------------------------------------------

	private void SetupCouplings()
	{
		var alongRail = Components.Get<TrainAlongRail>();
		if ( alongRail?.CarsInOrder is null || alongRail.CarsInOrder.Count < 2 )
			return;

		for ( int i = 0; i < alongRail.CarsInOrder.Count - 1; i++ )
		{
			var carA = alongRail.CarsInOrder[i];
			var carB = alongRail.CarsInOrder[i + 1];

			if ( carA is null || !carA.IsValid || carB is null || !carB.IsValid )
				continue;

			var socketBack = FindSocket( carA, GangwaySocketSide.Back );
			var socketFront = FindSocket( carB, GangwaySocketSide.Front );

			var (goGangway, goVisual) = CreateGangway( i, carA, carB );
			_couplings.Add( new CouplingInfo
			{
				CarA = carA,
				CarB = carB,
				SocketBackA = socketBack,
				SocketFrontB = socketFront,
				GangwayGo = goGangway,
				VisualGo = goVisual
			} );
		}
	}

	/// <summary>Cherche le socket d'un côté donné sur un wagon.</summary>
	private static TrainGangwaySocket FindSocket( GameObject car, GangwaySocketSide side )
	{
		if ( car is null || !car.IsValid )
			return null;

		foreach ( var s in car.Components.GetAll<TrainGangwaySocket>( FindMode.InDescendants ) )
		{
			if ( s is not null && s.IsValid && s.Side == side )
				return s;
		}
		return null;
	}

	private (GameObject gangway, GameObject visual) CreateGangway( int index, GameObject carA, GameObject carB )
	{
		var goGangway = Scene.CreateObject( true );
		goGangway.Name = $"TrainGangway_{index}";
		goGangway.Tags.Add( "train" );

		var box = goGangway.Components.Create<BoxCollider>();
		box.IsTrigger = false;
		box.Scale = new Vector3( 1f, GangwayWidth, GangwayHeight );
		box.Center = Vector3.Zero;

		var marker = goGangway.Components.Create<TrainGangwayCars>();
		marker.CarA = carA;
		marker.CarB = carB;

		// Visuel : petit GameObject dédié avec ModelRenderer + dev/box.vmdl.
		var goVisual = Scene.CreateObject( true );
		goVisual.Name = "GangwayVisual";
		goVisual.Parent = goGangway;
		goVisual.LocalPosition = Vector3.Zero;
		goVisual.LocalRotation = Rotation.Identity;

		var renderer = goVisual.Components.Create<ModelRenderer>();
		renderer.Model = Model.Load( DevBoxVmdl );
		renderer.Tint = GangwayTint;
		renderer.RenderType = ModelRenderer.ShadowRenderType.On;

		return (goGangway, goVisual);
	}

	// -------------------------------------------------------------------------
	// Fixed update — mise à jour pose / rotation / échelle
	// -------------------------------------------------------------------------

	protected override void OnFixedUpdate()
	{
		UpdateGangways();
	}

	/// <summary>
	/// Positionne chaque GameObject de passerelle entre les deux caisses<br/>
	/// Vérité gameplay : BoxCollider (<see cref="GangwayWidth"/> &times; <see cref="GangwayHeight"/>)<br/>
	/// Visuel : <c>models/dev/box.vmdl</c> (taille intrin&egrave;que = <see cref="DevBoxReferenceSize"/> : scale = (mesure / 50))
	/// </summary>
	private void UpdateGangways()
	{
		var invReferenceSize = 1f / DevBoxReferenceSize;

		foreach ( var c in _couplings )
		{
			if ( c.CarA is null || !c.CarA.IsValid ||
				 c.CarB is null || !c.CarB.IsValid ||
				 c.GangwayGo is null || !c.GangwayGo.IsValid )
				continue;

			// Direction en plan entre les deux caisses (proche + flèche).
			var rawDir = (c.CarB.WorldPosition - c.CarA.WorldPosition).WithZ( 0f );
			if ( rawDir.LengthSquared < 1f )
				continue;

			var jointA = c.SocketBackA is { IsValid: true } sA
				? sA.GameObject.WorldPosition
				: GetDeckEdgeWorldTowardPartner( c.CarA, rawDir );
			var jointB = c.SocketFrontB is { IsValid: true } sB
				? sB.GameObject.WorldPosition
				: GetDeckEdgeWorldTowardPartner( c.CarB, -rawDir );

			var toB = jointB - jointA;
			var fullLength = toB.Length;

			// Garde-fou : si trop court (sockets aux mêmes endroits glitch), skip ce tick.
			if ( fullLength < 1f )
				continue;

			// Position/rotation du GameObject de couplage : centrée entre les deux sockets,
			// orientée vers B (Forward X local = direction du TrainWagon)
			var midWorld = (jointA + jointB) * 0.5f;
			var rotation = Rotation.LookAt( toB / fullLength, Vector3.Up );

			c.GangwayGo.WorldPosition = midWorld;
			c.GangwayGo.WorldRotation = rotation;

			// Collider : BoxCollider local Scale = (length, width, height) unités directement
			// (pas de conversion via le modèle dev/box, qui ne sert qu'au visuel)
			var physBox = c.GangwayGo.Components.Get<BoxCollider>();
			if ( physBox is not null )
			{
				physBox.Scale = new Vector3( fullLength, GangwayWidth, GangwayHeight );
			}

			// Visuel : scales normalisés pour le mesh dev/box (référence DevBoxReferenceSize).
			if ( c.VisualGo is { IsValid: true } )
			{
				c.VisualGo.LocalScale = new Vector3(
					fullLength * invReferenceSize,
					GangwayWidth * invReferenceSize,
					GangwayHeight * invReferenceSize );
			}
		}
	}

	// -------------------------------------------------------------------------
	// Debug editor gizmo
	// -------------------------------------------------------------------------

	protected override void DrawGizmos()
	{
		if ( !ShowGangwayGizmo )
			return;

		foreach ( var c in _couplings )
		{
			if ( c.CarA is null || !c.CarA.IsValid || c.CarB is null || !c.CarB.IsValid )
				continue;

			var rawDir = (c.CarB.WorldPosition - c.CarA.WorldPosition).WithZ( 0f );
			if ( rawDir.LengthSquared < 1f )
				continue;

			var a = c.SocketBackA is { IsValid: true }
				? c.SocketBackA.GameObject.WorldPosition
				: GetDeckEdgeWorldTowardPartner( c.CarA, rawDir );
			var b = c.SocketFrontB is { IsValid: true }
				? c.SocketFrontB.GameObject.WorldPosition
				: GetDeckEdgeWorldTowardPartner( c.CarB, -rawDir );

			var from = GameObject.WorldTransform.PointToLocal( a );
			var to = GameObject.WorldTransform.PointToLocal( b );
			Gizmo.Draw.Color = Color.Orange.WithAlpha( 0.9f );
			Gizmo.Draw.Line( from, to );

			Gizmo.Draw.Color = Color.Green.WithAlpha( 0.35f );
			var mid = (from + to) * 0.5f;
			Gizmo.Draw.LineBBox( BBox.FromPositionAndSize( mid, new Vector3( 16f, 16f, 16f ) ) );
		}
	}
}

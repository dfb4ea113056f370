using Sandbox;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Isometric-style occlusion: trace camera -> player. The first valid blocker is hidden.
/// Each frame the hidden set is recalculated: no stacking of objects that remain invisible far away.
/// If OcclusionMaterial is set: applied to all renderers. Otherwise renderers are disabled.
/// </summary>
public sealed class CameraOcclusion : Component
{
	/// <summary>Tag marking tree foliage (see <see cref="IsFoliage"/>).</summary>
	public const string TreeFoliageTag = "tree_foliage";

	[Property] public GameObject Camera { get; set; }
	[Property] public GameObject Target { get; set; }
	[Property] public bool DebugLog { get; set; }

	/// <summary>GameObject names to never hide (e.g. "World"). Comma-separated.</summary>
	[Property] public string ExcludeNames { get; set; } = "World";

	/// <summary>Never hide an object that has more than this many renderers. 0 = no limit.</summary>
	[Property] public int MaxRenderersToHide { get; set; } = 15;

	/// <summary>Seconds with clear line of sight before restoring all (reduces flicker at boundary).</summary>
	[Property] public float RestoreDelaySeconds { get; set; } = 0.25f;

	/// <summary>When <see cref="OcclusionMaterial"/> is set: apply it to renderers we hide. When empty: disable the renderer (invisible).</summary>
	[Property, Description( "Si défini : appliqué à tous les renderers masqués. Sinon désactivation du renderer." )]
	public Material OcclusionMaterial { get; set; }

	private readonly HashSet<ModelRenderer> _hiddenRenderers = new();
	private TimeSince _sinceUnobstructedRay = 999f;
	private TimeSince _lastLog;

	/// <summary>Tags to exclude from occlusion. Comma-separated.</summary>
	[Property] public string ExcludeTags { get; set; } = "";

	/// <summary>If set: only occlude objects with one of these tags. Empty = all.</summary>
	[Property] public string IncludeTags { get; set; } = "";
	/// <summary>Max successive obstacles on the camera -> player ray.</summary>
	[Property, Range( 1, 16 ), DefaultValue( 8 )]
	public int MaxOcclusionChain { get; set; } = 8;

	protected override void OnUpdate()
	{
		var target = ResolveTarget();
		var camera = ResolveCamera();
		if ( target == null || camera == null )
			return;

		// Rayon caméra -> joueur : chaque obstacle touché est ignoré par le rayon suivant.
		var blockers = new HashSet<ModelRenderer>();
		var bounds = target.GetBounds();
		var trace = Scene.Trace.Ray( camera.WorldPosition, (bounds.Mins + bounds.Maxs) * 0.5f ).IgnoreGameObjectHierarchy( target );
		for ( var i = 0; i < MaxOcclusionChain; i++ )
		{
			var hit = trace.Run();
			if ( !hit.Hit )
				break;
			trace = trace.IgnoreGameObjectHierarchy( hit.GameObject );

			var occluder = string.IsNullOrWhiteSpace( IncludeTags ) ? hit.GameObject : FindSmallestDescendantWithTag( hit.GameObject, IncludeTags );
			if ( occluder == null || IsExcludedName( occluder.Name ) || IsExcludedName( occluder.Root.Name ) || HierarchyHasAnyTag( occluder, ExcludeTags ) )
				continue;

			var renderers = new HashSet<ModelRenderer>();
			CollectRenderers( occluder, renderers );
			if ( MaxRenderersToHide <= 0 || renderers.Count <= MaxRenderersToHide )
				blockers.UnionWith( renderers );
		}

		if ( blockers.Count > 0 )
			_sinceUnobstructedRay = 0f;
		else if ( _sinceUnobstructedRay < RestoreDelaySeconds )
			return;

		foreach ( var mr in _hiddenRenderers.Where( mr => mr.IsValid() && !blockers.Contains( mr ) ) )
			SetOccluded( mr, false );
		foreach ( var mr in blockers )
			SetOccluded( mr, true );
		_hiddenRenderers.Clear();
		_hiddenRenderers.UnionWith( blockers );

		if ( DebugLog && _lastLog > 1f )
		{
			_lastLog = 0f;
			Log.Info( $"[CameraOcclusion] {_hiddenRenderers.Count} renderer(s) masqué(s)" );
		}
	}

	private void SetOccluded( ModelRenderer mr, bool hidden )
	{
		if ( OcclusionMaterial != null )
			mr.MaterialOverride = hidden ? OcclusionMaterial : null;
		else
			mr.Enabled = !hidden;
	}


	private void CollectRenderers( GameObject occluderRoot, HashSet<ModelRenderer> into )
	{
		foreach ( var mr in occluderRoot.Components.GetAll<ModelRenderer>( FindMode.InSelf | FindMode.InDescendants ) )
		{
			if ( mr.IsValid() )
				into.Add( mr );
		}
	}

	/// <summary>True if the renderer belongs to tree foliage (tag or <c>Canopy</c> parent).</summary>
	private static bool IsFoliage( ModelRenderer mr )
	{
		if ( mr == null || !mr.IsValid() )
			return false;

		var go = mr.GameObject;
		if ( HierarchyHasAnyTag( go, TreeFoliageTag ) )
			return true;

		for ( var walk = go; walk != null; walk = walk.Parent )
		{
			if ( string.Equals( walk.Name, "Canopy", StringComparison.OrdinalIgnoreCase ) )
				return true;
		}

		return false;
	}

	/// <summary>Walk up to find the TreeFallLoot root that owns this object, if any.</summary>
	private static GameObject ExpandToTreeFallLootRoot( GameObject go )
	{
		if ( go == null )
			return null;

		GameObject hit = null;
		for ( var walk = go; walk != null; walk = walk.Parent )
		{
			if ( walk.Components.Get<TreeFallLoot>( FindMode.InSelf ) != null )
				hit = walk;
		}

		return hit ?? go;
	}

	/// <summary>Public for player look raycast to ignore currently hidden objects.</summary>
	public HashSet<GameObject> GetOccluderRootsToIgnoreForLook()
	{
		var set = new HashSet<GameObject>();
		foreach ( var mr in _hiddenRenderers )
		{
			if ( !mr.IsValid() )
				continue;
			set.Add( ExpandToTreeFallLootRoot( mr.GameObject ) );
		}

		return set;
	}

	private GameObject ResolveTarget()
	{
		if ( Target != null )
			return Target;

		if ( Connection.Local == null )
			return null;

		foreach ( var pc in Scene.GetAllComponents<PlayerController>() )
		{
			if ( pc.Network.Owner == Connection.Local )
				return pc.GameObject;
		}
		return null;
	}

	private GameObject ResolveCamera()
	{
		if ( Camera != null )
			return Camera;

		var cam = Scene.GetAllComponents<CameraComponent>().FirstOrDefault( c => c.IsMainCamera );
		return cam?.GameObject ?? GameObject;
	}

	// Deepest descendant that has one of the tags, or this GameObject if it (or a descendant) has one; otherwise null.
	private GameObject FindSmallestDescendantWithTag( GameObject go, string commaSeparatedTags )
	{
		if ( string.IsNullOrWhiteSpace( commaSeparatedTags ) || go == null )
			return null;
		foreach ( var child in go.Children )
		{
			if ( child == null )
				continue;
			var deeper = FindSmallestDescendantWithTag( child, commaSeparatedTags );
			if ( deeper != null )
				return deeper;
		}
		if ( !GameObjectHasAnyTag( go, commaSeparatedTags ) && !DescendantHasAnyTag( go, commaSeparatedTags ) )
			return null;
		return go;
	}

	private bool IsExcludedName( string name )
	{
		if ( string.IsNullOrWhiteSpace( ExcludeNames ) )
			return false;
		foreach ( var n in ExcludeNames.Split( ',' ) )
		{
			if ( string.Equals( n.Trim(), name, StringComparison.OrdinalIgnoreCase ) )
				return true;
		}
		return false;
	}

	private static bool DescendantHasAnyTag( GameObject go, string commaSeparatedTags )
	{
		if ( string.IsNullOrWhiteSpace( commaSeparatedTags ) || go == null )
			return false;
		if ( GameObjectHasAnyTag( go, commaSeparatedTags ) )
			return true;
		foreach ( var child in go.Children )
		{
			if ( child != null && DescendantHasAnyTag( child, commaSeparatedTags ) )
				return true;
		}
		return false;
	}

	private static bool GameObjectHasAnyTag( GameObject go, string commaSeparatedTags )
	{
		if ( string.IsNullOrWhiteSpace( commaSeparatedTags ) || go == null )
			return false;
		foreach ( var t in commaSeparatedTags.Split( ',' ) )
		{
			var tag = t.Trim();
			if ( tag.Length > 0 && go.Tags.Has( tag ) )
				return true;
		}
		return false;
	}

	// True if go or any ancestor has one of the tags.
	private static bool HierarchyHasAnyTag( GameObject go, string commaSeparatedTags )
	{
		if ( string.IsNullOrWhiteSpace( commaSeparatedTags ) )
			return false;
		var tagNames = commaSeparatedTags.Split( ',' );
		for ( var walk = go; walk != null; walk = walk.Parent )
		{
			foreach ( var t in tagNames )
			{
				var tag = t.Trim();
				if ( tag.Length > 0 && walk.Tags.Has( tag ) )
					return true;
			}
		}
		return false;
	}
}

// Stand-in for the game engine: the render world of a scene and the objects drawn in it, which only hold their
// values here.
namespace Sandbox;

public class SceneWorld
{
}

public class SceneObject : IValid
{
	private bool deleted;

	public SceneObject( SceneWorld world ) => World = world;

	public SceneWorld World { get; }
	public Transform Transform { get; set; } = new( Vector3.Zero, Rotation.Identity );
	public bool RenderingEnabled { get; set; } = true;
	public SceneObjectFlags Flags { get; } = new();
	public RenderAttributes Attributes { get; } = new();

	public bool IsValid => !deleted;

	public void Delete() => deleted = true;
}

public class SceneObjectFlags
{
	public bool CastShadows { get; set; } = true;
	public bool IsOpaque { get; set; } = true;
	public bool IsTranslucent { get; set; }
}

/// <summary>Values handed to the shader; nothing is drawn, so they are not kept.</summary>
public class RenderAttributes
{
	public void Set( string name, Texture texture )
	{
	}

	public void SetCombo( string name, int value )
	{
	}
}

/// <summary>A line through points; StartLine begins a new one.</summary>
public class SceneLineObject : SceneObject
{
	public SceneLineObject( SceneWorld world ) : base( world )
	{
	}

	public CapStyle StartCap { get; set; }
	public CapStyle EndCap { get; set; }
	public FaceMode Face { get; set; }

	public void StartLine()
	{
	}

	public void AddLinePoint( Vector3 position, Vector3 normal, Color color, float width, float textureCoord )
	{
	}

	public void EndLine()
	{
	}

	public enum CapStyle
	{
		Rounded
	}

	public enum FaceMode
	{
		Normal
	}
}

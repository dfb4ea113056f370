// Stand-in for the game engine: a sprite asset, its animations and their frames (built in code).
namespace Sandbox;

public class Sprite : Resource
{
	public List<Animation> Animations { get; set; } = new();

	/// <summary>The animation at <paramref name="index"/>, null when there is none.</summary>
	public Animation GetAnimation( int index ) => index >= 0 && index < Animations.Count ? Animations[index] : null;

	public class Animation
	{
		public string Name { get; set; }

		/// <summary>Frames shown per second.</summary>
		public float FrameRate { get; set; }

		public List<Frame> Frames { get; set; } = new();
	}

	public class Frame
	{
		public Texture Texture { get; set; }
	}
}

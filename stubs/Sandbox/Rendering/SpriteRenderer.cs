// Stand-in for the game engine: draws a sprite. Drawing only holds values; the animation really plays: each
// frame it advances by Time.Delta * PlaybackSpeed at the animation's FrameRate, and every time the last frame
// has been shown it starts over and OnAnimationEnd gets the animation's name.
using Sandbox.Rendering;

namespace Sandbox;

public class SpriteRenderer : Component
{
	private Sprite sprite;
	private Sprite.Animation playing;
	private int frameIndex;
	private float frameTime;

	/// <summary>Setting another sprite stops the animation that played.</summary>
	[Property] public Sprite Sprite
	{
		get => sprite;
		set
		{
			if ( sprite == value )
				return;
			sprite = value;
			playing = null;
			CurrentFrameIndex = 0;
		}
	}

	[Property] public string StartingAnimationName { get; set; }
	[Property] public float PlaybackSpeed { get; set; } = 1f;

	/// <summary>Called with the animation's name each time it ends (and starts over).</summary>
	public Action<string> OnAnimationEnd { get; set; }

	/// <summary>The frame shown; setting it starts that frame anew.</summary>
	public int CurrentFrameIndex
	{
		get => frameIndex;
		set
		{
			frameIndex = value;
			frameTime = 0f;
		}
	}

	[Property] public Vector2 Size { get; set; }
	[Property] public Color Color { get; set; } = Color.White;
	[Property] public Color OverlayColor { get; set; }
	[Property] public BillboardMode Billboard { get; set; }
	[Property] public FilterMode TextureFilter { get; set; }
	[Property] public bool FlipHorizontal { get; set; }
	[Property] public bool IsSorted { get; set; }
	[Property] public bool Lighting { get; set; }
	[Property] public bool Opaque { get; set; }
	[Property] public bool Shadows { get; set; }
	[Property] public float AlphaCutoff { get; set; }

	/// <summary>
	/// Plays the sprite's animation of that name (StartingAnimationName, else the first, when none is given),
	/// from frame 0 unless it is the one already playing.
	/// </summary>
	public void PlayAnimation( string name = null )
	{
		name ??= StartingAnimationName;
		var animation = name is null ? sprite?.GetAnimation( 0 ) : sprite?.Animations.FirstOrDefault( a => a.Name == name );
		if ( animation == playing )
			return;
		playing = animation;
		CurrentFrameIndex = 0;
	}

	protected internal override void OnUpdate()
	{
		var animation = playing;
		if ( animation is null || animation.FrameRate <= 0f || animation.Frames.Count == 0 )
			return;

		frameTime += Time.Delta * PlaybackSpeed;
		var frameLength = 1f / animation.FrameRate;
		while ( frameTime >= frameLength && playing == animation )
		{
			frameTime -= frameLength;
			frameIndex++;
			if ( frameIndex < animation.Frames.Count )
				continue;
			frameIndex = 0;
			OnAnimationEnd?.Invoke( animation.Name );
		}
	}

	/// <summary>How the sprite faces the camera (the names the games use).</summary>
	public enum BillboardMode
	{
		Always,
		Y,
		YAxis,
		YAxisLock,
		PerAxis,
		CameraFacing,
		CameraPlane,
		PreserveWorldPosition
	}
}

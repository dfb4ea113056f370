// Stand-in for the game engine: sounds. Nothing is heard here: playing gives a handle that holds its values.
namespace Sandbox;

public static class Sound
{
	public static SoundHandle Play( SoundEvent sound, Vector3 position ) => new();
}

public class SoundHandle
{
	public float Volume { get; set; } = 1f;
}

/// <summary>Plays its SoundEvent at its position (silently here).</summary>
public class SoundPointComponent : Component
{
	public SoundEvent SoundEvent { get; set; }
	public bool PlayOnStart { get; set; }
	public bool StopOnNew { get; set; }
	public bool SoundOverride { get; set; }
	public float Volume { get; set; } = 1f;
	public float Pitch { get; set; } = 1f;
	public bool Force2d { get; set; }
	public bool DistanceAttenuationOverride { get; set; }
	public bool DistanceAttenuation { get; set; }
	public float Distance { get; set; }
	public bool OcclusionOverride { get; set; }
	public bool Occlusion { get; set; }
	public float OcclusionRadius { get; set; }
	public bool ReflectionOverride { get; set; }
	public bool Reflections { get; set; }

	public void StartSound()
	{
	}
}

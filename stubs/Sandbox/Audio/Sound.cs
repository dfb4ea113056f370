// Stand-in for the game engine: sounds. Nothing is heard here: playing gives a handle that holds its values.
namespace Sandbox;

public static class Sound
{
	public static SoundHandle Play( SoundEvent sound, Vector3 position ) => new();
}

public class SoundHandle
{
	[Property] public float Volume { get; set; } = 1f;
}

/// <summary>Plays its SoundEvent at its position (silently here).</summary>
public class SoundPointComponent : Component
{
	[Property] public SoundEvent SoundEvent { get; set; }
	[Property] public bool PlayOnStart { get; set; }
	[Property] public bool StopOnNew { get; set; }
	[Property] public bool SoundOverride { get; set; }
	[Property] public float Volume { get; set; } = 1f;
	[Property] public float Pitch { get; set; } = 1f;
	[Property] public bool Force2d { get; set; }
	[Property] public bool DistanceAttenuationOverride { get; set; }
	[Property] public bool DistanceAttenuation { get; set; }
	[Property] public float Distance { get; set; }
	[Property] public bool OcclusionOverride { get; set; }
	[Property] public bool Occlusion { get; set; }
	[Property] public float OcclusionRadius { get; set; }
	[Property] public bool ReflectionOverride { get; set; }
	[Property] public bool Reflections { get; set; }

	public void StartSound()
	{
	}
}

/*
 * Keeps sound and music volumes in memory, loading them from a JSON data file on first use of any
 * member; setVolume changes only memory until save writes both values back. Every value is clamped
 * to 0..1.
 */
namespace Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

public static class SoundSettings
{
    private const string settingsFileName = "sound_settings.json";

    private static float soundsVolume = 1f;
    private static float musicVolume = 1f;
    private static bool isLoaded;

    public static float getVolume(AudioChannel channel)
    {
        loadIfNeeded();
        // Any channel other than Music uses the sounds volume.
        return (channel == AudioChannel.Music) ? musicVolume : soundsVolume;
    }

    public static void setVolume(AudioChannel channel, float value)
    {
        loadIfNeeded();
        value = Math.Clamp(value, 0f, 1f);

        if (channel == AudioChannel.Music)
            musicVolume = value;
        else
            soundsVolume = value;
    }

    public static void save()
    {
        loadIfNeeded();

        var data = new SoundSettingsData
        {
            SoundsVolume = soundsVolume,
            MusicVolume = musicVolume,
        };

        FileSystem.Data.WriteJson(settingsFileName, data);
    }

    static void loadIfNeeded()
    {
        if (isLoaded)
            return;

        // Marked loaded before reading, so a missing file is tried only once and the defaults of 1
        // remain.
        isLoaded = true;

        var data = FileSystem.Data.ReadJson<SoundSettingsData>(settingsFileName);
        if (data is null)
            return;

        // Stored values are clamped again, so an edited file cannot push volume past 1.
        soundsVolume = Math.Clamp(data.SoundsVolume, 0f, 1f);
        musicVolume = Math.Clamp(data.MusicVolume, 0f, 1f);
    }

    sealed class SoundSettingsData
    {
        [DefaultValue(1f)]
        public float SoundsVolume { get; set; } = 1f;

        [DefaultValue(1f)]
        public float MusicVolume { get; set; } = 1f;
    }
}

// Stand-in for UnityEngine.AudioListener and the audio filters (part of the UnityEngine stand-in, see
// README). Nothing is heard; the settings are kept for the game to read.
namespace UnityEngine
{
    public enum AudioReverbPreset
    {
        Off, Generic, PaddedCell, Room, Bathroom, Livingroom, Stoneroom, Auditorium, Concerthall, Cave, Arena, Hangar,
        CarpetedHallway, Hallway, StoneCorridor, Alley, Forest, City, Mountains, Quarry, Plain, ParkingLot, SewerPipe,
        Underwater, Drugged, Dizzy, Psychotic, User,
    }

    public class AudioListener : Behaviour
    {
        static AudioListener() => EngineLoop.Resetting += () => volume = 1f;

        /// <summary>Master volume of all sound, 0..1 (the game's settings set it).</summary>
        public static float volume { get; set; } = 1f;
    }

    public class AudioLowPassFilter : Behaviour
    {
        float m_CutoffFrequency = 5000f;

        public float cutoffFrequency { get => m_CutoffFrequency; set => m_CutoffFrequency = Mathf.Clamp(value, 10f, 22000f); }
    }

    public class AudioReverbFilter : Behaviour
    {
        AudioReverbPreset m_ReverbPreset = AudioReverbPreset.User;
        float m_ReverbLevel;

        public AudioReverbPreset reverbPreset { get => m_ReverbPreset; set => m_ReverbPreset = value; }
        public float reverbLevel { get => m_ReverbLevel; set => m_ReverbLevel = Mathf.Clamp(value, -10000f, 2000f); }
    }
}

// Stand-in for UnityEngine.AudioSource (part of the UnityEngine stand-in, see README): no sound is
// made; the settings and the playback state (playing, position in the clip) are kept for the game to read.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }

    public class AudioSource : Behaviour
    {
        AudioClip m_Clip;
        bool m_Loop;
        bool m_PlayOnAwake = true;
        float m_Volume = 1f, m_Pitch = 1f, m_SpatialBlend, m_MinDistance = 1f, m_MaxDistance = 500f, m_DopplerLevel = 1f;
        AudioRolloffMode m_RolloffMode = AudioRolloffMode.Logarithmic;
        AnimationCurve[] m_Curves = new AnimationCurve[4];

        [NonSerialized] bool m_Playing;
        [NonSerialized] float m_Time;
        [NonSerialized] bool m_On;              // enabled and active as of the last tick or Play
        [NonSerialized] int m_LastTick = -1;    // frame of the last tick; a gap means the object was inactive
        [NonSerialized] internal int oneShots;  // PlayOneShot calls, for tests

        public AudioClip clip
        {
            get => m_Clip;
            set { if (!ReferenceEquals(m_Clip, value)) { m_Clip = value; m_Playing = false; m_Time = 0f; } }
        }

        public bool loop { get => m_Loop; set => m_Loop = value; }
        public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public float pitch { get => m_Pitch; set => m_Pitch = Mathf.Clamp(value, -3f, 3f); }
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = Mathf.Clamp01(value); }
        public float minDistance { get => m_MinDistance; set => m_MinDistance = Mathf.Max(0f, value); }
        public float maxDistance { get => m_MaxDistance; set => m_MaxDistance = Mathf.Max(0f, value); }
        public float dopplerLevel { get => m_DopplerLevel; set => m_DopplerLevel = Mathf.Clamp(value, 0f, 5f); }
        public AudioRolloffMode rolloffMode { get => m_RolloffMode; set => m_RolloffMode = value; }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => m_Curves[(int)type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => m_Curves[(int)type];

        /// <summary>Enabled, on an active object, and not switched off since the last tick went unnoticed.</summary>
        bool Live => enabledCalled && m_LastTick >= Time.frameCount - 1;

        /// <summary>True from Play until the clip's length / |pitch| has passed (never for a loop), unless stopped or disabled.</summary>
        public bool isPlaying => m_Playing && m_Clip != null && Live;

        public void Play()
        {
            if (!enabledCalled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            m_On = true;
            m_LastTick = Time.frameCount;
            m_Playing = m_Clip != null;
            m_Time = 0f;
        }

        public void Stop() { m_Playing = false; m_Time = 0f; }

        /// <summary>Nothing is kept audible; the call is only counted.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; }
            if (enabledCalled) oneShots++;
        }

        internal override bool Ticks => true;

        /// <summary>A source added now is enabled with no clip, so playOnAwake has nothing to start.</summary>
        internal override void OnAddedToGameObject()
        {
            m_On = m_GameObject.activeInHierarchy;
            m_LastTick = Time.frameCount;
        }

        /// <summary>Follows enabling (playOnAwake starts the clip) and disabling (stops it), and advances the playback position.</summary>
        internal override void EngineTick()
        {
            bool on = Live;
            m_LastTick = Time.frameCount;
            if (!enabledCalled) { m_On = false; m_Playing = false; return; }
            if (!on || !m_On)
            {
                m_On = true;
                m_Playing = false;
                if (m_PlayOnAwake && m_Clip != null) Play();
                return;
            }
            if (!m_Playing || m_Clip == null) return;
            float length = m_Clip.length;
            m_Time += Time.unscaledDeltaTime * Mathf.Abs(m_Pitch);
            if (m_Time < length) return;
            if (m_Loop) m_Time = length > 0f ? m_Time % length : 0f;
            else Stop();
        }
    }
}

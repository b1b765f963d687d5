using System.Collections.Generic;
using UnityEngine;

namespace ValviRo.Audio
{
    /// <summary>
    /// The sound bank by id. The recorded sounds are art that is not in the sources, so each id
    /// gets a silent placeholder clip, made once and cached; Play and PlayAt still play it through
    /// a one-shot AudioSource that removes itself when the clip ends.
    /// </summary>
    public static class GameAudio
    {
        const int Frequency = 22050;

        static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        /// <summary>The clip for an id; "hum" and "rain" are looped by their callers.</summary>
        public static AudioClip Get(string id)
        {
            if (clips.TryGetValue(id, out AudioClip clip) && clip != null) return clip;
            // Loops get two seconds so a looping source has something to cycle; one-shots half a second.
            float seconds = id == "hum" || id == "rain" ? 2f : 0.5f;
            clip = AudioClip.Create(id, (int)(Frequency * seconds), 1, Frequency, false);
            clip.SetData(new float[clip.samples], 0);
            clips[id] = clip;
            return clip;
        }

        /// <summary>A flat (2-D) one-shot.</summary>
        public static void Play(string id, float volume = 1f, float pitch = 1f) => Spawn(id, null, volume, pitch);

        /// <summary>A 3-D one-shot at a world point.</summary>
        public static void PlayAt(string id, Vector3 position, float volume, float pitch = 1f) => Spawn(id, position, volume, pitch);

        static void Spawn(string id, Vector3? position, float volume, float pitch)
        {
            AudioClip clip = Get(id);
            var go = new GameObject("OneShot_" + id);
            if (position.HasValue) go.transform.position = position.Value;
            AudioSource source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.clip = clip;
            source.volume = volume;
            source.pitch = pitch;
            source.spatialBlend = position.HasValue ? 1f : 0f;
            source.Play();
            Object.Destroy(go, clip.length / Mathf.Max(0.05f, Mathf.Abs(pitch)) + 0.1f);
        }
    }
}

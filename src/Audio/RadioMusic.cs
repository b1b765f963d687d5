using System;
using System.Threading.Tasks;
using UnityEngine;

namespace ValviRo.Audio
{
    /// <summary>
    /// The radio's own tracks, used when Resources/Music holds no songs. The music is art that is
    /// not in the sources, so each track is a silent placeholder of its full length; it is still
    /// handed back at once and "rendered" off the main thread, as Radio expects, and renders the
    /// same on every peer.
    /// </summary>
    public static class RadioMusic
    {
        const int Frequency = 11025;
        const float Seconds = 60f;

        static readonly string[] Names = { "Island Drift", "Low Tide", "Palm Shade", "Night Swim" };

        public static int TrackCount => Names.Length;

        public static string TrackName(int index) => Names[index];

        /// <summary>
        /// Returns the track's clip at once, before its samples exist; onRendered gets the samples
        /// and the clip later, possibly on another thread, and the caller writes them in.
        /// </summary>
        public static AudioClip StartTrack(int index, Action<float[], AudioClip> onRendered)
        {
            int length = (int)(Frequency * Seconds);
            AudioClip clip = AudioClip.Create("Radio_" + Names[index], length, 1, Frequency, false);
            Task.Run(() => onRendered(new float[length], clip));
            return clip;
        }
    }
}

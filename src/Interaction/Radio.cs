using System.Collections.Generic;
using Mirror;
using UnityEngine;
using ValviRo.Audio;
using ValviRo.Player;

namespace ValviRo.Interaction
{
    /// <summary>
    /// A synced music player in the shop - every visitor hears the same song,
    /// and anyone can change it by interacting with the radio (click for the next
    /// track, off after the last). Server-authoritative: the server owns the
    /// current track, clients just play the clip their hook hands them.
    /// </summary>
    public class Radio : NetworkBehaviour, IInteractable
    {
        private AudioClip[] clips;
        private string[] names;
        private AudioSource source;

        // -1 = off, otherwise an index into clips.
        [SyncVar(hook = nameof(OnTrackChanged))]
        private int trackIndex = -1;

        /// <summary>
        /// With no clips the prompt never indexes names; otherwise trackIndex is only ever -1 or
        /// below clips.Length, so names[trackIndex] stays in range.
        /// </summary>
        public string InteractPrompt
        {
            get
            {
                if (clips == null || clips.Length == 0) return "Radio (no music available)";
                if (trackIndex >= 0) return "[E] Next track (now: " + names[trackIndex] + ")";
                return "[E] Turn on the radio";
            }
        }

        private void Awake()
        {
            // Song files in Resources/Music are the preferred source, ordered by
            // asset name. No files -> procedural tracks from RadioMusic.
            AudioClip[] loaded = Resources.LoadAll<AudioClip>("Music");
            if (loaded.Length != 0)
            {
                clips = loaded;
                names = new string[loaded.Length];
                for (int i = 0; i < loaded.Length; i++) names[i] = loaded[i].name;
            }
            else
            {
                // Procedural clips are handed back before their samples exist; OnTrackRendered
                // fills them in later, so a track may be selected while still silent.
                int count = RadioMusic.TrackCount;
                clips = new AudioClip[count];
                names = new string[count];
                for (int i = 0; i < count; i++)
                {
                    names[i] = RadioMusic.TrackName(i);
                    clips[i] = RadioMusic.StartTrack(i, OnTrackRendered);
                }
            }

            source = GetComponent<AudioSource>();
            // Falls back to adding a source so the radio works on objects placed without one.
            if (source == null) source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true;
            source.spatialBlend = 1f;               // fully 3D
            source.rolloffMode = AudioRolloffMode.Linear;
            // Linear rolloff means silence beyond 25 units rather than a long faint tail.
            source.maxDistance = 25f;
            source.volume = 0.8f;
        }

        // Rendered samples may arrive from a background thread; they are queued
        // here and written into their clip on the main thread.
        private readonly Queue<KeyValuePair<AudioClip, float[]>> rendered = new Queue<KeyValuePair<AudioClip, float[]>>();
        private readonly object renderedLock = new object();

        private void OnTrackRendered(float[] samples, AudioClip clip)
        {
            lock (renderedLock)
                rendered.Enqueue(new KeyValuePair<AudioClip, float[]>(clip, samples));
        }

        private void Update()
        {
            KeyValuePair<AudioClip, float[]> filled = new KeyValuePair<AudioClip, float[]>();
            bool hasFilled;
            lock (renderedLock)
            {
                hasFilled = rendered.Count > 0;
                if (hasFilled) filled = rendered.Dequeue();
            }

            // Only one rendered clip is written per frame, so several finished tracks drain over
            // successive frames.
            if (!hasFilled || filled.Key == null) return;
            // SetData must run on the main thread, which is why the render callback only queues.
            filled.Key.SetData(filled.Value, 0);
            // If this track was waiting on its samples and is now current, start it.
            if (trackIndex >= 0 && trackIndex < clips.Length && clips[trackIndex] == filled.Key)
                ApplyTrack(trackIndex);
        }

        /// <summary>
        /// The hook does not fire for the value a client joins with, so the current track is
        /// applied here by hand.
        /// </summary>
        public override void OnStartClient()
        {
            base.OnStartClient();
            // Late joiners hear the same song as everyone else.
            ApplyTrack(trackIndex);
        }

        public bool CanInteract(PlayerInteractor interactor) => true;

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            if (clips == null || clips.Length == 0)
            {
                HudNotice.Show("The radio has nothing to play yet.");
                return;
            }
            GameAudio.Play("click", 0.6f, 1f);
            CmdNextTrack();
        }

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }

        [Command(requiresAuthority = false)]
        private void CmdNextTrack(NetworkConnectionToClient sender = null)
        {
            // Any client may call this, so the sender's distance is checked on the server before
            // the track changes.
            if (!ServerReach.Near(sender, transform.position)) return;
            if (clips == null || clips.Length == 0) return;

            int next = trackIndex + 1;
            // With 3 clips the cycle is -1, 0, 1, 2, -1: one press past the last track turns the
            // radio off.
            trackIndex = next >= clips.Length ? -1 : next;
        }

        private void OnTrackChanged(int oldValue, int newValue)
        {
            ApplyTrack(newValue);
            // names is bounds-checked separately because the hook can fire before Awake has filled
            // it on some clients.
            if (newValue >= 0 && names != null && newValue < names.Length)
                HudNotice.Show("Radio: " + names[newValue]);
        }

        private void ApplyTrack(int index)
        {
            if (source == null) return;

            // Any index outside clips, including -1 for off, stops playback.
            if (clips == null || index < 0 || index >= clips.Length)
            {
                source.Stop();
                return;
            }

            source.clip = clips[index];
            source.Play();
        }
    }
}

/*
 * Picks a target cloud cover and rain amount each frame from a forced value, a sleep-clock
 * override, or a seeded forecast for the current slot of the networked clock. It then eases the
 * shared WeatherState values toward that target. Heavy rain schedules lightning flashes followed
 * by delayed thunder. A particle rig and a looping rain sound are built lazily once a view camera
 * exists; they follow that camera and are thinned or muted indoors. Awake and OnDestroy zero
 * WeatherState so no stale weather outlives the component.
 */
using UnityEngine;
using ValviRo.Audio;
using ValviRo.Interaction;
using ValviRo.Player;

namespace ValviRo.World
{
    /// <summary>
    /// Weather as one shared hour. A deterministic forecast derived from the
    /// cycle clock (so everyone's weather matches, no sync needed): Clear,
    /// Overcast or Rain, 200 seconds per forecast hour. Drives
    /// WeatherState.Overcast, .Rain and .Flash, plus the (outdoor-only)
    /// particle rain and its sound.
    /// </summary>
    public class WeatherSystem : MonoBehaviour
    {
        public const float SlotSeconds = 200f; // one forecast hour

        public static WeatherSystem Instance { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (FindAnyObjectByType<WeatherSystem>() != null) return;
            new GameObject("WeatherSystem").AddComponent<WeatherSystem>();
        }

        /// <summary>
        /// over and rain chase their targets at fixed rates. flash decays toward 0, and a
        /// nextThunder of 0 means no strike is scheduled.
        /// </summary>
        private float over, rain;        // smoothed current
        private float targetOver, targetRain;
        private float flash, nextThunder;

        private ParticleSystem rainPs;
        private AudioSource rainAudio, thunderAudio;
        private Camera cam;

        /// <summary>Force a specific weather (ignores the clock).</summary>
        public static (float over, float rain)? Forced;

        private void Awake()
        {
            Instance = this;
            WeatherState.Overcast = 0f;
            WeatherState.Rain = 0f;
            WeatherState.Flash = 0f;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            WeatherState.Overcast = 0f;
            WeatherState.Rain = 0f;
            WeatherState.Flash = 0f;
        }

        /// <summary>The forecast for a given forecast-hour slot (0 clear, 1 overcast, 2 rain). Hour 0 is always clear.</summary>
        public static int KindForSlot(long slot)
        {
            if (slot <= 0) return WeatherState.Clear;
            // Seeding with the slot number gives every client the same draw for the same slot.
            // Below 0.55 is clear, 0.55 to 0.80 is overcast and the rest is rain, so roughly 55,
            // 25 and 20 percent.
            double r = new System.Random((int)(slot * 7919L + 13L)).NextDouble();
            return r < 0.55 ? WeatherState.Clear : (r < 0.80 ? 1 : WeatherState.Raining);
        }

        private void ComputeTarget()
        {
            // Forced wins first, then a non-negative SleepClock override, then the clock forecast.
            if (Forced.HasValue) { targetOver = Forced.Value.over; targetRain = Forced.Value.rain; return; }
            int kind;
            int ovr = SleepClock.Instance != null ? SleepClock.Instance.WeatherOverride : -1;
            if (ovr >= 0) kind = ovr;
            else
            {
                // For example, network time 450 with offset 0 gives 2.25 cycles, which is slot 2.
                double cycle = (Mirror.NetworkTime.time + SleepClock.Offset) / SlotSeconds;
                kind = KindForSlot((long)Mathf.Floor((float)cycle));
            }
            targetOver = kind == 1 ? 0.65f : (kind == WeatherState.Clear ? 0.08f : 0.95f);
            targetRain = kind == WeatherState.Raining ? 1f : 0f;
        }

        private void EnsureRig()
        {
            if (rainPs != null) return;

            var go = new GameObject("Rain");
            go.transform.SetParent(transform, false);
            rainPs = go.AddComponent<ParticleSystem>();
            // The system is configured while stopped and is started only by the Play call at the
            // end.
            rainPs.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = rainPs.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = 1.1f;
            main.startSpeed = 0f;
            main.startSize = 0.032f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 2500;
            main.startColor = new Color(0.75f, 0.85f, 1f, 0.45f);
            var vel = rainPs.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(-1.5f, 1.5f);
            vel.y = new ParticleSystem.MinMaxCurve(-23f, -19f);
            vel.z = new ParticleSystem.MinMaxCurve(-1.5f, 1.5f);
            var shape = rainPs.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The emitter is a thin 36 by 36 m box 11 m above the camera. Drops fall at 19 to 23
            // m/s for 1.1 s, about 21 to 25 m, so they pass below the viewer.
            shape.scale = new Vector3(36f, 0.2f, 36f);
            var emission = rainPs.emission;
            emission.enabled = true;
            emission.rateOverTime = 0f;
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Stretch;
            pr.velocityScale = 0.05f;
            pr.lengthScale = 1f;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            var smokeMat = Resources.Load<Material>("Materials/SmokeParticle");
            if (smokeMat == null)
            {
                Shader ps = Shader.Find("Universal Render Pipeline/Particles/Unlit");
                if (ps == null) ps = Shader.Find("Sprites/Default");
                smokeMat = new Material(ps);
            }
            // Copied so the rain renderer holds its own material instance instead of the loaded
            // asset.
            pr.sharedMaterial = new Material(smokeMat);
            rainPs.Play();

            rainAudio = gameObject.AddComponent<AudioSource>();
            rainAudio.clip = GameAudio.Get("rain");
            rainAudio.loop = true; rainAudio.spatialBlend = 0f; rainAudio.volume = 0f; rainAudio.playOnAwake = false;
            var tgo = new GameObject("Thunder"); tgo.transform.SetParent(transform, false);
            thunderAudio = tgo.AddComponent<AudioSource>();
            thunderAudio.clip = GameAudio.Get("thunder"); thunderAudio.spatialBlend = 0f; thunderAudio.playOnAwake = false;
        }

        private Camera ViewCamera()
        {
            // Reuses the cached camera while it is active; otherwise it prefers the local player's
            // camera and falls back to Camera.main.
            if (cam != null && cam.isActiveAndEnabled) return cam;
            var local = PlayerInteractor.Local;
            if (local != null)
            {
                var pc = local.GetComponent<PlayerController>();
                if (pc != null && pc.PlayerCamera != null) cam = pc.PlayerCamera;
            }
            if (cam == null) cam = Camera.main;
            return cam;
        }

        private void Update()
        {
            ComputeTarget();
            float dt = Time.deltaTime;
            // Going from 0.08 to 0.95 cover takes about 17 s, and rain from 0 to 1 takes about 14
            // s, so thunder, which needs rain above 0.8, begins roughly 11 s into a storm.
            over = Mathf.MoveTowards(over, targetOver, dt * 0.05f);
            rain = Mathf.MoveTowards(rain, targetRain, dt * 0.07f);
            WeatherState.Overcast = over;
            WeatherState.Rain = rain;

            // thunder in heavy storms
            if (rain > 0.8f)
            {
                // The first strike comes 12 to 30 s after rain passes 0.8, and later strikes come
                // 18 to 45 s apart.
                if (nextThunder <= 0f) nextThunder = Time.time + Random.Range(12f, 30f);
                if (Time.time >= nextThunder)
                {
                    flash = 1f; // flash now, crack a beat later
                    thunderAt = Time.time + Random.Range(0.6f, 2.2f);
                    nextThunder = Time.time + Random.Range(18f, 45f);
                }
            }
            // Cleared once the storm eases, so the next heavy storm schedules its own first strike.
            else nextThunder = 0f;
            // A thunderAt of -1 means no sound is pending; the crack plays once and is then
            // disarmed.
            if (thunderAt > 0 && Time.time >= thunderAt)
            {
                thunderAt = -1f;
                if (thunderAudio != null) thunderAudio.PlayOneShot(GameAudio.Get("thunder"), 0.9f);
            }
            flash = Mathf.MoveTowards(flash, 0f, dt * 2.6f);
            // At 2.6 per second a full flash fades in about 0.4 s, and the fast sine drops it to
            // 55 percent for part of each cycle to make it flicker.
            WeatherState.Flash = flash * (Mathf.Sin(Time.time * 60f) > -0.3f ? 1f : 0.55f);

            var c = ViewCamera();
            if (c == null) return;
            EnsureRig();
            bool indoors = IndoorZone.Contains(c.transform.position);
            float eff = indoors ? 0f : rain;
            var emission = rainPs.emission;
            // At full outdoor rain, 1900 particles per second living 1.1 s keeps about 2090 alive,
            // under the 2500 cap.
            emission.rateOverTime = eff * 1900f;
            rainPs.transform.position = c.transform.position + Vector3.up * 11f;
            // With rain 1 and Ambience 1 the target volume is 0.8 outdoors and 0.2 indoors,
            // reached at 0.4 per second.
            float vol = rain * (indoors ? 0.10f : 0.4f) * GameSettings.Ambience * 2f;
            rainAudio.volume = Mathf.MoveTowards(rainAudio.volume, vol, dt * 0.4f);
            if (rain > 0.02f && !rainAudio.isPlaying) rainAudio.Play();
            else if (rain <= 0.02f && rainAudio.isPlaying && rainAudio.volume < 0.01f) rainAudio.Stop();
        }

        private float thunderAt = -1f;
    }
}

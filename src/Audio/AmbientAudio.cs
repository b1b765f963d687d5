/*
 * Builds three looping ambience clips in code (filtered-noise wind, synthesized crickets and
 * filtered-noise surf) and mixes them every frame, with one-shot gull and bird chirps scheduled on
 * top. Bootstrap spawns one instance after scene load. Awake synthesizes the clips and starts each
 * loop silent. Update then eases each loop's volume toward a target built from sun elevation, the
 * ambience setting, an eased indoor factor and distance to the nearest shore point. Wind and surf
 * pass through Seamless so they loop without a jump. Biquad instances keep their own sample
 * history, so each one shapes a single stream.
 */
using UnityEngine;
using ValviRo.Player;
using ValviRo.World;
using System;

namespace ValviRo.Audio
{
    // Procedural ambience: a constant low wind bed, night crickets, surf near
    // the shore, gulls by the beach and land birds during the day.
    public class AmbientAudio : MonoBehaviour
    {
        /// <summary>
        /// The lookup stops a second instance from being created when one already exists in the
        /// scene, which would double every loop.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            if (FindAnyObjectByType<AmbientAudio>() != null) return;
            new GameObject("Ambience").AddComponent<AmbientAudio>();
        }

        AudioSource wind, crickets, surf, gulls;
        float nextGull, nextBird;
        float indoor;   // 0..1, eased

        void Awake()
        {
            wind = CreateLoop("Wind", BuildWind());
            crickets = CreateLoop("Crickets", BuildCrickets());
            surf = CreateLoop("Surf", BuildSurf());
            // Surf is mostly 3D so it comes from the shore's direction, but the flat custom
            // rolloff curve removes distance attenuation. Update sets its loudness from shore
            // distance instead, and a zero Doppler level keeps the emitter's eased movement from
            // bending its pitch.
            surf.spatialBlend = 0.75f;
            surf.rolloffMode = AudioRolloffMode.Custom;
            surf.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                AnimationCurve.Constant(0, 1, 1));
            surf.maxDistance = 500;
            surf.dopplerLevel = 0;
            // The first one-shots wait 8 s for gulls and 5 s for birds.
            nextGull = Time.time + 8f;
            nextBird = Time.time + 5f;
        }

        /// <summary>
        /// Each loop starts playing as a 2D source at volume 0, so Update's easing fades it in.
        /// </summary>
        AudioSource CreateLoop(string loopName, AudioClip clip)
        {
            var go = new GameObject(loopName);
            go.transform.SetParent(transform, false);
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            src.spatialBlend = 0f;
            src.volume = 0f;
            src.Play();
            return src;
        }

        void Update()
        {
            // Maps sun elevation from -5..20 to 0..1: an elevation of 7.5 gives 0.5, anything
            // below -5 gives 0 and anything above 20 gives 1.
            float day = Mathf.Clamp01((DayNightCycle.SunElevation + 5f) / 25f);
            float master = GameSettings.Ambience * 2f;
            // Indoors the bed drops hard.
            var listener = FindAnyObjectByType<AudioListener>();
            Vector3 lp = listener != null ? listener.transform.position : Vector3.zero;
            // The indoor factor moves at 2 per second, so a full switch takes 0.5 s; with no
            // listener it counts as outdoors. rm then scales the beds from 1 outdoors down to 0.3
            // fully indoors.
            indoor = Mathf.MoveTowards(indoor,
                listener != null && IndoorZone.Contains(lp) ? 1f : 0f,
                Time.deltaTime * 2f);
            float rm = Mathf.Lerp(1f, 0.3f, indoor);
            // Lerp by deltaTime is a frame-rate-dependent ease: at 60 fps it closes about 1.7% of
            // the remaining gap each frame.
            wind.volume = Mathf.Lerp(wind.volume, (0.03f + day * 0.07f) * master * rm,
                Time.deltaTime);
            crickets.volume = Mathf.Lerp(crickets.volume, (1f - day) * 0.14f * master * rm,
                Time.deltaTime);

            // Surf: close to the shore is loud, fades to nothing at ~65 m.
            float surfVol = 0f;
            if (listener != null && ShoreField.TryNearest(lp, out Vector3 surfPos, out float sd))
            {
                // The emitter glides toward the nearest shore point, lifted 0.5 m, instead of
                // jumping when that point changes.
                surf.transform.position = Vector3.Lerp(surf.transform.position,
                    surfPos + Vector3.up * 0.5f, Time.deltaTime * 3f);
                // Gives full level within 8 m and zero at 65 m, and squaring steepens the fade: at
                // 36.5 m the value is 0.5, which squares to 0.25. When no shore point is found the
                // target stays 0 and surf fades out.
                surfVol = Mathf.Clamp01(1f - (sd - 8f) / 57f);
                surfVol *= surfVol;
            }
            surf.volume = Mathf.Lerp(surf.volume, surfVol * 0.12f * master * rm,
                Time.deltaTime * 2f);

            // Gulls: day only, near the beach, occasional and at a distance.
            if (day > 0.2f && surfVol > 0.35f && indoor < 0.5f && Time.time >= nextGull)
            {
                // This runs only when surfVol is above 0.35, which means within about 31 m of
                // shore, with day above 0.2 and the indoor factor under 0.5. The next gull comes
                // 7–18 s later.
                nextGull = Time.time + UnityEngine.Random.Range(7f, 18f);
                // The gull goes 10–30 m from the listener along the flat line toward the surf
                // emitter, jittered ±15 m sideways and 6–14 m up. If the emitter sits directly
                // above the listener the direction normalizes to zero, so only the jitter remains.
                var toSea = surf.transform.position - lp; toSea.y = 0;
                var p = lp + toSea.normalized * UnityEngine.Random.Range(10f, 30f)
                    + new Vector3(UnityEngine.Random.Range(-15f, 15f),
                        UnityEngine.Random.Range(6f, 14f), UnityEngine.Random.Range(-15f, 15f));
                // The shared chirp is pitched down to 0.55–0.7.
                GameAudio.PlayAt("chirp", p, 0.4f, UnityEngine.Random.Range(0.55f, 0.7f));
            }
            // Land birds: a casual daytime world needs life besides gulls.
            if (day > 0.3f && indoor < 0.5f && Time.time >= nextBird)
            {
                // Birds need day above 0.3 but not the shore; the next bird comes 5–14 s later.
                nextBird = Time.time + UnityEngine.Random.Range(5f, 14f);
                PlayBird();
            }
        }

        // One bird per call: a chirp at a random pitch, often followed by a
        // second, slightly higher note.
        static void PlayBird()
        {
            // Looked up again because this static method holds no reference.
            var listener = FindAnyObjectByType<AudioListener>();
            if (listener == null) return;
            // Close around the player so every call reads as "nearby".
            var dir = UnityEngine.Random.insideUnitCircle.normalized
                * UnityEngine.Random.Range(8f, 22f);
            // Normalizing the in-circle point keeps only its direction, so each bird sits 8–22 m
            // away horizontally and 3–8 m up.
            var p = listener.transform.position + new Vector3(dir.x,
                UnityEngine.Random.Range(3f, 8f), dir.y);
            float pitch = UnityEngine.Random.Range(0.8f, 1.3f);
            GameAudio.PlayAt("chirp", p, 0.5f, pitch);
            // In about 60% of calls a quieter second note follows from the same spot, 12% higher.
            if (UnityEngine.Random.value < 0.6f)
                GameAudio.PlayAt("chirp", p, 0.4f, pitch * 1.12f);
        }

        // 16 s of wind: a band-passed noise bed plus gusts swelling over
        // seconds (slow sine modulation of both level and filter cutoff), then one
        // 500 ms crossfade seam so the loop never clicks.
        static AudioClip BuildWind()
        {
            const int rate = 44100;
            const int n = (int)(rate * 16f);
            var data = new float[n];
            // Fixed seeds make each synthesized clip come out identical on every run.
            var rng = new System.Random(7);
            var body = new Biquad();    // main body
            var rumble = Biquad.BandPass(160f, 0.7f, rate); // low rumble
            var gustEdge = new Biquad();    // gust edge
            var hp0 = Biquad.HighPass(90f, 0.707f, rate);  // removes DC
            float gust = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / rate;
                // Filter coefficients are recomputed every 32 samples, about 0.73 ms.
                if ((i & 31) == 0) // control-rate gust update
                {
                    // Both sines complete whole cycles (2 and 5) in 16 s, so gust ends where it
                    // began. The body centre sweeps 350–800 Hz and the edge band sweeps 900–1400
                    // Hz.
                    gust = Mathf.Clamp01(0.5f
                        + 0.30f * Mathf.Sin(2 * Mathf.PI * t / 16f * 2f + 0.3f)
                        + 0.20f * Mathf.Sin(2 * Mathf.PI * t / 16f * 5f + 1.7f));
                    body.SetBandPass(350f + 450f * gust, 0.9f, rate);
                    gustEdge.SetBandPass(900f + 500f * gust, 6f, rate);
                }
                float w = (float)(rng.NextDouble() * 2 - 1);
                // One noise sample feeds all three filters. The edge band scales with gust
                // squared, so it only comes through strongly in big gusts.
                float x = body.Process(w) + 0.5f * rumble.Process(w)
                        + 0.12f * gust * gust * gustEdge.Process(w);
                // Level runs from 0.35 at gust 0 up to 1.0 at gust 1.
                data[i] = hp0.Process(x) * (0.35f + 0.65f * Mathf.Pow(gust, 1.5f));
            }
            Normalize(data, 0.06f);
            // Trims 22,050 samples, leaving a 15.5 s clip.
            data = Seamless(data, 22050); // 500 ms crossfade
            var clip = AudioClip.Create("WindLoop", data.Length, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        // Scale so RMS == target.
        static void Normalize(float[] data, float targetRms)
        {
            double acc = 0;
            foreach (float x in data) acc += x * x;
            // Sums in double to limit rounding over hundreds of thousands of samples. Near-silent
            // input is left unscaled instead of being divided by almost zero.
            float r = (float)System.Math.Sqrt(acc / data.Length);
            if (r < 1e-9f) return;
            float s = targetRms / r;
            for (int i = 0; i < data.Length; i++) data[i] *= s;
        }

        // Overlay the head with the tail so head+tail loops continuously.
        public static float[] Seamless(float[] data, int fade)
        {
            int n = data.Length;
            // The output is fade samples shorter, and fade must lie between 0 and data.Length.
            // Example with 10 samples and fade 3: o[0]=data[7], o[1] and o[2] blend data[8] and
            // data[9] into data[1] and data[2], and o[3..6]=data[3..6]. Playback wraps from
            // o[6]=data[6] to o[0]=data[7], matching the source order.
            var o = new float[n - fade];
            Array.Copy(data, o, o.Length);
            for (int i = 0; i < fade; i++)
            {
                float w = (float)i / fade; // linear equal-amplitude: no level wobble
                o[i] = Mathf.Lerp(data[n - fade + i], data[i], w);
            }
            return o;
        }


        // ---------------------------------------------------------------
        // Surf: two slow swells (10 s and 6 s) shape white noise through a
        // low wet-sand band and a higher foam-hiss band. Mono, 30 s,
        // seam-blended like the wind bed.
        static AudioClip BuildSurf()
        {
            const int rate = 44100;
            // Both swell sines complete whole cycles (3 and 5) in 30 s, so the envelope matches at
            // the loop point.
            const int n = rate * 30;
            var data = new float[n];
            var rng = new System.Random(19);
            var body = Biquad.BandPass(220, 0.6f, rate);  // wet-sand body
            var foam = Biquad.BandPass(1100, 0.5f, rate);   // air-through-foam, wide
            var hp0 = Biquad.HighPass(70f, 0.707f, rate);   // removes DC
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / rate;
                float w = (float)(rng.NextDouble() * 2 - 1);
                float e1 = 0.5f + 0.5f * Mathf.Sin(2 * Mathf.PI * t / 30f * 3f);            // run-up
                float e2 = 0.5f + 0.5f * Mathf.Sin(2 * Mathf.PI * t / 30f * 5f + 1.1f);     // set fronts
                // edge stays within 0.25..1. Foam gets edge squared here and edge once more below,
                // so hiss swells far more than the body does.
                float edge = 0.25f + 0.75f * Mathf.Pow(0.65f * e1 + 0.35f * e2, 2);
                float x = body.Process(w) * 0.9f
                        + foam.Process(w) * 1.1f * edge * edge;
                data[i] = hp0.Process(x) * edge; // body still recedes with the wave
            }
            Normalize(data, 0.07f);
            // A 1 s crossfade leaves a 29 s clip.
            data = Seamless(data, rate);
            var clip = AudioClip.Create("SurfLoop", data.Length, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// A direct-form-I biquad. x1, x2, y1 and y2 hold the last two inputs and outputs, so one
        /// instance must filter one stream in order. Changing coefficients keeps that history,
        /// which lets the wind retune its filters mid-stream.
        /// </summary>
        public class Biquad
        {
            float b0, b1, b2, a1, a2, x1, x2, y1, y2;
            public static Biquad BandPass(float hz, float q, int rate)
            {
                var f = new Biquad();
                f.SetBandPass(hz, q, rate);
                return f;
            }
            // Second-order highpass (Audio EQ Cookbook).
            public static Biquad HighPass(float hz, float q, int rate)
            {
                var f = new Biquad();
                // Coefficients are divided by a0 in advance, so Process needs no division.
                float w = 2f * Mathf.PI * hz / rate;
                float cos = Mathf.Cos(w);
                float al = Mathf.Sin(w) / (2 * q);
                float a0 = 1f + al;
                f.b0 = (1f + cos) / 2f / a0;
                f.b1 = -(1f + cos) / a0;
                f.b2 = (1f + cos) / 2f / a0;
                f.a1 = -2 * cos / a0;
                f.a2 = (1 - al) / a0;
                return f;
            }
            // Cookbook bandpass, constant 0 dB peak gain.
            public void SetBandPass(float hz, float q, int rate)
            {
                float w = 2 * Mathf.PI * hz / rate;
                float cos = Mathf.Cos(w);
                float al = Mathf.Sin(w) / (2 * q);
                float a0 = 1 + al;
                // Since b1 is 0 and b2 equals -b0, the response has zeros at DC and at Nyquist.
                b0 = al / a0; b1 = 0; b2 = -al / a0;
                a1 = -2 * cos / a0; a2 = (1 - al) / a0;
            }
            public float Process(float x)
            {
                // Combines the current input and two past inputs with two past outputs, then
                // shifts the history by one sample.
                float y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1; x1 = x; y2 = y1; y1 = y;
                return y;
            }
        }

        // ---------------------------------------------------------------
        // Crickets: four callers, each a train of short pulsed chirps panned
        // across the stereo field, with slight pitch, level and timing jitter
        // and occasional skipped calls.
        static AudioClip BuildCrickets()
        {
            const int rate = 44100, n = (int)(rate * 12f);
            var lch = new float[n]; var rch = new float[n];
            var rng = new System.Random(3);
            var chirps = new (float hz, float period, int pulses, float amp, float az, float start)[]
            {
                // pitch, call period, pulses per call, level, pan, first call
                (4350f, 0.78f, 3, 1.00f, -0.45f, 0.10f),
                (4720f, 0.66f, 4, 0.70f, 0.55f, 0.37f),
                (3980f, 0.93f, 3, 0.55f, 0.15f, 0.61f),
                (5150f, 0.71f, 3, 0.35f, -0.80f, 0.23f)
            };
            foreach (var (hz, period, pulses, amp, az, start) in chirps)
            {
                // Constant-power pan: az -1 is full left, 0 gives about 0.707 on each side and +1
                // is full right. For example, az -0.45 gives about 0.91 left and 0.42 right.
                float gL = Mathf.Cos((az + 1) * Mathf.PI * 0.25f);
                float gR = Mathf.Sin((az + 1) * Mathf.PI * 0.25f);
                // A call of p pulses lasts (p-1)·42 ms + 16 ms, which is 100 ms for 3 pulses, and
                // it must end 20 ms before the clip ends. With first calls at 0.10 s or later,
                // both ends stay quiet, so the clip loops without a seam blend. Each step adds the
                // period ±7%.
                for (float t0 = start; t0 + (pulses - 1) * 0.042f + 0.016f < n / (float)rate - 0.02f;
                     t0 += period * (1f + (float)(rng.NextDouble() - 0.5) * 0.14f))
                {
                    // The skip check draws from rng before the jitter draws, so reordering them
                    // changes the seeded pattern.
                    if (rng.NextDouble() <= 0.10) continue; // skipped call, ~10%
                    float hzr = hz * (1f + (float)(rng.NextDouble() - 0.5) * 0.012f);
                    float ar = amp * (0.85f + 0.15f * (float)rng.NextDouble());
                    for (int k = 0; k < pulses; k++)
                    {
                        int i0 = (int)((t0 + k * 0.042f) * rate);
                        // Each pulse is 705 samples; the i0+i<n check keeps writes inside the
                        // buffer.
                        int len = (int)(0.016f * rate);
                        // The first pulse of each call is 20% quieter.
                        float a = ar * (k == 0 ? 0.8f : 1f);
                        for (int i = 0; i < len && i0 + i < n; i++)
                        {
                            float u = (float)i / (len - 1);
                            // A Hann envelope rises from 0 to 1 and back to 0. Phase restarts at
                            // every pulse, and a 12% second harmonic is added.
                            float env = 0.5f - 0.5f * Mathf.Cos(2 * Mathf.PI * u);
                            float ph = 2 * Mathf.PI * hzr * i / rate;
                            float s = ((Mathf.Sin(ph) + 0.12f * Mathf.Sin(2 * ph)) * env) * a;
                            lch[i0 + i] += s * gL; rch[i0 + i] += s * gR;
                        }
                    }
                }
            }
            // Starting at 1e-6 stops silent buffers from causing a division by zero.
            float peak = 1e-6f;
            for (int i = 0; i < n; i++)
                peak = Mathf.Max(peak, Mathf.Abs(lch[i]), Mathf.Abs(rch[i]));
            // One peak shared by both channels keeps the pan balance intact.
            float sc = 0.4f / peak; // ~-8 dBFS
            var stereo = new float[n * 2];
            for (int i = 0; i < n; i++)
            {
                // Writes left then right for each frame, interleaved for the 2-channel clip of n
                // frames.
                stereo[i * 2] = lch[i] * sc; stereo[i * 2 + 1] = rch[i] * sc;
            }
            var clip = AudioClip.Create("CricketLoop", n, 2, rate, false);
            clip.SetData(stereo, 0);
            return clip;
        }
    }
}

/*
 * Drives the local player's feedback from the PlayerStoned level each frame. Update eases a
 * private felt value toward that level, faster down than up, and tracks its peak. The Tick methods
 * then use felt to set stage notices, green-out freezing, speed, FOV and camera roll, a copied
 * post-process profile, and audio filters. They also trigger the comedown munchies. BeginPuff
 * schedules a delayed cough roll, OnGreenOut starts a timed freeze, and food eaten through OnAte
 * clears the munchies. Only the instance that became the local player sets Local, and its Update
 * runs.
 */
using Mirror;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using ValviRo.Avatar;
using ValviRo.Audio;
using ValviRo.Economy;
using ValviRo.Player;

namespace ValviRo.Effects
{
    /// <summary>
    /// All gameplay/visual feedback for being high: stages with hud text + sfx,
    /// audio muffle/reverb/hum, green-outs, coughing and the comedown munchies.
    /// </summary>
    public class PlayerHighEffect : NetworkBehaviour
    {
        /// <summary>
        /// This is set when this object becomes the local player and cleared when it is destroyed.
        /// Other code reaches the effects through it.
        /// </summary>
        public static PlayerHighEffect Local { get; private set; }

        public float Felt => felt;
        /// <summary>
        /// Any felt level above 0.072 counts as high, which is below the point where the low-pass
        /// filter switches on.
        /// </summary>
        public bool IsHigh => felt > 0.072f;
        public bool HasMunchies => hasMunchies;
        public PlayerStoned Stoned => stoned;

        PlayerStoned stoned;
        PlayerController controller;
        PlayerAvatar avatar;

        Camera cam;
        AudioLowPassFilter lowPass;
        AudioReverbFilter reverb;
        AudioSource hum;

        Volume volume;
        ChromaticAberration chroma;
        LensDistortion lens;
        Vignette vignette;
        ColorAdjustments color;
        Bloom bloom;
        MotionBlur motionBlur;
        float baseBloomIntensity;

        float felt;                         // what the player currently feels
        /// <summary>
        /// This is reset once both felt and the stoned level drop below 0.04. A peak above 0.3 at
        /// that moment triggers the munchies.
        /// </summary>
        float peak;                         // highest felt since last full sober
        int lastStage;

        float greenAmount;                  // 0..1 green-out strength
        float greenTimeLeft;
        float coughLeft;
        bool smokingPending;
        float highStartsAt;                 // delayed arrival after an inhale
        StrainEffect pendingEffect;
        float pendingCough;

        // Munchies: the comedown craving.
        [SerializeField] float munchiesDuration = 90f;
        /// <summary>
        /// Growls are spaced by this from the craving's start. With the 90-second default duration,
        /// growls fall at 20, 40, 60 and 80 seconds before the craving fades.
        /// </summary>
        [SerializeField] float growlInterval = 20f;
        bool hasMunchies;
        float munchiesUntil;
        float nextGrowl;

        static readonly string[] GrowlLines =
        {
            "Your stomach growls. The fridge is calling.",
            "You could really go for a snack right now.",
            "Somewhere, a bag of chips is thinking about you.",
            "The munchies are winning."
        };

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            Local = this;

            // These components are looked up once. Update stops early if PlayerStoned is missing,
            // and the rest are null-checked at each use.
            stoned = GetComponent<PlayerStoned>();
            controller = GetComponent<PlayerController>();
            avatar = GetComponent<PlayerAvatar>();

            cam = GetComponentInChildren<Camera>(true);
            if (cam != null)
            {
                lowPass = cam.GetComponent<AudioLowPassFilter>();
                if (lowPass == null)
                    lowPass = cam.gameObject.AddComponent<AudioLowPassFilter>();
                // The filters are added to the camera when absent and start disabled. TickAudio
                // turns them on only past its own felt thresholds.
                lowPass.enabled = false;

                reverb = cam.GetComponent<AudioReverbFilter>();
                if (reverb == null)
                    reverb = cam.gameObject.AddComponent<AudioReverbFilter>();
                reverb.reverbPreset = AudioReverbPreset.Drugged;
                reverb.enabled = false;
            }

            // the little warble that comes in with the buzz
            hum = gameObject.AddComponent<AudioSource>();
            // The hum starts silent and unplayed. TickAudio fades it in and out.
            hum.clip = GameAudio.Get("hum");
            hum.loop = true;
            hum.spatialBlend = 0f;
            hum.volume = 0f;
            hum.playOnAwake = false;

            FindVolume();
        }

        void OnDestroy()
        {
            if (Local == this) Local = null;
            // Drops the post-process volume weight so the high look doesn't outlive this player,
            // and its own copy of the profile with it.
            if (volume != null) { volume.weight = 0f; Destroy(volume.profile); }
        }

        void FindVolume()
        {
            // Only the first Volume whose object is named HighFx and has a shared profile is used.
            // If none is found, every volume effect is skipped for this player.
            foreach (Volume v in Object.FindObjectsByType<Volume>())
            {
                if (v.gameObject.name != "HighFx" || v.sharedProfile == null)
                    continue;
                volume = v;
                volume.profile = Object.Instantiate(v.sharedProfile);   // never dirty the shared asset
                volume.weight = 0f;
                volume.profile.TryGet(out chroma);
                volume.profile.TryGet(out lens);
                volume.profile.TryGet(out vignette);
                volume.profile.TryGet(out color);
                volume.profile.TryGet(out bloom);
                volume.profile.TryGet(out motionBlur);
                // The authored bloom is stored once so TickVisuals scales from it each frame
                // rather than compounding its own writes.
                if (bloom != null)
                    baseBloomIntensity = bloom.intensity.value;
                return;
            }
        }

        // ---------------------------------------------------------------
        // API

        public void Sober()
        {
            // Felt and peak are zeroed at once, so the next comedown check finds no peak and no
            // munchies follow.
            stoned?.RequestSober();
            hasMunchies = false;
            peak = felt = 0f;
        }

        /// <summary>Admin testing - kick off the post-high munchies craving.</summary>
        public void AdminMunchies()
        {
            hasMunchies = true;
            munchiesUntil = Time.time + munchiesDuration;
            nextGrowl = Time.time + growlInterval;
        }

        /// <summary>Called the moment the local player eats a shop food item.</summary>
        public void OnAte()
        {
            // The munch sound plays on every call. Only a pending craving is cleared, with its own
            // message.
            ValviRo.Audio.GameAudio.Play("munch", 0.8f, 1f);
            if (hasMunchies)
            {
                hasMunchies = false;
                HudNotice.Show("That hit the spot. Best snack ever.");
            }
            else
                HudNotice.Show("Not hungry, but you eat it anyway.");
        }

        /// <summary>Called when a puff is actually inhaled, with a short delayed onset.</summary>
        public void BeginPuff(string strainId, float power, float coughBoost)
        {
            // Only the strain and cough boost are stored now. The cough roll happens in
            // FinishSmoke once Update sees the 2.6-second onset pass.
            pendingEffect = StrainDatabase.Get(strainId);
            pendingCough = coughBoost;
            smokingPending = true;
            highStartsAt = Time.time + 2.6f;
            // A later puff replaces any still-pending one, so only the newest strain and cough
            // boost are rolled.
            hasMunchies = false;                 // still high - the munchies wait 'til it wears off
        }

        /// <summary>Puff with a decided cough outcome and an explicit onset delay.</summary>
        public void BeginPuff(string strainId, bool cough, float delay)
        {
            pendingEffect = StrainDatabase.Get(strainId);
            // A boost of 2 or -2 outweighs any fovBoost term between -1 and 1 in FinishSmoke. The
            // clamped chance therefore becomes 1 or 0, fixing the outcome.
            pendingCough = cough ? 2f : -2f;
            smokingPending = true;
            highStartsAt = Time.time + delay;
            hasMunchies = false;
        }

        /// <summary>Called when a green-out hits.</summary>
        public void OnGreenOut(float seconds)
        {
            // A new green-out restarts the timer rather than adding to it.
            greenTimeLeft = seconds;
            HudNotice.Show("Whoa... that was a lot. The world is melting. Just breathe.");
            ValviRo.Audio.GameAudio.Play("cough", 0.7f, 0.85f);
            avatar?.Cough();
        }

        // ---------------------------------------------------------------
        // Per-frame

        void Update()
        {
            if (!isLocalPlayer || stoned == null) return;
            float dt = Time.deltaTime;

            // The delayed puff resolves before felt is updated, so its cough shake starts this
            // same frame.
            if (smokingPending && Time.time >= highStartsAt)
            {
                smokingPending = false;
                FinishSmoke();
            }

            float target = stoned.Level;
            bool rising = target > felt;
            // Felt rises at 0.11 per second and falls at 0.3. Climbing from 0 to 0.55 takes 5
            // seconds, while dropping back takes about 1.8 seconds.
            felt = Mathf.MoveTowards(felt, target,
                (rising ? 0.11f : 0.3f) * dt);
            peak = Mathf.Max(peak, felt);

            TickStages();
            TickGreenOut(dt);
            TickGameplay(dt);
            TickVisuals();
            TickAudio(dt);
            TickComedown();
            TickMunchies();
        }

        void FinishSmoke()
        {
            // The chance is the strain's fovBoost divided by 100 plus the pending boost, clamped
            // to 0 through 1. A fovBoost of 20 with a boost of 0.1 gives a 30% chance.
            float coughChance = Mathf.Clamp01(pendingEffect.fovBoost / 100f + pendingCough);
            if (Random.value < coughChance)
            {
                ValviRo.Audio.GameAudio.Play("cough", 0.9f, 1f);
                avatar?.Cough();
                coughLeft = 1.3f;
                HudNotice.Show("*cough cough* ...that one's strong.");
            }
        }

        int StageOf(float value)
        {
            if (value >= PlayerStoned.BakedAt) return 3;
            if (value >= PlayerStoned.StonedAt) return 2;
            if (value >= PlayerStoned.BuzzedAt) return 1;
            return 0;
        }

        void TickStages()
        {
            // The thresholds come from PlayerStoned, so the stages match its own Buzzed, Stoned
            // and Baked levels.
            int stage = StageOf(felt);
            if (stage != lastStage)
            {
                if (stage > lastStage)
                {
                    string[] msg = { "You feel a light buzz creeping in...",
                                     "Yeah... you're properly stoned now.",
                                     "Baked. Everything is very, very funny." };
                    // Only rises show a message, so stage is at least 1 here. Jumping from 0 to 3
                    // in one frame shows only the Baked line.
                    HudNotice.Show(msg[stage - 1]);
                    ValviRo.Audio.GameAudio.Play("chime", 0.35f, 0.7f + 0.1f * stage);
                }
                // Drops update the stage silently, so dipping a stage and rising again repeats
                // that notice and chime.
                lastStage = stage;
            }
        }

        struct Look
        {
            public float saturation, hue, chroma, lens, vignette, bloom, blur;
            public float wobble, sway;
        }

        // Indica, sativa and hybrid each get their own fixed look.
        static Look LookFor(StrainEffect e)
        {
            // A null kind becomes empty. The checks are substring matches tested in order, so a
            // kind mentioning indica wins over sativa, and anything else gets the hybrid look.
            string kind = (e.kind ?? string.Empty).ToLowerInvariant();
            if (kind.Contains("indica"))
                return new Look { saturation = 8f, hue = -6f, chroma = 0.38f, lens = -0.32f, vignette = 0.5f, bloom = 1f, blur = 0.55f, wobble = 0.7f, sway = 1.4f };
            if (kind.Contains("sativa"))
                return new Look { saturation = 42f, hue = 9f, chroma = 0.6f, lens = -0.16f, vignette = 0.26f, bloom = 1.5f, blur = 0.25f, wobble = 1.4f, sway = 0.9f };
            return new Look { saturation = 26f, hue = 0f, chroma = 0.46f, lens = -0.24f, vignette = 0.36f, bloom = 1.2f, blur = 0.38f, wobble = 1f, sway = 1f };
        }

        void TickGreenOut(float dt)
        {
            if (greenTimeLeft > 0f)
            {
                greenTimeLeft -= dt;
                // The green-out ramps to full in 1.4 seconds and fades over 2. The player stays
                // frozen until the fade reaches zero, not just until the timer ends.
                greenAmount = Mathf.MoveTowards(greenAmount, 1f, dt / 1.4f);
                controller?.SetFrozen(true);
                controller?.SetCameraDrop(0.75f * greenAmount);
                if (greenTimeLeft <= 0f)
                    HudNotice.Show("You shake it off. Wow. Maybe slow down a little.");
            }
            else if (greenAmount > 0f)
            {
                greenAmount = Mathf.MoveTowards(greenAmount, 0f, dt / 2f);
                if (greenAmount <= 0f)
                {
                    controller?.SetFrozen(false);
                    controller?.SetCameraDrop(0f);
                }
            }
        }

        void TickGameplay(float dt)
        {
            StrainEffect effect = StrainDatabase.Get(stoned.StrainId);
            Look look = LookFor(effect);
            float t = Time.time;

            // Speed blends toward the strain multiplier until felt reaches 0.8. Past that it is
            // cut further, down to 0.75 at felt 1.2. At felt 1.0 with a multiplier of 1.1, speed
            // is 1.1 × 0.875, about 0.96.
            float spd = Mathf.Lerp(1f, effect.speedMultiplier, Mathf.Clamp01(felt / 0.8f));
            if (felt > 0.8f)
                spd *= Mathf.Lerp(1f, 0.75f, Mathf.Clamp01((felt - 0.8f) / 0.4f));
            controller?.SetSpeedMultiplier(spd);

            float breathe = 0.5f + 0.5f * Mathf.Sin(t * 1.5f * look.wobble);
            controller?.SetFovBoost(effect.fovBoost * Mathf.Clamp01(felt) * (0.65f + 0.35f * breathe));

            // The strain sway scales with felt, while the green-out adds its own slower roll of up
            // to 10.
            float roll = Mathf.Sin(t * 0.9f * look.wobble) * 2.8f * look.sway * Mathf.Clamp01(felt) +
                         greenAmount * Mathf.Sin(t * 1.3f) * 10f;
            if (coughLeft > 0f)
            {
                coughLeft -= dt;
                // The cough shake fades out as coughLeft runs down to zero over its 1.3 seconds.
                roll += Mathf.Sin(t * 35f) * 3f * Mathf.Clamp01(coughLeft);
            }
            controller?.SetCameraRoll(roll);

            controller?.SetLookSway(new Vector2(
                Mathf.Sin(t * 0.55f * look.wobble + 1f) * 1.4f * look.sway * Mathf.Clamp01(felt),
                Mathf.Sin(t * 0.43f * look.wobble) * 1.8f * look.sway * Mathf.Clamp01(felt)));
        }

        void TickVisuals()
        {
            StrainEffect effect = StrainDatabase.Get(stoned.StrainId);
            Look look = LookFor(effect);
            float amount = Mathf.Clamp01(felt);

            // The tint is applied before the volume check, so it still works in scenes without the
            // high-fx volume.
            ScreenTintController.Instance?.SetTint(effect.tintColor, 0.10f * amount);

            if (volume == null) return;   // no high-fx volume in the scene

            float breathe = 0.5f + 0.5f * Mathf.Sin(Time.time * 1.1f * look.wobble);

            // Green-out adds straight onto the ramp, so a green-out drives the weight to 1
            // regardless of felt. Felt 0.3 alone gives an input of 0.51 and a weight of about
            // 0.52.
            volume.weight = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(felt * 1.7f) + greenAmount);

            if (chroma != null)
                chroma.intensity.value = Mathf.Clamp01(look.chroma * (0.6f + 0.4f * breathe) + greenAmount * 0.5f);
            if (lens != null)
                lens.intensity.value = look.lens * (0.7f + 0.3f * breathe) - greenAmount * 0.2f;
            if (vignette != null)
                vignette.intensity.value = Mathf.Clamp01(look.vignette + greenAmount * 0.45f + 0.1f * amount);

            if (color != null)
            {
                // A full green-out removes 60 saturation and 0.5 exposure, draining and darkening
                // the view.
                color.saturation.value = look.saturation * (0.8f + 0.2f * breathe) - greenAmount * 60f;
                color.hueShift.value = look.hue + Mathf.Sin(Time.time * 0.3f) * 6f * amount;
                color.postExposure.value = 0.25f * amount - 0.5f * greenAmount;
                color.colorFilter.value = Color.Lerp(Color.white, effect.tintColor, 0.28f * amount);
            }
            if (bloom != null)
                bloom.intensity.value = baseBloomIntensity * look.bloom * (0.85f + 0.3f * breathe);
            if (motionBlur != null)
                motionBlur.intensity.value = look.blur * amount;
        }

        void TickAudio(float dt)
        {
            if (lowPass != null)
            {
                lowPass.enabled = felt > 0.03f;
                // The cutoff falls from 22000 to 2200 as felt rises. Felt 0.5 gives about 10120,
                // and a green-out lifts the cutoff back up.
                lowPass.cutoffFrequency = Mathf.Lerp(22000f, 2200f, Mathf.Clamp01(felt * 1.2f) - greenAmount * 0.3f);
            }
            if (reverb != null)
            {
                reverb.enabled = felt > 0.3f;
                // Reverb scales from -5000 at felt 0.3 to -400 at felt 0.9. Felt 0.6 gives -2700.
                reverb.reverbLevel = Mathf.Lerp(-5000f, -400f, Mathf.Clamp01((felt - 0.3f) / 0.6f));
            }
            if (hum != null)
            {
                float target = Mathf.Clamp01((felt - 0.25f) / 0.6f) * 0.16f;
                // Volume moves only 0.05 per second, so reaching the full 0.16 takes about 3.2
                // seconds.
                hum.volume = Mathf.MoveTowards(hum.volume, target, dt * 0.05f);
                hum.pitch = 1f + 0.03f * Mathf.Sin(Time.time * 0.4f);
                if (target > 0.005f && !hum.isPlaying)
                    hum.Play();
                else if (target <= 0.005f && hum.isPlaying && hum.volume < 0.004f)
                    hum.Stop();
            }
        }

        void TickComedown()
        {
            // Both the eased felt and the actual level must be near zero, so the craving waits
            // until the visuals have faded too.
            if (felt < 0.04f && stoned.Level < 0.04f && peak > 0.3f)
            {
                peak = 0f;
                hasMunchies = true;
                munchiesUntil = Time.time + munchiesDuration;
                nextGrowl = Time.time + growlInterval;
                HudNotice.Show("The munchies kick in. Maybe raid the fridge?");
            }
            else if (felt < 0.04f && stoned.Level < 0.04f)
                peak = 0f;
        }

        void TickMunchies()
        {
            if (!hasMunchies) return;
            if (Time.time >= munchiesUntil)
            {
                hasMunchies = false;
                HudNotice.Show("The munchies fade. You'll live.");
            }
            else if (Time.time >= nextGrowl)
            {
                // Adding the interval to the previous time keeps the growls on a fixed cadence.
                nextGrowl += growlInterval;
                ValviRo.Audio.GameAudio.Play("growl", 0.6f, 1f);
                HudNotice.Show(GrowlLines[Random.Range(0, GrowlLines.Length)]);
            }
        }
    }
}

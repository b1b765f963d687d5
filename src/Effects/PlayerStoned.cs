using System.Collections.Generic;
using Mirror;
using UnityEngine;
using ValviRo.Audio;
using ValviRo.Avatar;
using ValviRo.Economy;

namespace ValviRo.Effects
{
    /// <summary>
    /// How high a player is, tracked on the SERVER and replicated to everyone. Driven by
    /// smoking, decaying over time, and shaped by strain + tolerance.
    ///
    /// Also owns the server-side fun: random giggles (a shared characterful sound plus a
    /// floating "hehehe") and, if you push it too hard, the green-out.
    /// </summary>
    public class PlayerStoned : NetworkBehaviour
    {
        // Named thresholds for the stages.
        public const float BuzzedAt = 0.12f;
        /// <summary>
        /// Each stage starts at its own threshold, so StageName checks them from the highest down.
        /// </summary>
        public const float StonedAt = 0.40f;
        public const float BakedAt = 0.75f;
        /// <summary>
        /// Above 1, so the Update cap at 1 keeps a player short of greening out until the cooldown
        /// allows it.
        /// </summary>
        public const float GreenAt = 1.05f;

        /// <summary>
        /// Writes go through the generated Network* setters so the change is marked dirty and
        /// replicated.
        /// </summary>
        [SyncVar] private float level;          // 0 sober .. 1 baked .. 1.3 greening out
        [SyncVar] private string strainId = string.Empty;
        [SyncVar] private float tolerance;      // 0..0.6, builds with frequent use
        [SyncVar] private bool greenedOut;

        /// <summary>
        /// Server-only timers in NetworkTime seconds; they are not synced and stay on the host.
        /// </summary>
        private double greenUntil;
        private double nextGreenAllowed;
        private double nextGiggle;
        private bool wasBaked;

        /// <summary>
        /// A hit waiting out its onset delay; strain is carried so the strain at landing time wins.
        /// </summary>
        private struct Pending { public double at; public float gain; public string strain; }
        private readonly List<Pending> pending = new List<Pending>();

        public float Level => level;
        public string StrainId => strainId;
        public float Tolerance => tolerance;
        public bool GreenedOut => greenedOut;

        /// <summary>One word for how high this level is.</summary>
        public static string StageName(float lvl)
        {
            if (lvl >= GreenAt)  return "Greening out";
            if (lvl >= BakedAt)  return "Baked";
            if (lvl >= StonedAt) return "Stoned";
            if (lvl >= BuzzedAt) return "Buzzed";
            return "Sober";
        }

        /// <summary>
        /// Uses StonedAt (0.40) as the medium/high split, which only coincides with the stage
        /// value.
        /// </summary>
        public static string ToleranceName(float tol)
        {
            if (tol < 0.15f) return "low";
            if (tol < StonedAt) return "medium";
            return "high";
        }

        /// <summary>Server: a hit just landed. Effects follow the onset delay and fade over the high.</summary>
        [Server]
        public void ServerPuff(string strain, float power, float delay)
        {
            StrainEffect fx = StrainDatabase.Get(strain);
            // A strain with fovBoost 8 gives potency 0.6 + 0.2 = 0.8.
            float potency = 0.6f + fx.fovBoost / 40f;          // stronger strains hit harder
            // Power is floored at 0.2 and tolerance removes up to 36% of the gain; power 1,
            // potency 0.8, tolerance 0.5 gives 0.17 * 0.8 * 0.7 = 0.095.
            float gain = 0.17f * Mathf.Max(0.2f, power) * potency * (1f - 0.6f * tolerance);

            pending.Add(new Pending { at = NetworkTime.time + delay, gain = gain, strain = strain });
            // Tolerance grows when the hit is taken, not when it lands, and never passes 0.6.
            tolerance = Mathf.Min(0.6f, tolerance + 0.025f * Mathf.Max(0.5f, power));
        }

        [Server]
        public void ServerSober()
        {
            // Queued hits are dropped too, or they would land after sobering up.
            pending.Clear();
            level = 0f;
            greenedOut = false;
        }

        /// <summary>Admin knob: jump straight to any level (and optionally a strain).</summary>
        [Server]
        public void ServerAdminSet(float newLevel, string strain)
        {
            pending.Clear();
            if (!string.IsNullOrEmpty(strain)) strainId = strain;
            level = Mathf.Clamp(newLevel, 0f, 1.3f);
            // Resynced so jumping straight to baked is not counted as a fresh crossing.
            wasBaked = level >= BakedAt;
        }

        /// <summary>Button: the local player agrees to sober up.</summary>
        [Command]
        private void CmdSober() => ServerSober();

        public void RequestSober() => CmdSober();

        [ServerCallback]
        private void Update()
        {
            if (!NetworkServer.active) return;
            double now = NetworkTime.time;

            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                if (now < pending[i].at) continue;
                strainId = pending[i].strain;
                // Several hits landing in one frame stack, capped at 1.3; the last one applied
                // sets the strain.
                level = Mathf.Min(1.3f, level + pending[i].gain);
                pending.RemoveAt(i);
            }

            // Decay, faster for strains that don't last.
            if (level > 0f && !greenedOut)
            {
                StrainEffect fx = StrainDatabase.Get(strainId);
                // Time to decay one full level, with a floor of 20 × 4.5 = 90 seconds; a 60-second
                // strain takes 270 seconds per unit.
                float lifetime = Mathf.Max(20f, fx.highDuration) * 4.5f;
                level = Mathf.Max(0f, level - Time.deltaTime / lifetime);
            }
            // Tolerance fades at 0.002 a second, so the 0.6 cap takes 300 seconds to clear.
            if (tolerance > 0f) tolerance = Mathf.Max(0f, tolerance - 0.002f * Time.deltaTime);

            // Count "baked" once each time you cross that line, not every frame you stay there.
            if (level >= BakedAt && !wasBaked)
            {
                wasBaked = true;
                GetComponent<PlayerStats>()?.ServerAdd(StatKey.TimesBaked, 1);
            }
            else if (level < 0.6f) wasBaked = false;

            // At most one green-out every 75 seconds; it lasts 9 seconds, and decay is frozen
            // throughout.
            if (!greenedOut && level >= GreenAt && now >= nextGreenAllowed)
            {
                greenedOut = true;
                greenUntil = now + 9;
                nextGreenAllowed = now + 75;
                GetComponent<PlayerStats>()?.ServerAdd(StatKey.GreenedOut, 1);
                TargetGreenOut(9f);
            }
            else if (!greenedOut && level > 1f)
            {
                // Between green-outs the level is held at 1, below GreenAt, so more hits cannot
                // pass it.
                level = 1f;   // cap just under greening out
            }
            if (greenedOut && now >= greenUntil)
            {
                greenedOut = false;
                // Leaves the player baked but under GreenAt; the 75-second cooldown stops an
                // instant repeat.
                level = 0.8f;
            }

            // The fun part: little giggles at any real height, for everyone to laugh at.
            if (level >= 0.35f && now >= nextGiggle)
            {
                // Each giggle is 16 to 38 seconds after the last while the level stays at 0.35 or
                // above.
                nextGiggle = now + Random.Range(16f, 38f);
                RpcGiggle();
            }
        }

        [ClientRpc]
        private void RpcGiggle()
        {
            // Played from head height on every client; quieter for the giggler themself.
            GameAudio.PlayAt("giggle", transform.position + Vector3.up * 1.6f, isLocalPlayer ? 0.5f : 0.8f, Random.Range(0.92f, 1.12f));
            if (!isLocalPlayer)
            {
                // Everyone else sees it above the giggler's head.
                GetComponent<PlayerAvatar>()?.ShowBubble("hehehe");
            }
        }

        [TargetRpc]
        private void TargetGreenOut(float seconds)
        {
            PlayerHighEffect.Local?.OnGreenOut(seconds);
        }
    }
}

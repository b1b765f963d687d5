/*
 * Runs a fishing minigame for each player. The server owns every cast, bite time, catch roll and
 * payout, while the casting client only draws a rod, bobber and line and shows notices.
 * Interacting sends CmdCast when not casting and CmdReel otherwise. CmdCast stores a rolled
 * Session keyed by connection, and ServerTick fires TargetBite when the bite time passes, or ends
 * the session on timeout, distance or disconnect. Each ending goes through TargetResult, which
 * clears the local visuals via EndLocal. The client flags are static, so a client fishes at no
 * more than one spot at a time.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using ValviRo.Audio;
using ValviRo.Economy;
using ValviRo.Player;

namespace ValviRo.Interaction
{
    /// <summary>Fishing spot: server-authoritative cast -> (random) bite -> press E to reel.</summary>
    public class FishingSpot : NetworkBehaviour, IInteractable
    {
        public const float BiteWindow = 1.5f;
        /// <summary>
        /// Extra seconds accepted after the bite window so a reel sent just in time still counts
        /// despite network delay.
        /// </summary>
        const float LatencySlack = 0.5f;
        /// <summary>
        /// Compared as squared distances (49) against the player's position, both when casting and
        /// on every server tick.
        /// </summary>
        const float MaxDistance = 7f;

        [SerializeField] bool freshwater;
        public bool Freshwater => freshwater;
        [SerializeField] string spotName = "the pier";
        [SerializeField] Transform bobberTarget;

        /// <summary>
        /// Server-side state for one cast: biteAt is a NetworkTime timestamp, and fish and kg are
        /// rolled up front so the catch is fixed before the player reels.
        /// </summary>
        class Session { public double biteAt; public bool bitten; public FishSpecies fish; public float kg; }
        /// <summary>
        /// Keyed by connectionId, so each connection has at most one cast in progress across this
        /// spot.
        /// </summary>
        readonly Dictionary<int, Session> sessions = new();
        readonly System.Random rng = new();

        // --- local visuals ---
        static FishingSpot activeSpot;
        /// <summary>
        /// Static on purpose: these belong to the local client, not to a spot, and activeSpot
        /// records which spot they refer to.
        /// </summary>
        static bool casting;
        static bool bitten;
        static float biteLocalTime;
        GameObject rod;
        GameObject bobber;
        LineRenderer line;
        float castTime;
        Transform tipTransform;
        Vector3 castDest;

        public static bool IsFishing => casting;

        /// <summary>
        /// Three prompts: waiting for a bite, bitten, or not casting here. The spot suffix is
        /// dropped when spotName is empty.
        /// </summary>
        public string InteractPrompt => casting && activeSpot == this
            ? (bitten ? "[E] REEL IT IN!!" : "Waiting for a bite...   [E] pull the line in")
            : $"[E] Cast a line{(string.IsNullOrEmpty(spotName) ? "" : " (" + spotName + ")")}";

        public bool CanInteract(PlayerInteractor interactor) =>
            !UI.ListMenuUI.IsOpen && !UI.StoreUI.IsOpen && (!casting || activeSpot == this);

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            if (!casting) CmdCast();
            else CmdReel();
        }
        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }

        void Update()
        {
            // A host runs both branches: the server tick for all sessions and the visuals for its
            // own cast.
            if (isServer) ServerTick();
            if (casting && activeSpot == this) LocalUpdate();
        }

        // ---------------- server ----------------
        [Server]
        void ServerTick()
        {
            if (sessions.Count == 0) return;
            double now = NetworkTime.time;
            // Created only when something must be removed, since the dictionary cannot be changed
            // while it is being enumerated.
            List<int> dead = null;
            foreach (var kv in sessions)
            {
                var s = kv.Value;
                // A missing connection or one without a player object is dropped silently, as
                // there is no one to send a result to.
                if (!NetworkServer.connections.TryGetValue(kv.Key, out var conn) || !conn.identity)
                {
                    (dead ??= new()).Add(kv.Key); continue;
                }
                if ((conn.identity.transform.position - transform.position).sqrMagnitude > MaxDistance * MaxDistance)
                {
                    TargetResult(conn, false, "You wandered off - the line went slack.", 0);
                    (dead ??= new()).Add(kv.Key); continue;
                }
                if (!s.bitten && now >= s.biteAt)
                {
                    s.bitten = true;
                    TargetBite(conn);
                }
                else if (s.bitten && now > s.biteAt + BiteWindow + LatencySlack + 0.4)
                {
                    TargetResult(conn, false, "It got away!", 0);
                    (dead ??= new()).Add(kv.Key);
                }
            }
            // Removal happens after the loop, which also covers sessions whose TargetResult was
            // already sent above.
            if (dead != null) foreach (int k in dead) sessions.Remove(k);
        }

        [Command(requiresAuthority = false)]
        void CmdCast(NetworkConnectionToClient sender = null)
        {
            // A connection that already has a cast ignores further cast commands until that
            // session ends.
            if (sender?.identity == null || sessions.ContainsKey(sender.connectionId)) return;
            if ((sender.identity.transform.position - transform.position).sqrMagnitude > MaxDistance * MaxDistance) return;
            var fish = FishDatabase.Roll(freshwater, rng);
            var s = new Session
            {
                biteAt = NetworkTime.time + 2.5 + rng.NextDouble() * 4.5,
                fish = fish,
                kg = Mathf.Lerp(fish.minKg, fish.maxKg, Mathf.Pow((float)rng.NextDouble(), 1.6f))
            };
            sessions[sender.connectionId] = s;
            TargetCast(sender);
        }

        [Command(requiresAuthority = false)]
        void CmdReel(NetworkConnectionToClient sender = null)
        {
            // The session is removed on every path below, so each cast pays out at most once.
            if (sender == null || !sessions.TryGetValue(sender.connectionId, out var s)) return;
            sessions.Remove(sender.connectionId);
            double now = NetworkTime.time;
            // Only an early pull counts as "nothing yet". If biteAt has passed but the tick has
            // not flagged the bite, the reel still succeeds.
            if (!s.bitten && now < s.biteAt)
            {
                TargetResult(sender, false, "Nothing yet... you pulled the line in.", 0);
                return;
            }
            // The window is 2 seconds after biteAt (1.5 plus 0.5 slack).
            if (now > s.biteAt + BiteWindow + LatencySlack)
            {
                TargetResult(sender, false, "Too slow - it got away!", 0);
                return;
            }
            // The weight's position in the species range scales the price from 0.75x to 1.35x. For
            // example, price 20 at the middle weight gives 20 × 1.05 = 21. The Max call keeps the
            // range non-empty when minKg equals maxKg.
            int value = Mathf.RoundToInt(s.fish.price * Mathf.Lerp(0.75f, 1.35f,
                Mathf.InverseLerp(s.fish.minKg, Mathf.Max(s.fish.maxKg, s.fish.minKg + 0.001f), s.kg)));
            var econ = sender.identity.GetComponent<PlayerEconomy>();
            if (econ != null && value > 0) econ.ServerAddMoney(value);
            // Junk still pays its value but does not count toward FishCaught and is reported as a
            // failure sound.
            if (!s.fish.junk) sender.identity.GetComponent<PlayerStats>()?.ServerAdd(StatKey.FishCaught);
            string msg = s.fish.junk
                ? $"You reeled in... a {s.fish.name}. Well, it's something."
                : $"Caught a {s.fish.name} ({s.kg:0.#} kg) - sold for ${value}!";
            TargetResult(sender, !s.fish.junk, msg, value);
        }

        [TargetRpc]
        void TargetCast(NetworkConnectionToClient target)
        {
            casting = true;
            bitten = false;
            activeSpot = this;
            // Local start time drives the 0.6 s flight animation in LocalUpdate.
            castTime = Time.time;
            GameAudio.Play("cast", 0.7f, 1f);
            HudNotice.Show("You cast your line. Wait for a bite...");
            BuildVisuals();
        }

        [TargetRpc]
        void TargetBite(NetworkConnectionToClient target)
        {
            bitten = true;
            biteLocalTime = Time.time;
            GameAudio.Play("splash", 0.8f, 1f);
            GameAudio.Play("chime", 0.5f, 1.4f);
            HudNotice.Show("!! A bite !!  Press [E] now!");
        }

        [TargetRpc]
        void TargetResult(NetworkConnectionToClient target, bool success, string message, int value)
        {
            // Cleanup happens before the notice, so the prompt reverts to "Cast a line"
            // immediately.
            EndLocal();
            HudNotice.Show(message);
            GameAudio.Play(success ? "cash" : "error", 0.7f, 1f);
            if (success) GameAudio.Play("splash", 0.6f, 1.2f);
        }

        void EndLocal()
        {
            casting = false;
            bitten = false;
            if (activeSpot == this) activeSpot = null;
            if (rod != null) Destroy(rod);
            // The material was created with new Material in BuildVisuals, so it is destroyed
            // explicitly. The line's GameObject goes with the bobber, its parent.
            if (line != null) Destroy(line.material);
            if (bobber != null) Destroy(bobber);
            rod = null;
            bobber = null;
            line = null;
        }

        void OnDisable()
        {
            // Clears the static flags only if this spot owns them, so disabling another spot
            // leaves the current cast alone.
            if (activeSpot == this)
            {
                casting = false;
                bitten = false;
                activeSpot = null;
            }
        }

        // ---------------- local visuals ----------------
        Camera LocalCamera()
        {
            var interactor = PlayerInteractor.Local;
            var c = interactor != null ? interactor.GetComponent<PlayerController>() : null;
            return c != null ? c.PlayerCamera : null;
        }

        void BuildVisuals()
        {
            var camera = LocalCamera();
            // Without a local camera nothing is built, and LocalUpdate then returns early because
            // bobber is null.
            if (camera == null) return;
            rod = new GameObject("Rod");
            // Parented to the camera so the rod stays fixed in view. Its Tip pivot, 1.16 along the
            // rod, is where the line starts.
            rod.transform.SetParent(camera.transform, false);
            rod.transform.localPosition = new Vector3(0.32f, -0.30f, 0.5f);
            rod.transform.localRotation = Quaternion.Euler(-32f, 8f, 0f);
            var wood = Avatar.AvatarMaterials.Get(new Color(0.42f, 0.27f, 0.14f));
            Avatar.PartBuilder.Prim(PrimitiveType.Cylinder, rod.transform, "Shaft", wood,
                new Vector3(0f, 0f, 0.55f), new Vector3(0.014f, 0.62f, 0.014f), new Vector3(90f, 0f, 0f));
            Avatar.PartBuilder.Prim(PrimitiveType.Cylinder, rod.transform, "Grip",
                Avatar.AvatarMaterials.Get(new Color(0.1f, 0.1f, 0.12f)),
                new Vector3(0f, 0f, 0.02f), new Vector3(0.026f, 0.13f, 0.026f), new Vector3(90f, 0f, 0f));
            Avatar.PartBuilder.Prim(PrimitiveType.Cylinder, rod.transform, "Reel",
                Avatar.AvatarMaterials.Metal(new Color(0.75f, 0.75f, 0.80f), 0.75f),
                new Vector3(0f, -0.03f, 0.13f), new Vector3(0.05f, 0.012f, 0.05f), new Vector3(0f, 0f, 90f));
            var tip = Avatar.PartBuilder.Pivot(rod.transform, "Tip", new Vector3(0f, 0f, 1.16f));

            Vector3 dest = bobberTarget != null
                ? bobberTarget.position
                : transform.position + transform.forward * 5f;
            // Kept as the landing point for LocalUpdate when no bobberTarget is assigned.
            castDest = dest;
            bobber = new GameObject("Bobber");
            Avatar.PartBuilder.Ell(bobber.transform, "Top",
                Avatar.AvatarMaterials.Get(new Color(0.95f, 0.15f, 0.12f), 0.5f),
                new Vector3(0, 0.03f, 0), 0.035f, 0.035f, 0.035f);
            Avatar.PartBuilder.Ell(bobber.transform, "Bottom",
                Avatar.AvatarMaterials.Get(Color.white, 0.5f),
                new Vector3(0, -0.015f, 0), 0.033f, 0.020f, 0.033f);
            bobber.transform.position = dest;
            var ln = new GameObject("Line");
            ln.transform.SetParent(bobber.transform, false);
            line = ln.AddComponent<LineRenderer>();
            line.positionCount = 10;
            line.widthMultiplier = 0.006f;
            line.material = new Material(Shader.Find("Sprites/Default")) { color = new Color(1f, 1f, 1f, 0.75f) };
            // World-space points are needed because LocalUpdate writes positions spanning from the
            // camera-held rod tip to the world-placed bobber.
            line.useWorldSpace = true;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tipTransform = tip;
        }

        void LocalUpdate()
        {
            if (bobber == null || tipTransform == null) return;
            Vector3 dest = bobberTarget != null ? bobberTarget.position : castDest;
            float t = Time.time - castTime;
            float bob = Mathf.Sin(Time.time * 2.2f) * 0.012f;
            // After a bite, the bobber sinks 0.05 and jitters up to 0.03 more at a fast rate.
            if (bitten) bob -= 0.05f + Mathf.Abs(Mathf.Sin((Time.time - biteLocalTime) * 22f)) * 0.03f;
            // the line straightens out as it flies, then bobs gently in the water
            float u = Mathf.Clamp01(t / 0.60f);
            Vector3 tip = tipTransform.position;
            // u goes from 0 to 1 over 0.6 s, while sin(u·π)·2 lifts the bobber into an arc peaking
            // 2 units up at u = 0.5 and landing at u = 1.
            Vector3 pos = Vector3.Lerp(tip, dest, u) + Vector3.up * (Mathf.Sin(u * Mathf.PI) * 2f + bob);
            bobber.transform.position = pos;
            for (int i = 0; i < line.positionCount; i++)
            {
                float f = (float)i / (line.positionCount - 1);
                Vector3 p = Vector3.Lerp(tip, pos, f);
                // The sag peaks mid-line (f = 0.5) at 0.35 during the cast and eases to 0.21 once
                // landed (u = 1).
                p.y -= Mathf.Sin(f * Mathf.PI) * 0.35f * (1f - u * 0.4f);
                line.SetPosition(i, p);
            }
        }
    }
}

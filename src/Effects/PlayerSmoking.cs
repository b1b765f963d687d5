using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using ValviRo.Audio;
using ValviRo.Avatar;
using ValviRo.Economy;
using ValviRo.Player;

namespace ValviRo.Effects
{
    /// <summary>
    /// Smoking for one player: a joint is lit from the inventory, pulled on, burns down over
    /// time, can be put out (the rest goes back to the inventory) or passed to a nearby
    /// player, and a bong is its own button. The held joint lives in SyncVars so every client
    /// renders it; the actions go through Commands and TargetRpcs.
    ///
    /// A joint is strain + how much is left + the paper it was rolled in. It is passed along
    /// without being rewritten and burns down in server time while held.
    ///
    /// The pull is timed: up to four seconds of holding [H], with power rising on a curve
    /// the longer you hold.
    /// </summary>
    public class PlayerSmoking : NetworkBehaviour
    {
        public const float MaxDraw = 4f;
        public const float LightTime = 1.15f;
        private const float RoachAt = 0.07f;
        private const float BurnPerSecond = 0.0028f;     // ~6 minutes for a whole rolled joint
        private const float BongCooldown = 6f;
        private const float BongGrams = 0.35f;
        private const float PassRange = 4.6f;

        public static PlayerSmoking Local { get; private set; }

        [SyncVar(hook = nameof(OnHeldChanged))] private string heldStrain = string.Empty;
        [SyncVar(hook = nameof(OnLeftChanged))] private float heldLeft;
        [SyncVar(hook = nameof(OnPaperChanged))] private Color heldPaper = new Color(0.96f, 0.94f, 0.86f);
        [SyncVar(hook = nameof(OnDrawingChanged))] private bool drawing;

        private PlayerInventory inventory;
        private PlayerAvatar avatar;
        private PlayerHighEffect high;
        private Camera cam;

        private bool localDrawing;
        private float localDrawStart;
        private float lightingUntil = -1f;   // hold still: your hand is lifting it to your mouth
        private bool drawAfterLight;         // go into the pull the moment the flame lands
        private float nextBongAt;
        private float nextCrackle;
        private double serverDrawStart;
        private double lastDrawEnd = -100d;
        private double lastLight = -100d;
        private float burnAccum;

        public bool Holding { get => !string.IsNullOrEmpty(heldStrain); }
        public string HeldStrain => heldStrain;
        public float HeldLeft => heldLeft;
        public Color HeldPaper => heldPaper;

        /// <summary>
        /// Only the local player uses its own immediate flag; others show the server's SyncVar.
        /// </summary>
        public bool Drawing => isLocalPlayer ? localDrawing : drawing;
        public float DrawSeconds => localDrawing ? Time.time - localDrawStart : 0f;
        public int PullsTaken { get; private set; }

        /// <summary>Smoke tint of the equipped piece.</summary>
        public Color BongColor => inventory != null ? inventory.EquippedPiece.color : new Color(0.45f, 0.85f, 0.9f);

        public static float PowerFor(float seconds)
        {
            // Power rises from 0.15 at zero seconds toward 1.8 and flattens out: 1 s gives about
            // 0.15 + 1.65 * 0.46 = 0.91, 4 s about 0.15 + 1.65 * 0.92 = 1.67. Negative seconds
            // count as zero.
            return 0.15f + 1.65f * (1f - Mathf.Exp(-Mathf.Max(0f, seconds) / 1.6f));
        }

        /// <summary>
        /// Fraction of the joint a pull burns, capped at four seconds: a 0.15 s pull spends about
        /// 0.044, a full 4 s pull 0.035 + 0.232 = 0.267.
        /// </summary>
        private static float BurnFor(float seconds) { return 0.035f + 0.058f * Mathf.Clamp(seconds, 0f, MaxDraw); }

        private void Awake()
        {
            inventory = GetComponent<PlayerInventory>();
            avatar = GetComponent<PlayerAvatar>();
            high = GetComponent<PlayerHighEffect>();
        }

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            Local = this;
            cam = GetComponentInChildren<Camera>(true);
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            avatar?.RefreshHeldJoint();
        }

        private void OnDestroy() { if (Local == this) Local = null; }

        // ---- hooks: the holder drives its own draw animation; everyone else follows the server ----

        private void OnHeldChanged(string oldValue, string newValue)
        {
            // the server took the joint away: stop pulling on it
            if (isLocalPlayer && string.IsNullOrEmpty(newValue)) localDrawing = false;

            // a new joint starts its pull count over
            if (!string.IsNullOrEmpty(newValue) && newValue != oldValue) PullsTaken = 0;

            avatar?.RefreshHeldJoint();
        }

        private void OnPaperChanged(Color oldValue, Color newValue) { avatar?.RefreshHeldJoint(); }

        private void OnLeftChanged(float oldValue, float newValue) { avatar?.RefreshHeldJoint(); }  // how far it has burned

        private void OnDrawingChanged(bool oldValue, bool newValue)
        {
            // The local player has already started or ended its own animation in BeginDraw and
            // EndDraw, so the hook would repeat it.
            if (isLocalPlayer || avatar == null || avatar.Rig == null) return;   // you drive your own hand
            if (newValue) avatar.Rig.BeginDraw();
            else avatar.Rig.EndDraw(1f);
        }

        // ====================================================================
        // Server
        // ====================================================================

        private void Update()
        {
            if (isServer) ServerTick();
            if (isLocalPlayer) HandleInput();
        }

        [Server]
        private void ServerTick()
        {
            if (!Holding) return;

            // a pull the client never ended times out on its own
            if (drawing && NetworkTime.time - serverDrawStart > MaxDraw + 0.8d) ServerEndDraw();

            // the equipped lighter's value slows the burn
            float slowdown = inventory != null ? Mathf.Max(0.5f, inventory.EquippedLighter.value) : 1f;
            // Burn is accumulated and written to the SyncVar in steps of at least 0.01, so
            // heldLeft is not resent every frame. A lighter value of 2 halves the burn; values
            // below 0.5 are held at 0.5, so at most the rate doubles.
            burnAccum += (BurnPerSecond / slowdown) * Time.deltaTime;
            if (burnAccum < 0.01f) return;
            SetLeft(heldLeft - burnAccum);
            burnAccum = 0f;
        }

        [Server]
        private void SetLeft(float value)
        {
            // At or below the roach threshold the joint is gone outright: strain, remainder and
            // the pull flag all clear together, and OnHeldChanged on the holder stops its local
            // pull.
            if (value <= RoachAt)
            {
                heldStrain = string.Empty;
                heldLeft = 0f;
                drawing = false;
                TargetMessage("Your joint burned down to a roach.");
            }
            else heldLeft = value;
        }

        [TargetRpc]
        private void TargetMessage(string message) { HudNotice.Show(message); }

        // ====================================================================
        // Client: input and presentation
        // ====================================================================

        private void HandleInput()
        {
            Keyboard keyboard = Keyboard.current;
            // With no keyboard or an open UI, an ongoing pull is ended so it does not stay open
            // while input is unavailable.
            if (keyboard == null || UiFocus.IsOpen)
            {
                if (localDrawing) EndDraw();
                return;
            }

            bool hHeld = keyboard.hKey.isPressed;

            if (keyboard.hKey.wasPressedThisFrame)
            {
                // H lights a joint from your inventory, or pulls on the one you hold
                if (!Holding && Time.time >= lightingUntil) TryLightUp();
                else if (Holding && !localDrawing && Time.time >= lightingUntil) BeginDraw();
            }

            // the flame landed while your hand was still mid-way to your mouth: go straight in
            if (drawAfterLight && Time.time >= lightingUntil)
            {
                drawAfterLight = false;
                // The pull starts only if H is still down and the server's joint has arrived;
                // otherwise the queued pull is dropped.
                if (hHeld && Holding && !localDrawing) BeginDraw();
            }
            if (localDrawing)
            {
                // The client ends its own pull on release, on losing the joint, or at MaxDraw.
                if (!hHeld || !Holding || Time.time - localDrawStart >= MaxDraw) EndDraw();
                else if (Time.time >= nextCrackle)
                {
                    nextCrackle = Time.time + 0.55f;
                    GameAudio.Play("crackle", 0.55f, Random.Range(0.9f, 1.15f));
                }
            }

            if (keyboard.bKey.wasPressedThisFrame) TryBong();
        }

        private bool BusyWithBong
        {
            get
            {
                // SmokeKind 1 is the same kind passed by the bong's smoke calls; a joint cannot be
                // lit or pulled while that animation is playing.
                return avatar != null && avatar.Rig != null && avatar.Rig.IsSmoking
                    && avatar.Rig.SmokeKind == 1;
            }
        }

        private void TryLightUp()
        {
            if (BusyWithBong) return;
            if (inventory == null || inventory.JointCount == 0)
            {
                HudNotice.Show("No joints - roll one at a rolling tray first ([R] sets your own tray down).");
                return;
            }

            // The strain id picked here is sent to the server, so the joint lit is the one the
            // player's hand shows.
            string packed = inventory.PeekLastJointStrain() ?? string.Empty;

            // the hand starts lighting at once; the held joint itself renders when the
            // server's state arrives and OnHeldChanged -> RefreshHeldJoint runs
            lightingUntil = Time.time + LightTime;
            drawAfterLight = true;
            avatar?.BeginLightingLocal(inventory.PeekJoint(packed), inventory.EquippedPapers.color);
            CmdLightUp(packed);
        }

        private void TryPuff()
        {
            if (!Holding) TryLightUp();
            else if (!localDrawing) BeginDraw();
        }

        private void BeginDraw()
        {
            if (BusyWithBong) return;
            localDrawing = true;
            localDrawStart = Time.time;
            nextCrackle = Time.time + 0.35f;

            avatar?.Rig?.BeginDraw();
            CmdBeginDraw();
        }

        private void EndDraw()
        {
            if (!localDrawing) return;
            float seconds = Time.time - localDrawStart;
            localDrawing = false;

            // the breath, from the instant you let go (the server's TargetPulled only adjusts
            // the exhale power afterwards)
            avatar?.Rig?.EndDraw(PowerFor(seconds));
            CmdEndDraw();
        }

        private void TryBong()
        {
            if (BusyWithBong || localDrawing || Time.time < nextBongAt) return;
            if (inventory == null || !inventory.HasBong)
            {
                HudNotice.Show("You do not have a bong yet - the Smoke Shack sells them.");
                return;
            }
            if (inventory.PeekRollStrain(BongGrams) == null)
            {
                HudNotice.Show("Not enough weed to pack a bowl (need 0.35 g).");
                return;
            }
            // The cooldown is local only; the server checks just the bong and the weed.
            nextBongAt = Time.time + BongCooldown;
            CmdBong();
        }

        // ---- put out and pass ----

        public void RequestPutOut()
        {
            if (!Holding) return;
            localDrawing = false;
            CmdPutOut();
        }

        /// <summary>G: the player you are looking at gets your joint. Returns false when nobody
        /// is in range, so the caller can fall through to its own handling.</summary>
        public bool TryPassOnG()
        {
            PlayerSmoking target = PassTarget();
            if (target == null) return false;
            // An ongoing pull is closed first so the server scores it before the joint changes
            // hands.
            if (localDrawing) EndDraw();
            CmdPass(target.netIdentity);
            return true;
        }

        /// <summary>The nearby player you are looking at, if any - used to keep the prompt right.</summary>
        public PlayerSmoking PassTarget()
        {
            if (!Holding || cam == null) return null;
            RaycastHit hit;
            // Trigger colliders are ignored; the player component is searched up the parent chain
            // from whatever collider was hit.
            if (Physics.Raycast(cam.transform.position, cam.transform.forward, out hit, PassRange, ~0, QueryTriggerInteraction.Ignore))
            {
                PlayerSmoking player = hit.collider.GetComponentInParent<PlayerSmoking>();
                if (player != null && player != this) return player;
            }
            return null;
        }

        /// <summary>A nearby player whose hands are free of a joint, or null.</summary>
        public PlayerAvatar NearbyFriend()
        {
            foreach (PlayerAvatar candidate in PlayerAvatar.All)
            {
                if (candidate == null || candidate == avatar) continue;
                PlayerSmoking smoking = candidate.GetComponent<PlayerSmoking>();
                if (smoking != null && smoking.Holding) continue;
                // 33.856 is about 5.82 squared: the distance is compared squared to avoid a square
                // root.
                if ((candidate.transform.position - transform.position).sqrMagnitude < 33.856f) return candidate;
            }
            return null;
        }

        // ====================================================================
        // Commands and RPCs
        // ====================================================================

        /// <summary>preferred - the joint you asked for, so the one you fetch is the one you
        /// picked rather than whatever was rolled last.</summary>
        [Command]
        private void CmdLightUp(string preferred)
        {
            if (Holding || inventory == null || inventory.JointCount == 0) return;

            // a spam click must not burn through the whole joint box: lights are at least
            // 0.8 s apart
            if (NetworkTime.time - lastLight < 0.8d) return;

            lastLight = NetworkTime.time;
            string jointId = inventory.PeekJoint(preferred);
            // The joint leaves the inventory only when the consume succeeds; on failure nothing is
            // held and no message is sent.
            if (jointId == null || !inventory.ServerConsumeJoint(jointId)) return;

            heldPaper = inventory.EquippedPapers.color;
            heldLeft = JointId.Left(jointId);
            // heldStrain is written last so that, when its hook runs, paper and remainder are
            // normally already in place for RefreshHeldJoint.
            heldStrain = JointId.Blend(jointId);
            burnAccum = 0f;
            drawing = false;

            avatar?.ServerBroadcastLightUp(jointId, heldPaper);
            TargetMessage("Lit the " + JointId.Label(jointId, true) + " joint.  Hold [H] to pull,  [G] to pass.");
        }

        [Command]
        private void CmdBeginDraw()
        {
            if (!Holding || drawing) return;
            // Half a second must pass after one pull ends before the next can begin on the server.
            if (NetworkTime.time - lastDrawEnd < 0.5d) return;

            drawing = true;
            serverDrawStart = NetworkTime.time;
        }

        [Command]
        private void CmdEndDraw() { ServerEndDraw(); }

        [Server]
        private void ServerEndDraw()
        {
            if (!drawing) return;
            drawing = false;
            lastDrawEnd = NetworkTime.time;

            // Server time decides the pull length, not the client's; it is clamped so even an
            // instant release counts as 0.15 s and nothing goes past MaxDraw.
            float seconds = Mathf.Clamp((float)(NetworkTime.time - serverDrawStart), 0.15f, MaxDraw);
            string strain = heldStrain;
            float power = PowerFor(seconds);

            // Cough chance grows with the strain's fovBoost and the pull's power, plus 0.45 for
            // each second held beyond 2.4 s; at the full 4 s that part alone adds 0.72 before
            // clamping to 0..1.
            float coughChance = Mathf.Clamp01(StrainDatabase.Get(strain).fovBoost / 130f * power
                                              + Mathf.Max(0f, seconds - 2.4f) * 0.45f);
            bool cough = Random.value < coughChance;

            // a long pull burns more of the joint than a quick one
            float spent = heldLeft - BurnFor(seconds);
            // Whether this pull finished the joint must be taken before SetLeft, because SetLeft
            // clears the held state when it hits the roach.
            bool finished = spent <= RoachAt;
            SetLeft(spent);

            PlayerStats stats = GetComponent<PlayerStats>();
            if (stats != null)
            {
                stats.ServerAdd(StatKey.Puffs, 1);
                stats.ServerStrainTried(strain);
            }

            // the stoned meter reads the pull on the SERVER
            GetComponent<PlayerStoned>()?.ServerPuff(strain, power, 0.4f);

            // everyone watching sees the exhale
            avatar?.ServerBroadcastExhale(power);
            TargetPulled(strain, power, cough, finished);
        }

        [TargetRpc]
        private void TargetPulled(string strain, float power, bool cough, bool finished)
        {
            PullsTaken++;
            high?.BeginPuff(strain, cough, 0.4f);
            avatar?.Rig?.SetExhalePower(power);
            if (finished) HudNotice.Show("That was the last of it.");
        }

        [Command]
        private void CmdPutOut() { ServerPutOut(true); }

        [Server]
        public void ServerPutOut(bool tell)
        {
            if (!Holding) return;
            string strain = heldStrain;
            float left = heldLeft;

            heldStrain = string.Empty;
            heldLeft = 0f;
            drawing = false;

            // a joint with enough left is still THAT joint: it returns to the inventory at
            // what it had left
            if (left > RoachAt + 0.05f && inventory != null)
            {
                inventory.ServerAddJoint(JointId.WithLeft(strain, left));
                if (tell) TargetMessage("You put the " + JointId.Label(strain, true) + " joint out and saved the rest for later.");
            }
            else if (tell) TargetMessage("You stubbed out the roach.");
        }

        // ---- bong ----

        [Command]
        private void CmdBong()
        {
            if (inventory == null || !inventory.HasBong) return;

            string strain = inventory.PeekRollStrain(BongGrams);
            if (strain == null || !inventory.ServerConsumeWeed(strain, BongGrams))
            {
                TargetMessage("Not enough weed to pack a bowl.");
                return;
            }

            // Any joint in hand is put out first, so a bong hit never leaves a lit joint burning
            // alongside it.
            ServerPutOut(tell: true);

            // the smoke takes the colour of the equipped piece
            Color bongTone = inventory.EquippedPiece.color;

            PlayerStats stats = GetComponent<PlayerStats>();
            if (stats != null)
            {
                stats.ServerAdd(StatKey.BongHits, 1);
                stats.ServerStrainTried(strain);
            }

            // the same mouthful hits the same meter wherever it was lit.  The pipe's value is
            // its grade.
            GetComponent<PlayerStoned>()?.ServerPuff(strain, inventory.EquippedPiece.value, 2.6f);

            avatar?.ServerBroadcastSmoke(1, bongTone);
            TargetBong(strain, inventory.EquippedPiece.value);
        }

        [TargetRpc]
        private void TargetBong(string strain, float power)
        {
            // the tint is passed explicitly so the smoke in your own face matches the piece
            avatar?.BeginSmokeLocal(1, BongColor);
            high?.BeginPuff(strain, power, 0.4f);
        }

        // ---- pass ----

        [Command]
        private void CmdPass(NetworkIdentity target)
        {
            if (!Holding || target == null || target == netIdentity) return;
            // 27.508 is about 5.245 squared, a little more than PassRange, so a target picked by
            // the client's raycast at the edge of range is still accepted despite movement since
            // then.
            if ((target.transform.position - transform.position).sqrMagnitude > 27.508f) return;

            PlayerSmoking receiver = target.GetComponent<PlayerSmoking>();
            if (receiver == null) return;
            if (receiver.Holding)
            {
                TargetMessage("They already have a joint going.");
                return;
            }

            // ownership of the joint moves: the receiver gains everything, the giver nothing
            string strain = heldStrain;
            float left = heldLeft;
            Color paper = heldPaper;

            heldStrain = string.Empty;
            heldLeft = 0f;
            drawing = false;

            receiver.heldPaper = paper;
            receiver.heldLeft = left;            // the joint's own remainder - never topped up here
            receiver.heldStrain = strain;
            // The receiver's accumulated burn starts at zero so burn left over from a previous
            // joint does not carry onto this one.
            receiver.burnAccum = 0f;
            receiver.drawing = false;

            avatar?.ServerBroadcastPass(target);
            GetComponent<PlayerStats>()?.ServerAdd(StatKey.GiftsGiven, 1);

            string donor = avatar != null ? avatar.PlayerName : "Someone";
            string recipient = receiver.avatar != null ? receiver.avatar.PlayerName : "them";
            TargetPassed("You passed the joint to " + recipient + ".");
            // Only a receiver with a client connection gets the TargetRpc.
            if (receiver.connectionToClient != null)
                receiver.TargetReceived(donor + " passed you the " + JointId.Label(strain, true) + " joint.  Hold [H] to pull,  [G] to pass it on.");
        }

        [TargetRpc]
        private void TargetPassed(string message)
        {
            GameAudio.Play("pickup", 0.6f, 1f);
            HudNotice.Show(message);
        }

        [TargetRpc]
        private void TargetReceived(string message)
        {
            GameAudio.Play("chime", 0.7f, 1f);
            HudNotice.Show(message);
        }

        // ====================================================================
        // Server utility
        // ====================================================================

        /// <summary>Puts a full, lit joint of the given strain in this player's hand.</summary>
        [Server]
        public void ServerAdminLight(string strain)
        {
            heldPaper = inventory != null ? inventory.EquippedPapers.color : heldPaper;
            // Unlike a lit inventory joint, this always starts at a full remainder of 1.
            heldLeft = 1f;
            heldStrain = JointId.Blend(strain);
            burnAccum = 0f;
            drawing = false;
        }
    }
}

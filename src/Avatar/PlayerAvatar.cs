/*
 * Drives the networked player's body and social actions. Server commands set the synced name,
 * preset and sitting flag, and the SyncVar hooks on each client rebuild the rig or name tag to
 * match. OnStartClient builds the third-person rig on every peer. OnStartLocalPlayer registers the
 * owner and sends its profile; on the owner only, the hand, joint, lighter and bong are then
 * parented to the camera. Update eases the stoned level on all peers, and on the owner it also
 * reads input and poses the first-person parts from the rig's smoke, lighting and pass timers.
 * Chat, emotes and smoking go through a Command and then a ClientRpc; most RPCs skip the owner,
 * which has already played the action locally.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using ValviRo.Audio;
using ValviRo.Bikes;
using ValviRo.Economy;
using ValviRo.Effects;
using ValviRo.Interaction;
using ValviRo.Player;
using ValviRo.UI;

namespace ValviRo.Avatar
{
    // Lives on the root of the networked player object. Builds the rig,
    // syncs name/preset/sitting, and handles chat + emotes. Local player also
    // runs input and the first-person arm view.
    public class PlayerAvatar : NetworkBehaviour
    {
        /// <summary>
        /// Set in OnStartLocalPlayer. OnDestroy clears it only while it still points at this
        /// avatar.
        /// </summary>
        public static PlayerAvatar Local { get; private set; }
        /// <summary>
        /// Membership follows the enabled state through OnEnable and OnDisable, so a disabled
        /// avatar is not listed.
        /// </summary>
        public static readonly List<PlayerAvatar> All = new List<PlayerAvatar>();

        /// <summary>
        /// These three SyncVars are written only inside server commands (CmdSetProfile,
        /// CmdSetSitting). Their hooks react on clients.
        /// </summary>
        [SyncVar(hook = nameof(OnNameChanged))]
        private string playerName = string.Empty;
        [SyncVar(hook = nameof(OnPresetChanged))]
        private int presetIndex;
        [SyncVar(hook = nameof(OnSittingChanged))]
        private bool sitting;

        /// <summary>
        /// Replaced as a whole on every BuildVisuals. The old rig object is destroyed first.
        /// </summary>
        private AvatarRig rig;
        private NameTag nameTag;
        private PlayerController controller;
        private PlayerInventory inventory;
        private ValviRo.Effects.PlayerStoned stoned;

        // First-person arm + joint owned by the local player.
        private Transform fpJoint;
        private HandModel fpHand;
        private JointModel fpJointModel;

        private Transform fpLighterRig;
        private HandModel fpRightHand;
        private Transform fpLighter;
        private Transform fpFlame;
        private UnityEngine.Light fpFlameLight;
        /// <summary>
        /// Gear id the current fpLighter was built from. A different equipped id rebuilds the
        /// model.
        /// </summary>
        private string fpLighterId;

        private SmokingProps.Bong fpBong;
        /// <summary>
        /// Color fpBong was built with. When SmokingProps reports a different color, the bong is
        /// rebuilt.
        /// </summary>
        private Color fpBongColor;

        /// <summary>
        /// Camera-local rest and mouth poses for the first-person hand, blended by FpHandPose.
        /// Being static, they are shared by every avatar.
        /// </summary>
        public static Quaternion FpRestRot = Quaternion.LookRotation(new Vector3(0.5f, 0.35f, 1f), new Vector3(-0.3f, 1f, -0.35f));
        public static Quaternion FpMouthRot = Quaternion.LookRotation(new Vector3(0.75f, 0.6f, -0.2f), new Vector3(0.25f, 0.3f, 0.92f));
        public static Vector3 FpRestPos = new Vector3(-0.14f, -0.15f, 0.29f);
        public static Vector3 FpMouthTarget = new Vector3(-0.015f, -0.095f, 0.15f);

        private PlayerSmoking smoking;
        private ParticleSystem fpSmoke;

        /// <summary>
        /// The owner's sitting state, set at once. The synced sitting flag only arrives after the
        /// server round trip.
        /// </summary>
        private bool localSitting;
        /// <summary>
        /// Stand point of the seat slot, saved by TrySit and used as the teleport target in
        /// StandUp.
        /// </summary>
        private Vector3 standPosition;
        /// <summary>
        /// Client-side emote throttle of 0.8 s. The next two fields are server-side throttles for
        /// emotes (0.5 s) and chat (0.4 s).
        /// </summary>
        private float lastEmoteTime;
        private float nextEmoteAllowed;
        private float nextChatAllowed;
        /// <summary>
        /// The inventory LookSignature captured at the last BuildVisuals. OnInventoryChanged
        /// compares against it so that a lighter-only change skips the rebuild.
        /// </summary>
        private string lookSignature = string.Empty;

        public string PlayerName => playerName;
        public int PresetIndex => presetIndex;
        public AvatarRig Rig => rig;
        /// <summary>
        /// The owner reports its local flag so the answer is correct before the server echo
        /// arrives.
        /// </summary>
        public bool IsSitting => isLocalPlayer ? localSitting : sitting;

        private void OnEnable()
        {
            All.Add(this);
        }

        private void OnDisable()
        {
            All.Remove(this);
        }

        private void Awake()
        {
            controller = GetComponent<PlayerController>();
            smoking = GetComponent<PlayerSmoking>();
            inventory = GetComponent<PlayerInventory>();
        }

        private void OnDestroy()
        {
            if (Local == this) Local = null;
            if (inventory != null) inventory.InventoryChanged -= OnInventoryChanged;
        }

        public AvatarLook CurrentLook()
        {
            // Without an inventory the bare preset look is used. Otherwise the five worn cosmetic
            // slots are layered over the preset.
            AvatarPreset preset = AvatarPresets.Get(presetIndex);
            if (inventory == null) return AvatarPresets.ToLook(preset);
            return CosmeticDatabase.Apply(preset, inventory.WornOutfit, inventory.WornHair, inventory.WornHat, inventory.WornGlasses, inventory.WornNeck);
        }

        private void OnInventoryChanged()
        {
            // Nothing happens until OnStartClient has built a rig.
            if (inventory == null || rig == null) return;
            // The lighter swaps live.
            if (rig != null) rig.SetLighter(inventory.EquippedLighter);
            // A changed look rebuilds the body.
            if (inventory.LookSignature == lookSignature) return;
            RebuildBody();
        }

        private void RebuildBody()
        {
            // First-person parts are removed first because BuildFirstPerson only builds them while
            // fpJoint is null. They are rebuilt with the new skin and sleeve colors.
            DestroyFirstPerson();
            BuildVisuals();
        }

        private void DestroyFirstPerson()
        {
            // Every reference is nulled so the null checks in BuildFirstPerson and
            // UpdateFirstPerson treat the parts as absent.
            if (fpJoint != null) Destroy(fpJoint.gameObject);
            if (fpLighterRig != null) Destroy(fpLighterRig.gameObject);
            if (fpBong != null) Destroy(fpBong.root);
            fpBong = null;
            fpJoint = null;
            fpHand = null;
            fpJointModel = null;
            fpLighterRig = null;
            fpRightHand = null;
            fpLighter = null;
            fpLighterId = null;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Subscribing before the first build means any later inventory change reaches
            // OnInventoryChanged.
            if (inventory != null) inventory.InventoryChanged += OnInventoryChanged;
            BuildVisuals();
        }

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            Local = this;
            // The server sanitizes the values and stores them. Name and preset come back through
            // the SyncVar hooks.
            CmdSetProfile(GameSettings.PlayerName, GameSettings.Preset);
            ApplyLocalView();
        }

        private void BuildVisuals()
        {
            // Order matters. The signature is captured before the build, the new rig then receives
            // the sitting, held joint and lighter state, and ApplyLocalView runs last so it works
            // on the new rig.
            if (rig != null) Destroy(rig.gameObject);
            lookSignature = inventory != null ? inventory.LookSignature : string.Empty;
            rig = AvatarRig.Build(transform, CurrentLook());
            rig.Sitting = sitting;
            rig.PlayFootsteps = true;
            // The handler is attached to the new rig. The destroyed rig takes its old subscription
            // with it.
            rig.SmokeStage += OnSmokeStage;
            if (smoking != null)
                rig.SetHeldJoint(smoking.Holding, smoking.HeldLeft, smoking.HeldStrain, smoking.HeldPaper);
            if (inventory != null) rig.SetLighter(inventory.EquippedLighter);
            // The name tag is created once at 2.05 units up and reused across rebuilds; only its
            // text is refreshed.
            if (nameTag == null) nameTag = NameTag.Create(transform, 2.05f);
            nameTag.SetName(DisplayName());
            ApplyLocalView();
        }

        private string DisplayName()
        {
            return string.IsNullOrEmpty(playerName) ? "..." : playerName;
        }

        // The local body is seen from the first-person camera: no footsteps,
        // no name tag over your own head.
        private void ApplyLocalView()
        {
            // Remote avatars keep footsteps and a visible name tag.
            if (!isLocalPlayer || rig == null) return;
            rig.SetLocalView(true);
            rig.PlayFootsteps = false;
            if (nameTag != null) nameTag.SetVisible(false);
            BuildFirstPerson();
        }

        // Hands and the held joint in first person. They live on the camera, so they
        // stay in view no matter which way you are looking.
        private void BuildFirstPerson()
        {
            // Without a camera, no first-person parts are made, and UpdateFirstPerson then does
            // nothing because fpJoint stays null.
            if (controller == null || controller.PlayerCamera == null) return;
            Transform cam = controller.PlayerCamera.transform;

            // The hand, joint and lighter are built once per fpJoint lifetime. DestroyFirstPerson
            // resets it.
            if (fpJoint == null)
            {
                AvatarLook look = CurrentLook();
                GameObject g = new GameObject("FirstPersonJoint");
                g.transform.SetParent(cam, false);
                fpJoint = g.transform;

                // The joint sits in the grip of the hand.
                fpHand = HandModel.Build(fpJoint, look.skin, look.SleeveColor, true, true);
                fpHand.SetPose(HandPose.HoldJoint, true);

                // This strain name and paper color are only a starting look.
                // UpdateFirstPersonJoint calls SetLook every frame the joint is shown.
                fpJointModel = JointModel.Create(fpHand.transform, "Default OG", new Color(0.96f, 0.94f, 0.86f),
                    true, true);
                fpJointModel.transform.localPosition = FpJointInHand(fpHand);
                fpJointModel.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                fpJointModel.AshFlicked += () => GameAudio.Play("flick", 0.25f, UnityEngine.Random.Range(0.9f, 1.2f));

                // First-person parts cast no shadows.
                foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

                // The hand that works the lighter. It stays off until a joint is being lit.
                GameObject lg = new GameObject("FirstPersonLighter");
                lg.transform.SetParent(cam, false);
                fpLighterRig = lg.transform;
                fpRightHand = HandModel.Build(fpLighterRig, look.skin, look.SleeveColor, false, true);
                fpRightHand.SetPose(HandPose.Grip, true);
                // Both rigs start hidden. UpdateFirstPersonJoint and UpdateFirstPersonLighter
                // switch them on when needed.
                lg.SetActive(false);
                g.SetActive(false);
            }

            // Your own smoke comes from just below your view.
            if (rig != null)
            {
                // This runs on each call, so the old camera emitter is destroyed before the new
                // one is made, and the rig's own smoke is replaced by it.
                if (rig.Smoke != null) Destroy(rig.Smoke.gameObject);
                if (fpSmoke != null) Destroy(fpSmoke.gameObject);
                fpSmoke = SmokeEffect.Create(cam, new Vector3(0f, -0.10f, 0.30f), 1.4f);
                rig.Smoke = fpSmoke;
            }
        }

        private static Transform AddFpPart(Transform parent, PrimitiveType type, Vector3 pos, Vector3 scale, Color color)
        {
            // The collider is removed so the decorative parts have no physics. The material is
            // shared per color through AvatarMaterials.
            GameObject g = GameObject.CreatePrimitive(type);
            Destroy(g.GetComponent<Collider>());
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localScale = scale;
            g.GetComponent<Renderer>().sharedMaterial = AvatarMaterials.Get(color, 0.15f);
            return g.transform;
        }

        [Command]
        private void CmdSetProfile(string requestedName, int preset)
        {
            // Runs on the server with whatever the client sent.
            string clean = Sanitize(requestedName);
            // A name left empty after sanitizing becomes Guest followed by 100 to 999, because the
            // int Range excludes its maximum.
            if (clean.Length == 0) clean = "Guest" + UnityEngine.Random.Range(100, 1000);
            int count = AvatarPresets.All.Length;
            playerName = clean;
            // Wraps any int into range. With 6 presets, -1 gives (-1 + 6) % 6 = 5, and 13 gives (1
            // + 6) % 6 = 1.
            presetIndex = (preset % count + count) % count;
        }

        /// <summary>
        /// Keeps letters, digits, space, underscore, hyphen and period. It stops at 16 kept
        /// characters and trims again, because dropped characters can leave spaces at the ends:
        /// "&lt;  Bo b&gt;" becomes "  Bo b" and then "Bo b".
        /// </summary>
        private static string Sanitize(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            StringBuilder sb = new StringBuilder();
            string trimmed = raw.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (char.IsLetterOrDigit(c) || c == ' ' || c == '_' || c == '-' || c == '.')
                {
                    sb.Append(c);
                    if (sb.Length >= 16) break;
                }
            }
            return sb.ToString().Trim();
        }

        private void OnNameChanged(string oldValue, string newValue)
        {
            // The new value is ignored. DisplayName reads the field and shows "..." while it is
            // empty.
            if (nameTag != null) nameTag.SetName(DisplayName());
        }

        private void OnPresetChanged(int oldValue, int newValue)
        {
            // Before the first build there is nothing to replace, and OnStartClient will use the
            // current index.
            if (rig == null) return;
            DestroyFirstPerson();
            BuildVisuals();
        }

        private void OnSittingChanged(bool oldValue, bool newValue)
        {
            // The owner skips the echo because TrySit and StandUp already set its rig.
            if (rig != null && !isLocalPlayer) rig.Sitting = newValue;
        }

        // Called on every peer from push-to-talk (RpcSetSpeaking).
        public void SetSpeaking(bool speaking)
        {
            if (nameTag != null) nameTag.SetSpeaking(speaking);
            if (rig != null) rig.Speaking = speaking;
        }

        public void ShowBubble(string text)
        {
            // The owner's name tag is hidden, so its own bubble is skipped. The owner sees the
            // line in ChatUI instead.
            if (nameTag != null && !isLocalPlayer) nameTag.ShowBubble(text, 6f);
        }

        public void Say(string text)
        {
            CmdSay(text);
        }

        [Command]
        private void CmdSay(string text)
        {
            // The cooldown starts only for a message that survives filtering. Angle brackets and
            // control characters are dropped and the text is capped at 140 characters, so "a<b>c"
            // is sent as "abc".
            if (Time.time < nextChatAllowed || string.IsNullOrEmpty(text)) return;
            StringBuilder sb = new StringBuilder();
            string trimmed = text.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (c == '<' || c == '>') continue;
                if (char.IsControl(c)) continue;
                sb.Append(c);
                if (sb.Length >= 140) break;
            }
            // A message made only of dropped characters sends nothing and leaves the cooldown
            // untouched.
            if (sb.Length == 0) return;
            nextChatAllowed = Time.time + 0.4f;
            RpcSay(sb.ToString());
        }

        [ClientRpc]
        private void RpcSay(string text)
        {
            // Runs on every client including the sender. ChatUI is told whether the line is the
            // local player's own.
            ChatUI.Post(DisplayName(), text, isLocalPlayer);
            ShowBubble(text);
        }

        private void Update()
        {
            // PlayerStoned is looked up each frame until it is found.
            if (stoned == null) stoned = GetComponent<PlayerStoned>();
            if (stoned != null && rig != null)
            {
                // The shown level rises at 0.12 per second and falls at 0.3. Going from 0 to 1
                // takes about 8.3 s; dropping back takes about 3.3 s.
                stonedShown = Mathf.MoveTowards(stonedShown, stoned.Level,
                    Time.deltaTime * (stoned.Level > stonedShown ? 0.12f : 0.3f));
                rig.SetStoned(stonedShown);
            }

            // Input and first-person posing only run on the owner.
            if (!isLocalPlayer) return;
            HandleTalk();
            HandleInput();
            UpdateFirstPerson();
        }

        private float stonedShown;

        /// <summary>
        /// T opens the chat line. V is push-to-talk: held, this player is shown speaking on every
        /// peer; the release always ends it, even with a panel open.
        /// </summary>
        private void HandleTalk()
        {
            Keyboard kb = Keyboard.current;
            if (kb == null) return;
            // The release is checked before the UI focus test, so speaking ends even with a panel
            // open. On the same frame, T wins over a V press.
            if (kb.vKey.wasReleasedThisFrame) CmdSetSpeaking(false);
            if (UiFocus.IsOpen) return;
            if (kb.tKey.wasPressedThisFrame) ChatUI.OpenLine();
            else if (kb.vKey.wasPressedThisFrame) CmdSetSpeaking(true);
        }

        /// <summary>
        /// The server relays to every client, the owner included, so the owner's tag and rig show
        /// speaking too.
        /// </summary>
        [Command]
        private void CmdSetSpeaking(bool speaking) => RpcSetSpeaking(speaking);

        [ClientRpc]
        private void RpcSetSpeaking(bool speaking) => SetSpeaking(speaking);

        private void HandleInput()
        {
            Keyboard kb = Keyboard.current;
            if (kb == null || rig == null || UiFocus.IsOpen) return;
            // While riding a bike, neither standing up nor emotes are handled here.
            if (PlayerBikeRider.LocalRiding) return;

            if (localSitting)
            {
                // WASD or space gets you back up — then movement works on its own.
                if (kb.wKey.wasPressedThisFrame || kb.aKey.wasPressedThisFrame || kb.sKey.wasPressedThisFrame
                    || kb.dKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame)
                {
                    // The return stops an emote key in the same frame from firing too.
                    StandUp();
                    return;
                }
            }

            // At most one emote per frame, with Z before X before C.
            if (kb.zKey.wasPressedThisFrame) { TryEmote(AvatarRig.EmoteWave); return; }
            if (kb.xKey.wasPressedThisFrame) { TryEmote(AvatarRig.EmoteDance); return; }
            if (kb.cKey.wasPressedThisFrame) TryEmote(AvatarRig.EmoteCheer);
        }

        public void DoEmote(int id)
        {
            if (rig != null) TryEmote(id);
        }

        private void TryEmote(int id)
        {
            // Callers check that rig is set. The emote plays locally at once, then the server is
            // asked to relay it.
            if (PlayerBikeRider.LocalRiding) return;
            if (Time.time - lastEmoteTime < 0.8f) return;
            lastEmoteTime = Time.time;
            rig.PlayEmote(id);
            CmdEmote(id);
        }

        public void Cough()
        {
            // Cough skips the riding check and the 0.8 s client throttle; only the server throttle
            // limits it.
            if (rig == null) return;
            rig.PlayEmote(AvatarRig.EmoteCough);
            CmdEmote(AvatarRig.EmoteCough);
        }

        [Command]
        private void CmdEmote(int id)
        {
            // The server throttles to one emote per 0.5 s and drops ids outside 1 to 10 before
            // counting the stat and relaying.
            if (Time.time < nextEmoteAllowed) return;
            if (id < 1 || id > 10) return;
            nextEmoteAllowed = Time.time + 0.5f;
            PlayerStats stats = GetComponent<PlayerStats>();
            if (stats != null) stats.ServerAdd(StatKey.Emotes, 1);
            RpcEmote(id);
        }

        [ClientRpc(includeOwner = false)]
        private void RpcEmote(int id)
        {
            if (rig == null) return;
            rig.PlayEmote(id);
            // Of the emotes, only the cough gets a positional sound here, 1.5 units above the
            // avatar.
            if (id == AvatarRig.EmoteCough)
                GameAudio.PlayAt("cough", transform.position + Vector3.up * 1.5f, 0.8f, 1f);
        }

        // Returns true when this player took the seat.
        public bool TrySit(ValviRo.Interaction.Seat seat, int slot)
        {
            // Fails when already sitting, when controller or rig is missing, or when the seat
            // reports the slot as unavailable.
            if (localSitting || controller == null || rig == null) return false;
            Vector3 point;
            float facing;
            Vector3 stand;
            if (!seat.GetSlot(slot, out point, out facing, out stand)) return false;

            standPosition = stand;
            localSitting = true;
            // The controller is frozen before the teleport. The camera drops 0.45 to seated
            // height.
            controller.SetFrozen(true);
            controller.Teleport(point, facing);
            controller.SetCameraDrop(0.45f);
            rig.Sitting = true;     // immediate for local
            CmdSetSitting(true);
            GameAudio.Play("sit", 0.7f, 1f);
            ValviRo.Player.HudNotice.Show("Kicking back. Press W/A/S/D or Space to get up.");
            return true;
        }

        private void StandUp()
        {
            // Relies on the controller and rig that TrySit required. The player returns to the
            // saved stand point and keeps the current yaw.
            localSitting = false;
            controller.SetFrozen(false);
            controller.Teleport(standPosition, transform.eulerAngles.y);
            controller.SetCameraDrop(0f);
            rig.Sitting = false;
            CmdSetSitting(false);
        }

        [Command]
        private void CmdSetSitting(bool value)
        {
            // Non-owners apply this through OnSittingChanged.
            sitting = value;
        }

        // Called locally right away so the player's own inhale animates on input,
        // not after a network round trip. The command still tells the server and,
        // through the ClientRpc below, every other client.
        public void BeginSmokeLocal(int kind = 0, Color? glass = null)
        {
            if (rig != null) rig.StartSmoke(kind, glass);
        }

        [Server]
        public void ServerBroadcastSmoke(int kind = 0, Color glass = default(Color))
        {
            // Callable only on the server. For kinds other than 1, the glass color is ignored on
            // arrival.
            RpcSmoke(kind, glass);
        }

        [ClientRpc(includeOwner = false)]
        private void RpcSmoke(int kind, Color glass)
        {
            // Kind 1 is the bong, the only kind that carries a glass color.
            if (rig != null) rig.StartSmoke(kind, kind == 1 ? (Color?)glass : null);
        }

        public void RefreshHeldJoint()
        {
            // Copies the same held-joint state that BuildVisuals applies to a fresh rig.
            if (rig != null && smoking != null)
                rig.SetHeldJoint(smoking.Holding, smoking.HeldLeft, smoking.HeldStrain, smoking.HeldPaper);
        }

        public void BeginLightingLocal(string jointId, Color paper)
        {
            // The owner's immediate counterpart to ServerBroadcastLightUp, which reaches the other
            // clients.
            if (rig != null) rig.StartLighting(jointId, paper);
        }

        [Server]
        public void ServerBroadcastLightUp(string jointId, Color paper)
        {
            RpcLightUp(jointId, paper);
        }

        [ClientRpc(includeOwner = false)]
        private void RpcLightUp(string jointId, Color paper)
        {
            if (rig != null) rig.StartLighting(jointId, paper);
        }

        [Server]
        public void ServerBroadcastExhale(float power)
        {
            RpcExhale(power);
        }

        [ClientRpc(includeOwner = false)]
        private void RpcExhale(float power)
        {
            // On other clients the draw may still be running when the exhale arrives.
            if (rig == null) return;
            // Finish the draw if it is still running, otherwise just set the exhale.
            if (rig.Drawing) rig.EndDraw(power);
            else rig.SetExhalePower(power);
        }

        [Server]
        public void ServerBroadcastPass(NetworkIdentity receiver)
        {
            RpcPass(receiver);
        }

        [ClientRpc]
        private void RpcPass(NetworkIdentity receiver)
        {
            // Sent to everyone including the owner. The giver's rig plays the give side, and the
            // receiver's rig, if it has an avatar, plays the receive side.
            if (rig != null) rig.PlayPass(true);
            PlayerAvatar other = receiver != null ? receiver.GetComponent<PlayerAvatar>() : null;
            if (other != null && other.rig != null) other.rig.PlayPass(false);
        }

        // The local player hears its own puffs flat; everyone else hears them
        // at the smoker's mouth.
        private void OnSmokeStage(int stage)
        {
            // Stage 0 is the lighter, stage 1 the inhale (a bubble for the bong), and any other
            // stage the exhale. Locally the lighter plays at 0.6 and the rest at 0.7.
            bool bong = rig != null && rig.SmokeKind == 1;
            string id = stage == 1 ? (bong ? "bubble" : "inhale")
                : (stage == 0 ? "lighter" : "exhale");
            if (isLocalPlayer) GameAudio.Play(id, stage == 0 ? 0.6f : 0.7f, 1f);
            else GameAudio.PlayAt(id, transform.position + Vector3.up * 1.5f, 0.7f, 1f);
        }

        // The hand pose blends from the resting pose toward the mouth pose by weight.
        public static Vector3 FpJointInHand(HandModel hand)
        {
            // The joint sits 0.024 below the hand's grip point.
            return hand.JointGripLocal + new Vector3(0f, -0.024f, 0f);
        }

        public static void FpHandPose(HandModel hand, float w, out Vector3 pos, out Quaternion rot)
        {
            // The mouth-end position is chosen so the joint lands on FpMouthTarget: target plus
            // FpMouthRot times the joint offset equals FpMouthTarget. At w = 0.5 the hand is
            // halfway between the two poses.
            rot = Quaternion.Slerp(FpRestRot, FpMouthRot, w);
            Vector3 target = FpMouthTarget - (FpMouthRot * FpJointInHand(hand));
            pos = Vector3.Lerp(FpRestPos, target, w);
        }

        // Drives the first-person bong, joint and lighter each frame.
        private void UpdateFirstPerson()
        {
            // Needs the first-person parts built by BuildFirstPerson.
            if (fpJoint == null || rig == null) return;

            float smokeTime = rig.SmokeTime;
            // A negative SmokeTime means no smoke is running. Kind 1 marks the bong.
            bool drawing = smokeTime >= 0f && rig.SmokeKind == 1;
            bool held = smoking != null && smoking.Holding;

            if (drawing)
            {
                // Your own bong rides up from below the view to your mouth.
                Color bongColor = smoking != null ? smoking.BongColor : new Color(0.45f, 0.85f, 0.90f);
                // The bong is built on first use or when its color changes. Otherwise it is only
                // shown and hidden.
                if (fpBong == null || fpBongColor != bongColor)
                {
                    if (fpBong != null) Destroy(fpBong.root);
                    fpBong = SmokingProps.BuildBong(controller.PlayerCamera.transform, bongColor, 1.15f);
                    fpBongColor = bongColor;

                    AvatarLook look = CurrentLook();
                    // The hands that hold it — the neck, not the bowl.
                    AddFpPart(fpBong.root.transform, PrimitiveType.Sphere, new Vector3(0f, 0.17f, 0f), new Vector3(0.062f, 0.048f, 0.062f), look.skin);
                    AddFpPart(fpBong.root.transform, PrimitiveType.Sphere, new Vector3(-0.02f, 0.20f, -0.03f), Vector3.one * 0.024f, look.skin);
                    AddFpPart(fpBong.root.transform, PrimitiveType.Sphere, new Vector3(0.02f, 0.20f, -0.03f), Vector3.one * 0.024f, look.skin);
                    // The arm off to one side.
                    Transform arm = AddFpPart(fpBong.root.transform, PrimitiveType.Capsule,
                        new Vector3(0.085f, 0.06f, 0f), new Vector3(0.05f, 0.13f, 0.05f), look.SleeveColor);
                    arm.localRotation = Quaternion.Euler(0f, 0f, -38f);
                }
                fpBong.root.SetActive(true);

                // The bong moves from a hip point to a mouth point in camera space. Its tilt goes
                // from -6 degrees at rest to -30 degrees at weight 1.
                float weight = AvatarRig.SmokeWeight(smokeTime);
                Vector3 hip = new Vector3(0.30f, -0.62f, 0.62f);
                Vector3 mouth = new Vector3(0f, -0.42f, 0.51f);
                fpBong.root.transform.localPosition = Vector3.Lerp(hip, mouth, weight);
                // Tips up toward the mouth as it rises.
                fpBong.root.transform.localRotation = Quaternion.Euler(-6f - weight * 24f, 0f, 0f);

                // The ember and bubbling water are active from 0.30 s until SmokeExhaleAt. The
                // water's height scale swings between 0.050 and 0.066.
                bool lit = smokeTime >= 0.30f && smokeTime < AvatarRig.SmokeExhaleAt;
                fpBong.ember.enabled = lit;
                if (fpBong.water != null && lit)
                    fpBong.water.localScale = new Vector3(0.082f, 0.058f + 0.008f * Mathf.Sin(smokeTime * 22f), 0.082f);
            }
            else if (fpBong != null && fpBong.root.activeSelf) fpBong.root.SetActive(false);

            UpdateFirstPersonJoint(held, drawing);
        }

        private void UpdateFirstPersonJoint(bool held, bool bongNow)
        {
            // Negative lighting and pass times mean the action is not running.
            bool lighting = rig.LightingTime >= 0f;
            float pass = rig.PassTime;
            bool passingOut = pass >= 0f && rig.PassGiving;
            bool passedIn = pass >= 0f && !rig.PassGiving;

            bool riding = controller != null && controller.IsRidingBike;
            // The joint and the bong never overlap: the mouth has one occupant at a time.
            if ((!held && !lighting && !(passingOut && pass < 0.5f)) || bongNow)
            {
                // The joint hides when nothing uses it, or while the bong is out. During a give it
                // stays for the first 0.5 of the pass time.
                if (fpJoint.gameObject.activeSelf) fpJoint.gameObject.SetActive(false);
                // The lighter hides with the joint.
                if (fpLighterRig.gameObject.activeSelf) fpLighterRig.gameObject.SetActive(false);
                return;
            }
            if (!fpJoint.gameObject.activeSelf) fpJoint.gameObject.SetActive(true);

            // Taking the rig's shown values keeps the first-person joint matching the third-person
            // one.
            fpJointModel.SetLook(rig.JointIdShown, rig.JointPaperShown);
            // Unlit while lighting until the flame has reached the tip.
            bool glowing = !lighting || rig.LightingTime > 0.55f;
            fpJointModel.SetState(glowing, rig.JointLeftShown);
            fpJointModel.Glow = rig.JointGlow;

            // MouthWeight drives the blend. The idle sway of about 4 mm by 3 mm and the riding
            // offset fade out as the hand reaches the mouth.
            float m = rig.MouthWeight;
            FpHandPose(fpHand, m, out Vector3 pos, out Quaternion rot);

            float comfort = 1f - m;
            pos += new Vector3(Mathf.Sin(Time.time * 1.1f) * 0.004f, Mathf.Sin(Time.time * 1.7f) * 0.003f, 0f) * comfort;
            if (riding) pos += new Vector3(0.03f, -0.04f, 0.06f) * comfort;

            // Pass it over: out past the frame and back.
            if (passingOut || passedIn)
            {
                // The swing is 0 at the start, 1 at pass 0.5 and 0 again at 1. At 0.25 it is about
                // 0.71, which moves the hand roughly 0.10, 0.085 and 0.23 outward.
                float swing = Mathf.Sin(Mathf.Clamp01(pass / 1.0f) * Mathf.PI);
                pos += new Vector3(0.14f, 0.12f, 0.32f) * swing;
                rot = Quaternion.Slerp(rot, Quaternion.LookRotation(new Vector3(0.2f, 0.1f, 1f), new Vector3(-0.1f, 1f, 0f)), swing * 0.6f);
            }

            fpJoint.localPosition = pos;
            fpJoint.localRotation = rot;
            // The hand opens after pass 0.4 while giving, as the joint leaves it.
            fpHand.SetPose(passingOut && pass > 0.4f ? HandPose.OpenSmall : HandPose.HoldJoint, false);

            // The lighter and the hand that works it.
            UpdateFirstPersonLighter(lighting);
        }

        private void UpdateFirstPersonLighter(bool lighting)
        {
            if (!lighting)
            {
                if (fpLighterRig.gameObject.activeSelf) fpLighterRig.gameObject.SetActive(false);
                return;
            }
            if (!fpLighterRig.gameObject.activeSelf) fpLighterRig.gameObject.SetActive(true);

            // Without an inventory the lighter_bic gear is used.
            GearItem item = inventory != null ? inventory.EquippedLighter : GearDatabase.Get("lighter_bic");
            if (fpLighter == null || fpLighterId != item.id)
            {
                if (fpLighter != null) Destroy(fpLighter.gameObject);
                fpLighter = GearModels.BuildLighter(item, fpLighterRig, out fpFlame, out fpFlameLight);
                fpLighterId = item.id;
                foreach (Renderer r in fpLighter.GetComponentsInChildren<Renderer>(true))
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            // Ease in to the tip, hold, and ease back out.
            float time = rig.LightingTime;
            // Ramps up over the first 0.30 s, holds, then ramps down over the last 0.30 s of
            // LightDuration, smoothed by smoothstep. At 0.15 s the raw 0.5 stays 0.5; at 0.075 s
            // the raw 0.25 becomes about 0.16.
            float w = Mathf.Clamp01(Mathf.Min(time / 0.30f, (AvatarRig.LightDuration - time) / 0.30f));
            w = w * w * (3f - 2f * w);
            // The lighter rig sits at the camera origin, so camera-local coordinates work as
            // rig-local. The flame top is placed just under the tip, using the flame's own height
            // or 0.085.
            Vector3 tip = controller.PlayerCamera.transform.InverseTransformPoint(fpJointModel.TipWorld);
            float flameY = fpFlame != null ? fpFlame.localPosition.y : 0.085f;
            Vector3 lit = tip - new Vector3(0.004f, flameY + 0.006f, 0f);
            Vector3 away = lit + new Vector3(0.22f, -0.22f, 0.02f);

            fpLighter.localPosition = Vector3.Lerp(away, lit, w);
            fpLighter.localRotation = Quaternion.Euler(0f, -20f, -6f);

            // The right hand keeps a fixed grip rotation and follows the lighter, offset so the
            // lighter sits in its palm.
            Quaternion grip = Quaternion.LookRotation(new Vector3(-0.75f, 0.25f, 0.55f), new Vector3(0.25f, 0.85f, -0.45f));
            fpRightHand.transform.localRotation = grip;
            fpRightHand.transform.localPosition = fpLighter.localPosition + new Vector3(0f, 0.022f, 0f) - (grip * new Vector3(0.012f, -0.012f, 0.07f));

            // The flame shows from 0.28 s to 0.95 s. The flicker factor ranges from 0.6 to 1.4 and
            // scales both flame height and light intensity.
            bool showFlame = time > 0.28f && time < 0.95f;
            float flicker = 1f + 0.25f * Mathf.Sin(Time.time * 37f) + 0.15f * Mathf.Sin(Time.time * 23f);
            if (fpFlame != null) fpFlame.localScale = showFlame ? new Vector3(0.65f, 0.65f * flicker, 0.65f) : Vector3.zero;
            if (fpFlameLight != null)
            {
                fpFlameLight.intensity = showFlame ? 0.020f * flicker : 0f;
                fpFlameLight.range = 0.5f;
            }
        }
    }
}

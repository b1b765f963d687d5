using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValviRo.Avatar
{
    /// <summary>
    /// A blocky, readable human. Everything is built from primitives at runtime; the script then
    /// drives a jog cycle from speed, and a pose table for sitting, riding, emotes and smoking.
    ///
    /// The rig is: body -> pelvis, torso and two legs; torso -> head and two arms. Knee/elbow joints
    /// are small spheres sitting AT the pivot so the limbs read as jointed.
    /// </summary>
    public partial class AvatarRig : MonoBehaviour
    {
        public Transform HeadPivot { get; private set; }
        public Transform Mouth { get; private set; }
        public Transform HandR { get; private set; }
        public Transform HandL { get; private set; }

        public ParticleSystem Smoke { get; set; }

        /// <summary>The joint model held in the left hand.</summary>
        public JointModel Joint => jointModel;
        private JointModel jointModel;

        /// <summary>
        /// Kind of smoke currently in progress - 1 is the bong, anything else the joint.
        /// </summary>
        public int SmokeKind { get; private set; }

        /// <summary>Whether to spawn footstep sounds.</summary>
        public bool PlayFootsteps { get; set; }

        public bool Sitting { get; set; }
        public bool Riding { get; set; }
        public float RidePhase { get; set; }
        public AvatarLook Look { get; private set; }

        /// <summary>Raised with 0 (lighting), 1 (drawing) and 2 (exhaling).</summary>
        public event Action<int> SmokeStage;

        // --------------------------------------------------------------- rig parts

        private Transform body;
        private Transform torso;
        private Transform[] eyes;
        private Transform mouthMesh;
        private Transform hipL, hipR, kneeL, kneeR;
        private Transform shoulderL, shoulderR, elbowL, elbowR;

        public static readonly Vector3 JointInHand = new Vector3(0.004f, -0.066f, 0.02f);
        public static readonly Quaternion JointInHandRot = Quaternion.Euler(8f, 180f, 0f);

        // --------------------------------------------------------------- motion state

        private float phase;
        private float speed;
        private Vector3 lastPos;
        private bool hasLastPos;
        private float emoteTime;
        private float exhaleLeft;
        private float puffAccumulator;
        private int lastStepIndex;
        private bool localView;
        private float stonedLevel;
        private MaterialPropertyBlock whiteBlock;
        private float nextBlink = 2f;
        private float blinkT = -1f;
        private int lastStage = -1;

        // --------------------------------------------------------------- pose timers

        public const float SmokeDuration = 3.3f;
        public const float SmokeExhaleAt = 2.6f;

        public float SmokeTime { get; private set; } = -1f;
        /// <summary>
        /// True while any of the bong hit, lighting, drawing or exhaling is still running.
        /// </summary>
        public bool IsSmoking => SmokeTime >= 0f || lightT >= 0f || drawT >= 0f || exhaleT >= 0f;

        // --------------------------------------------------------------- joint state

        private string jointId = "Default OG";
        private Color jointPaper = new Color(0.96f, 0.94f, 0.86f);
        private bool heldJoint;
        private float heldLeft = 1f;
        private float scriptedLeft = -1f;
        private float scriptedDrawEnd = -1f;
        private float lightT = -1f;
        private float drawT = -1f;
        private float exhaleT = -1f;
        private float passT = -1f;
        private bool passGiving;
        private float exhalePower = 1f;
        private float mouthW;
        private float mouthVel;

        public bool HoldsJoint => heldJoint;
        public bool Drawing => drawT >= 0f;
        public float DrawTime => drawT;
        public float LightingTime => lightT;
        public float MouthWeight => mouthW;

        // third-person view of a pass: how far through it, and which direction
        public float PassTime => passT;
        public bool PassGiving => passGiving;

        public float ExhaleTime => exhaleT;
        public string JointIdShown => jointId;
        public Color JointPaperShown => jointPaper;
        /// <summary>
        /// The held amount takes priority; a scripted joint shows its own amount only when no real
        /// one is held.
        /// </summary>
        public float JointLeftShown => heldJoint ? heldLeft : (scriptedLeft > 0f ? scriptedLeft : heldLeft);
        public float JointGlow { get; private set; }

        public const float LightDuration = 1.15f;
        private const float PassDuration = 1f;

        private Transform lighterRoot;
        private Transform flame;
        private Light flameLight;
        private string lighterId;

        /// <summary>
        /// Put a lighter in the right hand. Rebuilt only when the item id changes.
        /// </summary>
        public void SetLighter(ValviRo.Economy.GearItem item)
        {
            // The same item id with a live prop keeps the existing lighter.
            if (lighterId == item.id && lighterRoot != null) return;
            lighterId = item.id;
            if (lighterRoot != null) Kill(lighterRoot.gameObject);
            if (HandR == null) return;
            lighterRoot = GearModels.BuildLighter(item, HandR, out flame, out flameLight);
            // roughly where the joint sits, angled out so it reads as a thing being held
            lighterRoot.localPosition = new Vector3(-0.045f, 0.02f, 0.035f);
            lighterRoot.localRotation = Quaternion.Euler(-70f, 0f, 20f);
            // Hidden until AnimateLighter finds it in use.
            lighterRoot.gameObject.SetActive(false);
            // The renderer list is rescanned so the new prop takes the current shadow mode.
            ApplyLocalShadowMode();
        }

        // The bong prop, rebuilt when the glass colour changes.
        private SmokingProps.Bong bong;
        private Color bongColor;

        /// <summary>
        /// Slide the bong from the hand to the lips with the smoke weight, tilting it a little
        /// towards the face.
        /// </summary>
        private void PlaceBong()
        {
            if (bong == null || !bong.root.activeSelf || Mouth == null || HandR == null) return;
            // SmokeTime is -1 when idle; clamping to 0 keeps SmokeWeight on its ramp-in branch.
            float w = SmokeWeight(Mathf.Max(0f, SmokeTime));
            Quaternion rot = transform.rotation * Quaternion.Euler(-7f * w, 0f, 0f);
            // 0.25 and 0.372 are offsets along the bong's own up axis, from its root to the hand
            // grip and to the mouthpiece.
            Vector3 atHand = HandR.position - rot * new Vector3(0f, 0.25f, 0f);
            Vector3 atLips = Mouth.position - rot * new Vector3(0f, 0.372f, 0f) + transform.forward * 0.045f;
            bong.root.transform.SetPositionAndRotation(Vector3.Lerp(atHand, atLips, w), rot);
        }

        /// <summary>
        /// Show the lighter while it is needed and flicker the flame.
        /// </summary>
        private void AnimateLighter()
        {
            if (lighterRoot == null) return;
            // The bong is lit during the first 0.75 s of the hit; lighting a joint uses 0.12 to
            // 0.95 s.
            bool smokeLit = SmokeTime >= 0f && SmokeTime < 0.75f;
            bool lighting = lightT >= 0.12f && lightT < 0.95f;
            bool inUse = smokeLit || lighting;
            if (lighterRoot.gameObject.activeSelf != inUse) lighterRoot.gameObject.SetActive(inUse);
            if (!inUse) return;

            // Two sines give an uneven flicker between 0.6 and 1.4.
            float flicker = 1f + 0.25f * Mathf.Sin(Time.time * 37f) + 0.15f * Mathf.Sin(Time.time * 23f);
            // The flame grows over 0.1 s and shrinks over the last 1/6 s of its window. For
            // example, at 0.05 s into a bong hit the envelope is 0.5.
            float env = smokeLit
                ? Mathf.Clamp01((0.75f - SmokeTime) * 6f) * Mathf.Clamp01(SmokeTime * 10f)
                : Mathf.Clamp01((0.95f - lightT) * 6f) * Mathf.Clamp01((lightT - 0.12f) * 10f);
            if (flame != null) flame.localScale = new Vector3(env, env * flicker, env);
            // no flame light in the local view
            if (flameLight != null) flameLight.intensity = localView ? 0f : 0.07f * env * flicker;
        }

        private readonly System.Collections.Generic.List<Renderer> eyeWhites = new System.Collections.Generic.List<Renderer>();
        private float shownRed = -1f;

        public void SetStoned(float level)
        {
            stonedLevel = Mathf.Clamp(level, 0f, 1.3f);
            // The whites go pink, not red - a flat red sphere reads as "miswired" rather than tired.
            float t = Mathf.Clamp01(stonedLevel * 1.15f);
            // Changes under 0.02 are skipped, so the eye-white renderers are not touched every
            // frame.
            if (Mathf.Abs(t - shownRed) < 0.02f) return;          // touching many renderers on every
            shownRed = t;                                         // pass per player per frame was nasty
            if (whiteBlock == null) whiteBlock = new MaterialPropertyBlock();
            Color c = Color.Lerp(new Color(0.97f, 0.97f, 0.95f), new Color(0.96f, 0.52f, 0.46f), t);
            whiteBlock.SetColor("_BaseColor", c);
            whiteBlock.SetColor("_Color", c);
            // A property block tints these renderers without creating material instances.
            foreach (Renderer r in eyeWhites) if (r != null) r.SetPropertyBlock(whiteBlock);
        }

        // Named emotes share the emote slot with the dance - one of them at a time.
        public const int EmoteWave = 1;
        public const int EmoteDance = 2;
        public const int EmoteCheer = 3;
        public const int EmotePoint = 4;
        public const int EmoteShrug = 5;
        public const int EmoteFacepalm = 6;
        public const int EmoteClap = 7;
        public const int EmoteBow = 8;
        public const int EmoteCough = 9;
        public const int EmoteFlex = 10;

        /// <summary>Mouth moves as if talking.</summary>
        public bool Speaking { get; set; }
        public int EmoteId { get; private set; }

        // --------------------------------------------------------------- smoking

        /// <summary>
        /// Start a smoke. Kind 1 is the bong in the given glass colour; anything else is a scripted
        /// pull on the joint.
        /// </summary>
        public void StartSmoke(int kind = 0, Color? glass = null)
        {
            SmokeKind = kind;
            if (kind == 1)
            {
                SmokeTime = 0f;
                lastStage = -1;
                exhaleLeft = 0f;
                Color c = glass ?? new Color(0.45f, 0.85f, 0.9f);
                if (bong == null || bongColor != c)
                {
                    if (bong != null) Kill(bong.root);
                    // The bong is rebuilt only when the glass colour changes; reuse is keyed on
                    // bongColor.
                    bong = SmokingProps.BuildBong(HandR, c, 1f);
                    bong.root.transform.localPosition = new Vector3(0f, 0.02f, 0.03f);
                    bong.root.transform.localRotation = Quaternion.identity;
                    bongColor = c;
                    ApplyLocalShadowMode();
                }
                bong.root.SetActive(true);
                bong.ember.enabled = true;
                RefreshJointVisual();
                return;
            }
            if (bong != null) bong.root.SetActive(false);
            // Without a real joint, a scripted pull shows a joint three-quarters left.
            if (!heldJoint) scriptedLeft = 0.75f;
            BeginDraw();
            // This is set after BeginDraw, so the scripted draw ends itself after 1.7 s even if a
            // draw was already in progress.
            scriptedDrawEnd = 1.7f;
        }

        public void SetHeldJoint(bool held, float left)
        {
            SetHeldJoint(held, left, jointId, jointPaper);
        }

        public void SetHeldJoint(bool held, float left, string id, Color paper)
        {
            // Picking up a real joint drops any scripted one.
            if (held && !heldJoint) scriptedLeft = -1f;
            heldJoint = held;
            heldLeft = Mathf.Clamp01(left);
            if (!string.IsNullOrEmpty(id)) jointId = id;
            jointPaper = paper;
            // Letting go of a real joint cancels its draw; a scripted draw is left to finish.
            if (!held && drawT >= 0f && scriptedLeft < 0f) drawT = -1f;
            RefreshJointVisual();
        }

        private void RefreshJointVisual()
        {
            if (jointModel == null) return;
            bool bongInUse = SmokeTime >= 0f && SmokeKind == 1;
            // The giver shows the joint only during the first half of the pass; the receiver shows
            // it throughout.
            bool passing = passT >= 0f && (!passGiving || passT < 0.5f);
            bool show = (heldJoint || scriptedLeft > 0f || lightT >= 0f || passing)
                        && !bongInUse && !(passGiving && passT >= 0.5f);
            if (jointModel.gameObject.activeSelf != show) jointModel.gameObject.SetActive(show);
            jointModel.SetLook(jointId, jointPaper);
            // The joint reads as unlit until 0.55 s into lighting, the same moment TickJoint flags
            // a visual change.
            bool lit = lightT < 0f || lightT > 0.55f;
            // While lighting or passing without a held or scripted joint, at least half a joint is
            // shown.
            jointModel.SetState(lit, heldJoint ? heldLeft : (scriptedLeft > 0f ? scriptedLeft : Mathf.Max(heldLeft, 0.5f)));
        }

        public void StartLighting(string id, Color paper)
        {
            if (!string.IsNullOrEmpty(id)) jointId = ValviRo.Economy.JointId.Blend(id);
            jointPaper = paper;
            // A held joint keeps its own amount left; only a new one takes it from the id.
            if (!heldJoint) heldLeft = ValviRo.Economy.JointId.Left(id);
            lightT = 0f;
            drawT = -1f;
            exhaleT = -1f;
            SmokeKind = 0;
            SmokeStage?.Invoke(0);
            RefreshJointVisual();
        }

        public void BeginDraw()
        {
            // A second BeginDraw while drawing is ignored, so SmokeStage 1 is raised once per
            // draw.
            if (drawT >= 0f) return;
            drawT = 0f;
            exhaleT = -1f;
            SmokeKind = 0;
            SmokeStage?.Invoke(1);
            RefreshJointVisual();
        }

        public void EndDraw(float power)
        {
            // EndDraw with no draw running does nothing, so exhale and stage 2 cannot fire twice.
            if (drawT < 0f) return;
            drawT = -1f;
            scriptedDrawEnd = -1f;
            exhaleT = 0f;
            // This runs after exhaleT is set to 0, so SetExhalePower also starts the puffs.
            SetExhalePower(power);
            SmokeStage?.Invoke(2);
        }

        public void SetExhalePower(float power)
        {
            exhalePower = Mathf.Clamp(power, 0.2f, 2f);
            // Exhale length follows power: 0.2 gives 0.69 s, 1 gives 1.45 s and 2 gives 2.4 s. It
            // only applies while an exhale is running.
            if (exhaleT >= 0f) exhaleLeft = 0.5f + exhalePower * 0.95f;
        }

        public void PlayPass(bool giving)
        {
            passT = 0f;
            passGiving = giving;
            drawT = -1f;
            RefreshJointVisual();
        }

        public void PlayEmote(int id)
        {
            EmoteId = id;
            emoteTime = 0f;
        }

        // --------------------------------------------------------------- visibility

        private void ApplyLocalShadowMode()
        {
            renderers = GetComponentsInChildren<Renderer>(true);
            SetLocalView(localView);
        }

        /// <summary>The local player's own body only casts shadows.</summary>
        public void SetLocalView(bool isLocal)
        {
            localView = isLocal;
            // Nothing has been built before Construct, so there is nothing to update yet.
            if (renderers == null) return;
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null) continue;
                renderers[i].shadowCastingMode = isLocal ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.On;
            }
        }

        public void SetVisible(bool visible)
        {
            if (renderers == null) return;
            for (int i = 0; i < renderers.Length; i++)
                if (renderers[i] != null) renderers[i].enabled = visible;
        }

        // --------------------------------------------------------------- construction

        public static AvatarRig Build(Transform parent, AvatarPreset preset)
        {
            var go = new GameObject("Avatar");
            go.transform.SetParent(parent, false);
            var rig = go.AddComponent<AvatarRig>();
            rig.Construct(AvatarPresets.ToLook(preset));
            return rig;
        }

        public static AvatarRig Build(Transform parent, AvatarLook look)
        {
            var go = new GameObject("Avatar");
            go.transform.SetParent(parent, false);
            var rig = go.AddComponent<AvatarRig>();
            rig.Construct(look);
            return rig;
        }

        private void Construct(AvatarLook look)
        {
            Look = look;
            var skin = AvatarMaterials.Get(look.skin, 0.32f);
            // Patterned fabric for printed tops and bottoms.
            var top = Fabric(look.topPattern, look.top, look.top2);
            var bottom = Fabric(look.bottomPattern, look.bottom, look.bottom * 0.6f);
            var shoes = AvatarMaterials.Get(look.shoes, 0.3f);

            body = PartBuilder.Pivot(transform, "Body", Vector3.zero);
            PartBuilder.Mesh(body, "Pelvis", Pelvis(), bottom, Vector3.zero);

            torso = PartBuilder.Pivot(body, "Torso", new Vector3(0f, 1f, 0f));
            PartBuilder.Mesh(torso, "Shirt", Torso(), top, Vector3.zero);
            PartBuilder.Mesh(torso, "Neck", PartBuilder.Cached("av_neck", () => Loft.Limb(0.17f, 0.046f, 0.050f, tipScale: 1.05f, pert: 0)),
                skin, new Vector3(0f, 0.62f, 0.004f));
            PartBuilder.Mesh(torso, "Collar", PartBuilder.Cached("av_collar", () => Loft.Torus(0.06f, 0.016f, 1.1f, 22, 8)),
                AvatarMaterials.Get(look.top * 0.92f, 0.12f), new Vector3(0f, 0.503f, 0.004f));
            if (look.hood)
            {
                PartBuilder.Ell(torso, "Hood", top, new Vector3(0f, 0.49f, -0.070f),
                    0.09f, 0.070f, 0.075f);
                PartBuilder.Prim(PrimitiveType.Cube, torso, "Pocket", AvatarMaterials.Get(look.top * 0.9f, 0.10f),
                    new Vector3(0f, 0.05f, 0.105f), new Vector3(0.20f, 0.09f, 0.012f));
            }
            AvatarParts.BuildNeck(torso, look);

            HeadPivot = PartBuilder.Pivot(torso, "HeadPivot", new Vector3(0f, 0.65f, 0.005f));
            PartBuilder.Mesh(HeadPivot, "Head", Head(), skin, Vector3.zero);
            BuildFace(look, skin);
            AvatarParts.BuildHair(HeadPivot, look);
            AvatarParts.BuildHeadwear(HeadPivot, look);
            AvatarParts.BuildGlasses(HeadPivot, look);

            shoulderL = BuildArm(-1f, look, skin, top, out elbowL, out Transform handL);
            shoulderR = BuildArm(+1f, look, skin, top, out elbowR, out Transform handR);
            HandR = handR;
            HandL = handL;

            hipL = BuildLeg(-1f, look, skin, bottom, shoes, out kneeL);
            hipR = BuildLeg(+1f, look, skin, bottom, shoes, out kneeR);

            BuildJoint();

            Smoke = SmokeEffect.Create(Mouth, Vector3.zero, 1f);

            // Cache the full renderer list once.
            renderers = GetComponentsInChildren<Renderer>(true);
            // Props are created lazily after construction, so they start out absent.
            lighterRoot = null; lighterId = null;
            bong = null;
        }

        private Transform BuildArm(float side, AvatarLook look, Material skin, Material top,
                                   out Transform elbow, out Transform hand)
        {
            Transform s = PartBuilder.Pivot(torso, side < 0 ? "ShoulderL" : "ShoulderR",
                new Vector3(0.196f * side, 0.412f, 0f));
            PartBuilder.Ell(s, "ShoulderCap", top, Vector3.zero, 0.050f, 0.050f, 0.050f);

            PartBuilder.Mesh(s, "UpperArm", PartBuilder.Cached("av_upperarm",
                () => Loft.Limb(UA, 0.050f, 0.043f, pert: 0)), skin, Vector3.zero);
            if (look.longSleeves)
                PartBuilder.Mesh(s, "Sleeve", PartBuilder.Cached("av_sleeveL",
                    () => Loft.Limb(FA, 0.055f, 0.048f, pert: 0)), top, Vector3.zero);
            else
                PartBuilder.Mesh(s, "Sleeve", PartBuilder.Cached("av_sleeveS",
                    () => Loft.Limb(0.15f, 0.055f, 0.053f, pert: 0)), top, Vector3.zero);
            elbow = PartBuilder.Pivot(s, "Elbow", new Vector3(0f, -UA, 0f));
            PartBuilder.Ell(elbow, "ElbowJoint", look.longSleeves ? top : skin, Vector3.zero,
                0.043f, 0.043f, 0.043f);
            PartBuilder.Mesh(elbow, "Forearm", PartBuilder.Cached("av_forearm",
                () => Loft.Limb(UA, 0.042f, 0.032f, pert: 0)), skin, Vector3.zero);
            if (look.longSleeves)
            {
                PartBuilder.Mesh(elbow, "SleeveF", PartBuilder.Cached("av_sleeveF",
                    () => Loft.Limb(0.26f, 0.048f, 0.040f, pert: 0)), top, Vector3.zero);
                // Cuff just at the wrist.
                PartBuilder.Mesh(elbow, "Cuff", PartBuilder.Cached("av_cuff",
                    () => Loft.Torus(0.039f, 0.007f, 1f, 16, 6)), AvatarMaterials.Get(look.top * 0.85f, 0.12f),
                    new Vector3(0f, -0.262f, 0f));
            }
            hand = PartBuilder.Pivot(elbow, "Hand", new Vector3(0f, -0.33f, 0.01f));
            // Flat tapered palm, fingers, and a thumb angled out to the side.
            PartBuilder.Ell(hand, "Palm",    skin, new Vector3(0f, -0.02f, 0f),     0.030f, 0.040f, 0.017f);
            PartBuilder.Ell(hand, "Fingers", skin, new Vector3(0f, -0.06f, 0.006f), 0.026f, 0.036f, 0.013f, new Vector3(10f, 0f, 0f));
            PartBuilder.Ell(hand, "Thumb",   skin, new Vector3(-0.019f * side, -0.035f, 0.016f), 0.010f, 0.026f, 0.011f,
                new Vector3(20f, 0f, 14f * side));
            return s;
        }

        private Transform BuildLeg(float side, AvatarLook look, Material skin, Material pants,
                                   Material shoe, out Transform knee)
        {
            Transform h = PartBuilder.Pivot(body, side < 0 ? "HipL" : "HipR",
                new Vector3(0.100f * side, 0.870f, 0f));
            PartBuilder.Mesh(h, "Thigh", PartBuilder.Cached("av_thigh",
                () => Loft.Limb(L1, 0.082f, 0.060f, pert: 0)), skin, Vector3.zero);
            if (look.shorts)
                PartBuilder.Mesh(h, "ShortsLeg", PartBuilder.Cached("av_shorts",
                    () => Loft.Limb(0.24f, 0.090f, 0.086f, pert: 0)), pants, Vector3.zero);
            else
                PartBuilder.Mesh(h, "PantsLeg", PartBuilder.Cached("av_pantsT",
                    () => Loft.Limb(L1, 0.090f, 0.068f, pert: 0)), pants, Vector3.zero);
            knee = PartBuilder.Pivot(h, "Knee", new Vector3(0f, -L1, 0f));
            PartBuilder.Ell(knee, "KneeJoint", look.shorts ? skin : pants, Vector3.zero,
                0.062f, 0.062f, 0.062f);
            PartBuilder.Mesh(knee, "Shin", PartBuilder.Cached("av_shin",
                () => Loft.Limb(L2, 0.060f, 0.040f, tipScale: 1.05f, pert: 0.06f)), skin, Vector3.zero);
            if (!look.shorts)
            {
                PartBuilder.Mesh(knee, "PantsShin", PartBuilder.Cached("av_pantsS",
                    () => Loft.Limb(0.37f, 0.068f, 0.056f, tipScale: 1.03f, pert: 0)), pants, Vector3.zero);
                PartBuilder.Mesh(knee, "PantsCuff", PartBuilder.Cached("av_pcuff",
                    () => Loft.Torus(0.055f, 0.008f, 1f, 16, 6)), AvatarMaterials.Get(look.bottom * 0.85f, 0.12f),
                    new Vector3(0f, -0.365f, 0f));
            }
            else
            {
                PartBuilder.Mesh(knee, "Sock", PartBuilder.Cached("av_sock",
                    () => Loft.Limb(0.14f, 0.049f, 0.045f, pert: 0)), AvatarMaterials.Get(new Color(0.94f,0.94f,0.92f), 0.1f),
                    new Vector3(0f, -0.26f, 0f));
            }
            // Foot is built forward-pointing; just lower it so its sole sits on the ground.
            PartBuilder.Mesh(knee, "Shoe", Foot(), shoe, new Vector3(0f, -0.39f, 0.005f));
            PartBuilder.Ell(knee, "Sole", AvatarMaterials.Get(new Color(0.94f,0.94f,0.92f), 0.35f),
                new Vector3(0f, -0.428f, 0.075f), 0.049f, 0.012f, 0.140f);
            return h;
        }

        private static void Kill(UnityEngine.Object o)
        {
            // Destroy is deferred and only valid in play mode; edit mode needs DestroyImmediate.
            if (Application.isPlaying) Destroy(o); else DestroyImmediate(o);
        }

        private static Material Fabric(Avatar.OutfitPattern pattern, Color a, Color b)
        {
            if (pattern == OutfitPattern.Solid) return AvatarMaterials.Get(a, 0.12f);
            return AvatarMaterials.Textured(AvatarTextures.Get(pattern, a, b), Color.white, 0.14f);
        }

        // ------------------------------------------------------------------ meshes

        private const float L1 = 0.43f, L2 = 0.40f;  // thigh, shin
        private const float UA = 0.31f, FA = 0.30f;  // upper arm, forearm

        private static Mesh Torso() => PartBuilder.Cached("av_shirt", () =>
        {
            var r = new System.Collections.Generic.List<Ring>();
            r.Add(new Ring(-0.100f, 0.152f, 0.098f, 0f, 0f));
            r.Add(new Ring(-0.085f, 0.156f, 0.100f, 0f, 0f));
            r.Add(new Ring(0.020f, 0.150f, 0.098f, 0f, 0f));
            r.Add(new Ring(0.160f, 0.160f, 0.104f, 0f, 0f));
            r.Add(new Ring(0.290f, 0.183f, 0.116f, 0f, 0.004f));
            r.Add(new Ring(0.390f, 0.198f, 0.110f, 0f, 0.002f));
            r.Add(new Ring(0.450f, 0.170f, 0.092f, 0f, 0f));
            r.Add(new Ring(0.490f, 0.105f, 0.070f, 0f, 0f));
            r.Add(new Ring(0.515f, 0.056f, 0.050f, 0f, 0f));
            return Loft.Build(r, 24, 2f, 1.5f, true, true, "Shirt");
        });

        // Gentler flare than the torso.
        private static Mesh Pelvis() => PartBuilder.Cached("av_pelvis", () =>
        {
            var r = new System.Collections.Generic.List<Ring>();
            r.Add(new Ring(0.720f, 0.150f, 0.102f, 0f, 0f));
            r.Add(new Ring(0.800f, 0.166f, 0.110f, 0f, 0f));
            r.Add(new Ring(0.920f, 0.168f, 0.112f, 0f, 0f));
            r.Add(new Ring(1.000f, 0.156f, 0.100f, 0f, 0f));
            r.Add(new Ring(1.060f, 0.150f, 0.096f, 0f, 0f));
            return Loft.Build(r, 24, 2f, 0.6f, true, true, "Pelvis");
        });

        private static Mesh Head() => PartBuilder.Cached("av_head", () =>
        {
            var r = new System.Collections.Generic.List<Ring>();
            r.Add(new Ring(-0.118f, 0.014f, 0.020f, 0f, 0.030f));
            r.Add(new Ring(-0.108f, 0.050f, 0.058f, 0f, 0.026f));
            r.Add(new Ring(-0.085f, 0.075f, 0.084f, 0f, 0.012f));
            r.Add(new Ring(-0.045f, 0.088f, 0.097f, 0f, 0f));
            r.Add(new Ring(0.000f, 0.093f, 0.102f, 0f, -0.002f));
            r.Add(new Ring(0.050f, 0.093f, 0.102f, 0f, -0.005f));
            r.Add(new Ring(0.090f, 0.083f, 0.093f, 0f, -0.010f));
            r.Add(new Ring(0.118f, 0.055f, 0.064f, 0f, -0.012f));
            r.Add(new Ring(0.134f, 0.018f, 0.024f, 0f, -0.012f));
            return Loft.Build(r, 26, 1f, 1f, false, true, "Head");
        });

        private static Mesh Foot() => PartBuilder.Cached("av_foot", () =>
        {
            var r = new System.Collections.Generic.List<Ring>();
            r.Add(new Ring(-0.060f, 0.022f, 0.026f));
            r.Add(new Ring(-0.045f, 0.038f, 0.038f));
            r.Add(new Ring( 0.000f, 0.045f, 0.044f));
            r.Add(new Ring( 0.080f, 0.048f, 0.040f));
            r.Add(new Ring( 0.150f, 0.045f, 0.030f));
            r.Add(new Ring( 0.200f, 0.032f, 0.020f));
            r.Add(new Ring( 0.222f, 0.012f, 0.009f));                       // toe cap, not a point
            // The loft runs along Y, so it is rotated 90° to point the toe forward along Z.
            return Loft.Transform(Loft.Build(r, 16, 1f, 1f, true, true, "Foot"), Matrix4x4.Rotate(Quaternion.Euler(90f, 0f, 0f)));
        });

        // ------------------------------------------------------------------ joint

        /// <summary>
        /// The joint lives in the left HAND, resting between the first two fingers. The smoking
        /// animation brings the hand to the mouth.
        /// </summary>
        private void BuildJoint()
        {
            jointModel = JointModel.Create(HandL, jointId, jointPaper, sweep: true);
            jointModel.transform.localPosition = JointInHand;
            jointModel.transform.localRotation  = JointInHandRot;
            jointModel.gameObject.SetActive(false);
        }

        // -------------------------------------------------------------- LateUpdate

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            // A zero delta (paused) skips everything, which also keeps MeasureSpeed from dividing
            // by zero.
            if (dt <= 0f) return;
            // The order matters. Timers advance first so mouthW and the stage flags are current;
            // ApplyPose blends the base rotations; the IK then overrides the arms on top; the
            // lighter and bong are placed last, from the solved hands.
            MeasureSpeed(dt);
            TickTimers(dt);
            ApplyPose(dt);
            AnimateFace(dt);
            SolveJointArm();
            AnimateLighter();
            PlaceBong();
        }

        /// <summary>
        /// Arm IK for the joint. The hand is aimed so the joint points along a blend of a reach
        /// direction and a hanging direction, and while the joint is at the mouth a few CCD steps on
        /// the elbow and shoulder bring its position onto the lips. While lighting, the right arm is
        /// bent the same way to bring the flame under the joint tip.
        /// </summary>
        private void SolveJointArm()
        {
            if (jointModel == null || HandL == null) return;
            // AimJoint multiplies onto the current hand rotation, so the hand is reset every
            // frame; without this the aim would accumulate frame over frame.
            HandL.localRotation = Quaternion.identity;
            // The reset above still runs while the joint is hidden, so the hand never keeps a
            // stale aim.
            if (!jointModel.gameObject.activeSelf) return;

            Vector3 up = transform.up, fwd = transform.forward, right = transform.right;

            Vector3 reachDir = (up * 0.9f + fwd * 0.5f - right * 0.15f).normalized;
            // Where the hand points while hanging at the side.
            Vector3 hangDir = (fwd * 1.0f - up * 0.2f + right * 0.08f).normalized;

            // Only solve towards the mouth while the joint is raised to it.
            if (mouthW > 0.001f && Mouth != null)
            {
                Vector3 mouthTarget = Mouth.position + fwd * 0.008f;
                // Aiming the hand moves the joint tip, so aim and CCD are alternated twice for the
                // tip to settle on the lips.
                for (int k = 0; k < 2; k++)
                {
                    AimJoint(Vector3.Slerp(reachDir, hangDir, mouthW));
                    for (int i = 0; i < 3; i++)
                    {
                        CcdStep(elbowL,    jointModel.transform.position, mouthTarget, mouthW);
                        CcdStep(shoulderL, jointModel.transform.position, mouthTarget, mouthW);
                    }
                }
            }
            // This final aim runs after the CCD passes, so the joint points along the blended
            // direction. It also runs when the joint is not raised (mouthW = 0), giving the
            // hanging direction.
            AimJoint(Vector3.Slerp(reachDir, hangDir, mouthW));

            if (lightT >= 0f && flame != null && lighterRoot != null && lighterRoot.gameObject.activeSelf && !Riding)
            {
                // Lighter arm, ramped in and out by lightT so the hand never pops between targets.
                float ik = Mathf.Clamp01(Mathf.Min((lightT - 0.10f) / 0.30f, (LightDuration - lightT) / 0.25f));
                // Smoothstep on the ramp, so the lighter arm eases in and out instead of moving
                // linearly.
                ik = ik * ik * (3f - 2f * ik);
                if (ik > 0.001f)
                {
                    // The target sits 0.012 below the joint tip, so the flame licks the cone from
                    // underneath.
                    Vector3 flameTarget = jointModel.TipWorld - up * 0.012f;  // just under the cone
                    for (int k = 0; k < 3; k++)
                    {
                        CcdStep(elbowR,    flame.position, flameTarget, ik);
                        CcdStep(shoulderR, flame.position, flameTarget, ik);
                    }
                }
            }
        }

        /// <summary>Rotate the hand so the joint's pointing axis lines up with `dir`.</summary>
        private void AimJoint(Vector3 dir)
        {
            Vector3 axis = jointModel.transform.forward;
            HandL.rotation = Quaternion.FromToRotation(axis, dir) * HandL.rotation;
        }

        /// <summary>
        /// One CCD iteration: rotate `bone` so the origin-to-effector ray aligns with the
        /// origin-to-target ray. `weight` blends toward the rotation so the arm still looks
        /// relaxed rather than snapping when close to the face.
        ///
        /// The slerp has to go from identity, not from the full rotation to itself - blending
        /// between two identical quaternions is a no-op and the bone never moves.
        /// </summary>
        private static void CcdStep(Transform bone, Vector3 effector, Vector3 target, float weight)
        {
            Vector3 toEffector = effector - bone.position;
            Vector3 toTarget   = target   - bone.position;
            // A near-zero vector would make FromToRotation degenerate, so a bone already at its
            // effector or target is left alone.
            if (toEffector.sqrMagnitude < 1e-6f || toTarget.sqrMagnitude < 1e-6f) return;

            Quaternion correction = Quaternion.FromToRotation(toEffector, toTarget);
            // A weight of 0 leaves the bone untouched and a weight of 1 applies the full
            // correction.
            bone.rotation = Quaternion.Slerp(Quaternion.identity, correction, weight) * bone.rotation;
        }

        /// <summary>
        /// Blinking, droopy eyes when stoned, the mouth while talking or exhaling, and a slight
        /// breath in the chest.
        /// </summary>
        private void AnimateFace(float dt)
        {
            if (eyes != null && eyes.Length == 2 && eyes[0] != null)
            {
                nextBlink -= dt;
                // Being stoned lengthens the gap between blinks, up to 2.04 times at the top level
                // of 1.3.
                if (nextBlink <= 0f && blinkT < 0f) { blinkT = 0f; nextBlink = UnityEngine.Random.Range(2.2f, 5.5f) * (1f + stonedLevel * 0.8f); }
                float k = 1f;                                 // fully open
                if (blinkT >= 0f)
                {
                    blinkT += dt;
                    // k runs from 1 to 0 and back to 1 over 0.18 s; the 0.08 floor keeps the eye
                    // from a zero scale.
                    float p = blinkT / 0.09f;                 // down then up over ~0.18s
                    k = Mathf.Abs(p - 1f);
                    if (blinkT > 0.18f) blinkT = -1f;
                }
                // Droop is clamped at 1, so levels above 1 look the same as 1 and the eyes stay
                // half open.
                float droop = Mathf.Lerp(1f, 0.5f, Mathf.Clamp01(stonedLevel));
                Vector3 e = new Vector3(1f, Mathf.Max(0.08f, k) * droop, 1f);
                eyes[0].localScale = e;
                eyes[1].localScale = e;
            }

            // Mouth: everything is scale.
            if (mouthMesh != null)
            {
                float openY = 1f;
                if (Speaking) openY = 1f + 2.4f * Mathf.Abs(Mathf.Sin(Time.time * 11f)) * (0.6f + 0.4f * Mathf.Sin(Time.time * 3.1f));
                else if (exhaleLeft > 0f) openY = 3f;
                mouthMesh.localScale = Vector3.Lerp(mouthMesh.localScale,
                    new Vector3(openY > 2f ? 0.7f : 1f, openY, 1f), 1f - Mathf.Exp(-16f * dt));
            }

            // A slight breath in the chest - it is what sells "standing there".
            if (torso != null)
            {
                // 0.5% chest scale, with half of that on height.
                float breathe = 1f + Mathf.Sin(Time.time * 1.7f + phase * 0.1f) * 0.005f;
                torso.localScale = new Vector3(breathe, 1f + (breathe - 1f) * 0.5f, breathe);
            }
        }

        // ------------------------------------------------------------ speed / anim

        // Cached so we do not re-walk the hierarchy every frame.
        private Renderer[] renderers;

        private void MeasureSpeed(float dt)
        {
            Vector3 p = transform.position;
            if (hasLastPos)
            {
                Vector3 d = p - lastPos; d.y = 0f;
                float inst = d.magnitude / dt;
                // A horizontal jump faster than 15 units/s is treated as a teleport and read as
                // standing still.
                if (inst > 15f) inst = 0f;                 // teleport / respawn - never animate on that
                // 1 - exp(-k·dt) keeps the smoothing rate the same at any frame rate.
                speed = Mathf.Lerp(speed, inst, 1f - Mathf.Exp(-12f * dt));
            }
            lastPos = p; hasLastPos = true;

            // Seated avatars never jog, even if their parent moves them.
            if (Sitting) speed = 0f;
        }

        private void TickTimers(float dt)
        {
            if (EmoteId != 0)
            {
                emoteTime += dt;
                // Unknown ids end after the default 2 s.
                if (emoteTime >= EmoteLength(EmoteId)) EmoteId = 0;
            }

            if (SmokeTime >= 0f)
            {
                SmokeTime += dt;
                // Stages run 0 from 0 to 0.6 s, 1 until 2.6 s and 2 after that. lastStage starts
                // at -1, so stage 0 is raised on the first tick.
                int stage = SmokeTime >= SmokeExhaleAt ? 2 : (SmokeTime >= 0.6f ? 1 : 0);
                if (stage != lastStage)
                {
                    lastStage = stage;
                    // A bong exhale always puffs for 1.5 s, which is about 39 puffs at 26 per
                    // second.
                    if (stage == 2) exhaleLeft = 1.5f;
                    SmokeStage?.Invoke(stage);
                }
                // SmokeDuration (3.3) is exactly where SmokeWeight reaches 0 again (2.7 + 0.6), so
                // the bong is hidden only once it is back at the hand.
                if (SmokeTime >= SmokeDuration)
                {
                    SmokeTime = -1f;
                    if (bong != null) bong.root.SetActive(false);
                    RefreshJointVisual();
                }
            }

            TickJoint(dt);

            // Exhale puff - a short burst out of the mouth while it is open.
            if (exhaleLeft > 0f)
            {
                exhaleLeft -= dt;
                // 26 puffs per second with the fraction carried over. At 60 fps that is 0.433 per
                // frame, so one puff is emitted every two or three frames and none are lost.
                puffAccumulator += dt * 26f;
                int n = (int)puffAccumulator;
                puffAccumulator -= n;
                if (n > 0 && Smoke != null) Smoke.Emit(n);
            }
        }

        private void TickJoint(float dt)
        {
            bool visualChanged = false;

            if (lightT >= 0f)
            {
                float before = lightT;
                lightT += dt;
                if (before <= 0.55f && lightT > 0.55f) visualChanged = true;     // joint is lit now
                if (lightT >= LightDuration) { lightT = -1f; visualChanged = true; }
            }
            if (drawT >= 0f)
            {
                drawT += dt;
                if (scriptedDrawEnd > 0f && drawT >= scriptedDrawEnd) EndDraw(1f);
            }
            if (exhaleT >= 0f)
            {
                exhaleT += dt;
                if (exhaleT > 1.6f)
                {
                    exhaleT = -1f;
                    if (scriptedLeft > 0f && !heldJoint) { scriptedLeft = -1f; visualChanged = true; } // used up
                }
            }
            if (passT >= 0f)
            {
                float before = passT;
                passT += dt;
                if (before < 0.5f && passT >= 0.5f) visualChanged = true;        // handed over right now
                if (passT >= PassDuration) { passT = -1f; visualChanged = true; }
            }
            if (visualChanged) RefreshJointVisual();

            // The joint is at the mouth while lighting and while drawing.
            bool up = (lightT >= 0f && lightT < 1f) || drawT >= 0f;
            // The arm rises faster (0.16) than it lowers (0.28).
            mouthW = Mathf.SmoothDamp(mouthW, up ? 1f : 0f, ref mouthVel, up ? 0.16f : 0.28f);

            // Glow ramps from 0.45 and reaches full about 1.22 s into a draw.
            JointGlow = drawT >= 0f ? Mathf.Clamp01(0.45f + drawT * 0.45f)
                      : lightT > 0.35f ? 0.7f
                      : 0f;
            if (jointModel != null) jointModel.Glow = JointGlow;
        }

        private static float EmoteLength(int id) => id switch
        {
            EmoteWave => 2.4f,
            EmoteDance => 6.0f,
            EmoteCheer => 2.5f,
            EmoteCough => 1.3f,
            EmotePoint => 2.2f,
            EmoteShrug => 1.8f,
            EmoteFacepalm => 2.2f,
            EmoteClap => 3.0f,
            EmoteBow => 1.8f,
            EmoteFlex => 2.6f,
            _ => 2.0f,
        };

        // Weight of the "at the mouth" pose over the smoke sequence: ramps in, holds until just
        // after the exhale starts, then ramps out.
        public static float SmokeWeight(float t)
        {
            // Ramps in over 0.55 s, holds until 2.7 s, then ramps out over 0.6 s. For example, t =
            // 3.0 gives SmoothStep(1, 0, 0.5) = 0.5.
            if (t < 0.55f) return Mathf.SmoothStep(0f, 1f, t / 0.55f);
            if (t < SmokeExhaleAt + 0.1f) return 1f;
            return Mathf.SmoothStep(1f, 0f, (t - SmokeExhaleAt - 0.1f) / 0.6f);
        }

        private static void Blend(Transform t, Quaternion target, float k)
        {
            t.localRotation = Quaternion.Slerp(t.localRotation, target, k);
        }

        private void ApplyPose(float dt)
        {
            float a = 1f - Mathf.Exp(-20f * dt);

            // Full jog swing is reached at 2.5 units/s.
            float moving = Sitting ? 0f : Mathf.Clamp01(speed / 2.5f);
            phase += speed * 2.6f * dt;   // cycle rate scales with speed

            float swing = Mathf.Sin(phase) * 32f * moving;      // degrees, +/- on each leg
            float counter = Mathf.Cos(phase);

            Vector3  bodyPos = new Vector3(0f, Mathf.Abs(Mathf.Sin(phase)) * 0.03f * moving, 0f);
            Quaternion thighL = Quaternion.Euler(-swing, 0f, 0f);
            Quaternion thighR = Quaternion.Euler(swing, 0f, 0f);
            // Each shin bends only during its own half of the cycle, the leg's recovery.
            Quaternion shinL  = Quaternion.Euler(Mathf.Max(0f, counter) * 30f * moving, 0f, 0f);
            Quaternion shinR  = Quaternion.Euler(Mathf.Max(0f, -counter) * 30f * moving, 0f, 0f);
            Quaternion armL   = Quaternion.Euler(swing * 0.9f, 0f, -4f);
            Quaternion armR   = Quaternion.Euler(-swing * 0.9f, 0f, 4f);
            Quaternion foreL  = Quaternion.Euler(-8f - Mathf.Abs(swing) * 0.40f, 0f, 0f);
            Quaternion foreR  = Quaternion.Euler(-8f - Mathf.Abs(swing) * 0.40f, 0f, 0f);
            Quaternion torsoR = Quaternion.Euler(0f, Mathf.Sin(phase) * 4f * moving, 0f);
            Quaternion headR  = Quaternion.Euler(Mathf.Sin(Time.time * 0.7f) * 2f + stonedLevel * (4f + Mathf.Sin(Time.time * 0.3f) * 3f),
                                                 Mathf.Sin(Time.time * 0.5f) * 4f,
                                                 stonedLevel * Mathf.Sin(Time.time * 0.8f) * 5f);

            if (Sitting)
            {
                // Folded thighs point forward, shins hang straight down off the knee joint.
                bodyPos.y = -0.42f;
                thighL = thighR = Quaternion.Euler(-90f, 0f, 0f);
                shinL  = shinR  = Quaternion.Euler(90f, 0f, 0f);
                // Arms rest forward at the lap.
                armL  = Quaternion.Euler(-28f, 0f, -6f);
                armR  = Quaternion.Euler(-28f, 0f, 6f);
                foreL = foreR = Quaternion.Euler(-40f, 0f, 0f);
            }

            if (Riding)
            {
                RidePose(ref bodyPos, ref thighL, ref thighR, ref shinL, ref shinR,
                         ref armL, ref armR, ref foreL, ref foreR, ref torsoR, ref headR);
            }

            // Riding keeps its own pose, so emotes are ignored on a bike.
            if (EmoteId != 0 && !Riding)
            {
                float et = emoteTime;
                switch (EmoteId)
                {
                    case EmoteWave:
                        // Right arm up and out, forearm waving.
                        armR = Quaternion.Euler(0f, 0f, 150f);
                        foreR = Quaternion.Euler(0f, 0f, Mathf.Sin(et * 10f) * 25f);
                        break;
                    case EmoteDance:
                        // No dancing while seated.
                        if (Sitting) break;
                        float s = et * 7f;
                        bodyPos.y += Mathf.Abs(Mathf.Sin(s)) * 0.06f;
                        armL = Quaternion.Euler(0f, 0f, -(110f + Mathf.Sin(s) * 30f));
                        armR = Quaternion.Euler(0f, 0f, (110f + Mathf.Sin(s + Mathf.PI) * 30f));
                        foreL = foreR = Quaternion.Euler(-20f, 0f, 0f);
                        thighL = Quaternion.Euler(-Mathf.Max(0f, Mathf.Sin(s)) * 25f, 0f, 0f);
                        thighR = Quaternion.Euler(-Mathf.Max(0f, -Mathf.Sin(s)) * 25f, 0f, 0f);
                        torsoR = Quaternion.Euler(0f, Mathf.Sin(et * 3.5f) * 16f, Mathf.Sin(s) * 6f);
                        headR = Quaternion.Euler(0f, 0f, Mathf.Sin(s) * 8f);
                        break;
                    case EmoteCheer:
                        // Both arms up over the head - short, big energy read.
                        if (!Sitting) { float b = et * 9f; bodyPos.y += Mathf.Abs(Mathf.Sin(b)) * 0.10f; }
                        armL = Quaternion.Euler(0f, 0f, -160f); armR = Quaternion.Euler(0f, 0f, 160f);
                        foreL = foreR = Quaternion.identity;
                        break;
                    case EmotePoint:
                        // Right arm out at eye level, arm straight.
                        armR = Quaternion.Euler(-88f, 0f, 4f);
                        foreR = Quaternion.Euler(-4f, 0f, 0f);
                        headR = Quaternion.Euler(0f, 10f, 0f);
                        break;
                    case EmoteShrug:
                        // Shoulders up and down, hands turned out, head tilted.
                        float k = Mathf.Sin(Mathf.Clamp01(et / 0.35f) * Mathf.PI * 0.5f) * (et > 1.3f ? Mathf.Clamp01((1.8f - et) / 0.5f) : 1f);
                        armL = Quaternion.Euler(-20f * k, 0f, -30f * k);
                        armR = Quaternion.Euler(-20f * k, 0f, 30f * k);
                        foreL = foreR = Quaternion.Euler(-80f * k, 0f, 0f);
                        headR = Quaternion.Euler(0f, 0f, 9f * k);
                        break;
                    case EmoteFacepalm:
                        // Right hand up to the face, head down.
                        armR = Quaternion.Euler(-105f, 0f, 12f);
                        foreR = Quaternion.Euler(-125f, 0f, 0f);
                        headR = Quaternion.Euler(14f, 0f, 0f);
                        torsoR = Quaternion.Euler(6f, 0f, 0f);
                        break;
                    case EmoteClap:
                        // Arms meeting in front of the chest, forearms drumming.
                        armL = Quaternion.Euler(-55f, 0f, -8f);
                        armR = Quaternion.Euler(-55f, 0f, 8f);
                        foreL = Quaternion.Euler(-65f, Mathf.Sin(et * 16f) * 12f, 0f);
                        foreR = Quaternion.Euler(-65f, -Mathf.Sin(et * 16f) * 12f, 0f);
                        break;
                    case EmoteBow:
                        // Deep hip bow, head down.
                        float d = Mathf.Sin(Mathf.Clamp01(et / 1.8f) * Mathf.PI);
                        torsoR = Quaternion.Euler(45f * d, 0f, 0f);
                        headR = Quaternion.Euler(10f * d, 0f, 0f);
                        armL = Quaternion.Euler(-10f * d, 0f, -3f);
                        armR = Quaternion.Euler(-10f * d, 0f, 3f);
                        break;
                    case EmoteFlex:
                        // Both arms out to the sides, forearms up.
                        armL = Quaternion.Euler(0f, 0f, -92f);
                        armR = Quaternion.Euler(0f, 0f, 92f);
                        foreL = Quaternion.Euler(0f, 0f, 118f + Mathf.Sin(et * 8f) * 6f);
                        foreR = Quaternion.Euler(0f, 0f, -118f - Mathf.Sin(et * 8f) * 6f);
                        torsoR = Quaternion.Euler(0f, Mathf.Sin(et * 4f) * 5f, 0f);
                        break;
                    case EmoteCough:
                        torsoR = Quaternion.Euler(18f + Mathf.Sin(et * 32f) * 7f, 0f, 0f);
                        headR = Quaternion.Euler(28f, 0f, 0f);
                        foreR = Quaternion.Euler(-110f, 0f, 0f);
                        armR = Quaternion.Euler(-70f, 0f, -18f);
                        break;
                }
            }

            // An emote takes over the left arm, so the joint-holding pose applies only without
            // one.
            if ((heldJoint || scriptedLeft > 0f || lightT >= 0f) && EmoteId == 0 && !Riding)
            {
                // Arm hanging down with the joint, standing or seated.
                armL = Quaternion.Euler(Sitting ? -26f : -14f, 0f, -10f);
                foreL = Quaternion.Euler(Sitting ? -48f : -50f, 0f, 0f);
            }

            // These overrides are applied in order after the emotes and the joint hold. Later
            // blocks win: the mouth sweep, then lighting, exhale, pass and bong.
            if (mouthW > 0.001f)
            {
                // Arm sweeping up to the mouth - wrist forward rather than across the chest.
                armL   = Quaternion.Slerp(armL,   Quaternion.Euler(-68f, 0f, 20f), mouthW);
                foreL  = Quaternion.Slerp(foreL,  Quaternion.Euler(-112f, 0f, 0f), mouthW);
                headR  = headR * Quaternion.Euler(-5f * mouthW, 0f, 0f);
            }

            if (lightT >= 0f && !Riding)
            {
                // Right arm reaching in with the lighter - fingers pinched, flame roughly under
                // the joint. Ramps in and out so there is no pop when the flame lights.
                float w = Mathf.Clamp01(Mathf.Min(lightT / 0.25f, (LightDuration - lightT) / 0.25f));
                w = w * w * (3f - 2f * w);
                armR  = Quaternion.Slerp(armR,  Quaternion.Euler(-62f, 0f, -32f), w);
                foreR = Quaternion.Slerp(foreR, Quaternion.Euler(-104f, 0f, 0f), w);
                headR = headR * Quaternion.Euler(7f * w, 0f, 0f);   // dip into the flame
            }

            if (exhaleT >= 0f)
            {
                // Exhale: head back.
                float k = Mathf.Sin(Mathf.Clamp01(exhaleT / 1.3f) * Mathf.PI);
                headR = headR * Quaternion.Euler(-11f * k, 0f, 0f);
            }

            if (passT >= 0f && !Riding)
            {
                // Pass pose: the left arm reaches forward, handing the joint over or taking it.
                float w = Mathf.Sin(Mathf.Clamp01(passT / PassDuration) * Mathf.PI);
                armL  = Quaternion.Slerp(armL,  Quaternion.Euler(-76f, 0f, passGiving ? 10f : 4f), w);
                foreL = Quaternion.Slerp(foreL, Quaternion.Euler(-14f, 0f, 0f), w);
            }

            if (SmokeTime >= 0f && SmokeKind == 1 && !Riding)
            {
                // Bong pose: the right arm brings the piece up and the head tips back to it.
                float w = SmokeWeight(SmokeTime);
                armR = Quaternion.Slerp(armR, Quaternion.Euler(-38f, 0f, -14f), w);
                foreR = Quaternion.Slerp(foreR, Quaternion.Euler(-120f, 0f, 0f), w);
                headR = headR * Quaternion.Euler(-10f * w, 0f, 0f);
            }

            // All targets are blended at the same rate, so switching poses eases rather than
            // snaps.
            body.localPosition = Vector3.Lerp(body.localPosition, bodyPos, a);
            Blend(hipL, thighL, a); Blend(hipR, thighR, a);
            Blend(kneeL, shinL, a); Blend(kneeR, shinR, a);
            Blend(shoulderL, armL, a); Blend(shoulderR, armR, a);
            Blend(elbowL, foreL, a); Blend(elbowR, foreR, a);
            Blend(torso, torsoR, a);
            Blend(HeadPivot, headR, a);

            // Footsteps. One per foot strike (each cycle has two), pitch jittered so a crowd of
            // players does not sound like a single sampler.
            if (PlayFootsteps && moving > 0.25f && !Riding)
            {
                // The index changes each time phase passes π/2 + kπ, where the swing is at its
                // extreme. That gives two steps per cycle.
                int stepIndex = Mathf.FloorToInt((phase + Mathf.PI * 0.5f) / Mathf.PI);
                if (stepIndex != lastStepIndex)
                {
                    lastStepIndex = stepIndex;
                    ValviRo.Audio.GameAudio.PlayAt("step", transform.position, 0.6f,
                                                    UnityEngine.Random.Range(0.9f, 1.1f));
                }
            }
        }

        // --------------------------------------------------------------- riding (bikes)

        /// <summary>
        /// Hip-bend knee IK in the leg's plane (Y = along the thigh, Z = forward). `kneeForward`
        /// bends the limb the way a human knee does.
        /// </summary>
        private static void Ik2(float dy, float dz, float l1, float l2, bool kneeForward, out float upper, out float bend)
        {
            // Distance is clamped to between 0.15 and just under full reach (0.826 for the legs).
            // Acos then stays defined, the knee never locks fully straight, and a target too close
            // never folds the limb through itself.
            float d = Mathf.Clamp(Mathf.Sqrt(dy * dy + dz * dz), 0.15f, l1 + l2 - 0.004f);
            // Knee angle between the segments, and which way the hip has to swing on top of it.
            float cosKnee = Mathf.Clamp((l1 * l1 + l2 * l2 - d * d) / (2f * l1 * l2), -1f, 1f);
            // Law of cosines gives the inner knee angle; the bend is its supplement, so 0 is a
            // straight limb. With l1 = 0.43, l2 = 0.40 and d = 0.60, cosKnee = (0.1849 + 0.16 -
            // 0.36) / 0.344 ≈ -0.044, the inner angle is ≈ 92.5°, and the bend is ≈ 87.5°.
            bend = Mathf.PI - Mathf.Acos(cosKnee);
            // A target straight below the hip (dz = 0, dy < 0) gives 0; a positive dz swings it
            // forward.
            float aim = Mathf.Atan2(dz, -dy);               // angle of the ankle from straight down
            float cosHip = Mathf.Clamp((l1 * l1 + d * d - l2 * l2) / (2f * l1 * d), -1f, 1f);
            // The hip angle inside the triangle is added or subtracted, and that choice decides
            // which side of the hip-to-ankle line the knee sits on.
            upper = kneeForward ? aim + Mathf.Acos(cosHip) : aim - Mathf.Acos(cosHip);
        }

        /// <summary>
        /// Seated on a bike: the legs follow the pedals and the arms reach for the grips, both read
        /// straight out of the bike, so nothing is baked per vehicle.
        /// </summary>
        private void RidePose(ref Vector3 bodyPos, ref Quaternion thighL, ref Quaternion thighR,
                              ref Quaternion shinL, ref Quaternion shinR,
                              ref Quaternion armL, ref Quaternion armR,
                              ref Quaternion foreL, ref Quaternion foreR,
                              ref Quaternion torsoRot, ref Quaternion headRot)
        {
            bodyPos = new Vector3(0f, 0.115f, -0.20f);      // seat, then reach out to the bars

            // 0.87 is the hip pivot height set in BuildLeg, so hips sit at 0.985 once the seat
            // offset of 0.115 is added.
            float pelvisY = 0.87f + bodyPos.y;              // hips in the body's frame
            float pelvisZ = bodyPos.z;
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 foot = ValviRo.Bikes.BikeModel.PedalPosition(side, RidePhase);
                float upper, knee;
                // The ankle target is raised 0.075 and pulled back 0.03 from the pedal point, so
                // the sole rather than the knee-space origin rests on the pedal.
                Ik2(foot.y + 0.075f - pelvisY, foot.z - 0.03f - pelvisZ, L1, L2, true, out upper, out knee);
                // x rotates the limb about its X axis, so this swings it in the forward/back plane.
                var th = Quaternion.Euler(-upper * Mathf.Rad2Deg, 0f, side * 3f);
                var sh = Quaternion.Euler(knee  * Mathf.Rad2Deg, 0f, 0f);
                if (side < 0) { thighL = th; shinL = sh; } else { thighR = th; shinR = sh; }
            }

            // Hunched over the bars - a streetbike reach rather than sitting upright.
            torsoRot = Quaternion.Euler(24f, 0f, 0f);
            headRot  = Quaternion.Euler(-18f + Mathf.Sin(Time.time * 0.7f) * 1.5f,
                                        Mathf.Sin(Time.time * 0.5f) * 3f, 0f);

            // Shoulder sits above the pelvis and a little forward with the lean, so the arm IK
            // starts from where the shoulders are.
            float lean = 24f * Mathf.Deg2Rad;
            // 0.13 is the step from the hip pivot (0.87) to the torso pivot (1.0), and 0.412 is
            // the shoulder height on the torso. With a 24° lean, cos ≈ 0.914, so the shoulder sits
            // ≈ 0.376 above and ≈ 0.168 ahead of the torso pivot.
            float shoulderY = pelvisY + 0.13f + 0.412f * Mathf.Cos(lean);
            float shoulderZ = pelvisZ + 0.412f * Mathf.Sin(lean);

            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 grip = side < 0 ? ValviRo.Bikes.BikeModel.GripLeft : ValviRo.Bikes.BikeModel.GripRight;
                float upper, elbow;
                // The upper arm uses UA, but the lower segment is 0.34, the elbow-to-hand length
                // from BuildArm (0.33) plus a little, so the palm reaches the grip.
                Ik2(grip.y + 0.02f - shoulderY, grip.z - 0.02f - shoulderZ, UA, 0.34f, false, out upper, out elbow);
                // The shoulders are children of the leaning torso, so its 24° is taken back out of
                // the arm angle; otherwise the hands would overshoot the grips.
                var u = Quaternion.Euler(-(upper * Mathf.Rad2Deg + 24f), 0f, side * 7f);
                var f = Quaternion.Euler(-elbow * Mathf.Rad2Deg, 0f, 0f);
                if (side < 0) { armL = u; foreL = f; } else { armR = u; foreR = f; }
            }
        }
    }
}

/*
 * Builds a first-person rolling prop on a tray and animates it from a stage number and a progress
 * value. Create makes a scaled root, and Build hangs the tray skin, grinder, buds, paper and rope,
 * crutch, tongue and two hands under it. The caller then feeds Apply, and each Update turns the
 * raw progress into a smoothed value and a per-frame forward delta. Update then drives the grinder
 * and lid, falling crumbs, the paper roll mesh, the tongue and the hands, in that order, so
 * tongue, hands and FocusPoint read the roll result built the same frame. Finish swaps the roll
 * for a JointModel that flies toward the camera, and the prop is destroyed 1.3 s later.
 */
using System.Collections.Generic;
using UnityEngine;
using ValviRo.Avatar;
using ValviRo.Economy;

namespace ValviRo.Interaction.Tray {
    /// <summary>
    /// The rolling, seen first person: a knurled grinder with a toothed floor and lid, the buds going in,
    /// weed sprinkled onto a paper that rolls around a crutch, a lick along the gum and a twist at the tip,
    /// with both hands posed for each stage. Every stage animates from the progress passed to Apply.
    /// </summary>
    public class RollingVisuals : MonoBehaviour {
        /// <summary>
        /// Stage ids are compared by order as well as by value (stage &gt; StageGrind, stage &gt;=
        /// StageShape, stage &lt;= StageSprinkle), so their numeric sequence is part of the logic.
        /// </summary>
        public const int StageGrind = 0, StageSprinkle = 1, StageShape = 2, StageTuck = 3, StageLick = 4, StageTwist = 5;
        /// <summary>
        /// PropScale is applied as the root's localScale, so every local length below is multiplied
        /// by it in the world, and world sizes such as the tray's are divided by it first.
        /// </summary>
        const float PropScale = 2.6f;       // everything below is tray-local metres; set to taste
        const float HandScale = 0.62f;
        /// <summary>
        /// Divided by PropScale in BuildTraySkin, so that after the root's scale the skin measures
        /// these world sizes.
        /// </summary>
        const float TrayWorldWidth = 0.990f;  // 38.08 cm — what PropScale makes of the default tray
        const float TrayWorldDepth = 0.640f;  // 24.62 cm
        /// <summary>
        /// The roll group's home; the lick lifts it from here and the rolling mat is laid just off
        /// it.
        /// </summary>
        static readonly Vector3 PaperCenter = new Vector3(0.030f, 0f, 0.00f);
        static readonly Vector3 GrinderRest = new Vector3(-0.100f, 0f, 0.035f);
        /// <summary>
        /// Where the lid lies upside down while it is off the grinder; UpdateGrinder lerps between
        /// here and the grinder's hinge.
        /// </summary>
        static readonly Vector3 LidRest = new Vector3(-0.108f, 0f, -0.040f);
        /// <summary>
        /// The crutch's kit position, which crutchIn tweens toward the mouth end of the roll.
        /// </summary>
        static readonly Vector3 CrutchRest = new Vector3(0.052f, 0f, -0.050f);
        /// <summary>
        /// PaperLength also sets the span of the gum segments and the tip pivot at PaperLength / 2;
        /// PaperThickness doubles as the pack change that forces a mesh rebuild.
        /// </summary>
        const float PaperLength = 0.090f, PaperWidth = 0.047f, PaperThickness = 0.0005f;  // a 90 × 47 mm paper, scaled a touch
        /// <summary>
        /// X positions along the paper in roll-group space: the crutch starts at CrutchX0, and the
        /// weed rope runs from RopeX0 to RopeX1.
        /// </summary>
        const float CrutchX0 = -0.045f, RopeX0 = -0.026f, RopeX1 = 0.043f;
        /// <summary>
        /// The rope radius tapers linearly from RopeR0 at RopeX0 to RopeR1 at RopeX1; CrutchRadius
        /// is the core radius under the crutch once it has arrived.
        /// </summary>
        const float RopeR0 = 0.0031f, RopeR1 = 0.0057f, CrutchRadius = 0.0037f;  // long-filler ropes are thin: sprinkle + a line of it
        /// <summary>
        /// The rope is poured section by section in RopeSections steps, and the gum is drawn as
        /// GumSegments boxes that turn wet from one end to the other.
        /// </summary>
        const int RopeSections = 9, GumSegments = 12;
        const float GrinderR = 0.028f;
        /// <summary>
        /// BodyH is the height of the grinder top where the lid seats; LidH raises the flipped lid
        /// so it lies on the tray.
        /// </summary>
        const float BodyH = 0.028f, LidH = 0.011f;

        /// <summary>
        /// Indexed like buds; the bud flight in UpdateGrinder starts from these points lifted by
        /// 0.006.
        /// </summary>
        static readonly Vector3[] BudRest = { new Vector3(-0.045f, 0f, 0.05f), new Vector3(-0.030f, 0f, 0.07f) };  // on the tray, reaching for the grinder they'll end up in

        /// <summary>
        /// Static caches keyed by the colour's RGB hex, so alpha is ignored and all props with the
        /// same paper colour share one texture and one material; OnDestroy destroys only the paper
        /// mesh.
        /// </summary>
        static readonly Dictionary<string, Texture2D> paperTextures = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, Material> paperMaterials = new Dictionary<string, Material>();
        /// <summary>
        /// strainB is null when there is no second strain or it equals the first; many branches
        /// test it to decide on one or two heaps, rope sets and crumb sources.
        /// </summary>
        string strainA, strainB;
        Color paperColor;
        /// <summary>
        /// lid and crutch are parented to the root, not the grinder or roll, so they can travel
        /// between places; tipPivot stays at zero scale until the twist.
        /// </summary>
        Transform grinder, lid, crutch, rollGroup, ropeRoot, tipPivot, tongue;
        /// <summary>
        /// One heap per strain, all scaled together by the fill level in UpdateGrinder.
        /// </summary>
        readonly List<Transform> heaps = new List<Transform>();
        /// <summary>
        /// Entry k holds section k of each strain's rope, so both strains pour in step.
        /// </summary>
        readonly List<Transform>[] ropeParts = new List<Transform>[RopeSections];
        Transform[] buds;
        Renderer[] gum;
        Material gumDry, gumWet;
        PaperRollMesh paper;
        /// <summary>
        /// The latest PaperRollMesh result; its centerZ, RadiusAt and flatFar place the rope,
        /// crutch, gum, tongue, hands, focus point and finished joint.
        /// </summary>
        PaperRollMesh.Result roll;
        /// <summary>
        /// Multiplies the core radius in CoreRadius; eased from 1.3 to 1 while shaping.
        /// </summary>
        float pack = 1.3f;      // tighter as the roll is developed
        /// <summary>
        /// Negative means still rolling; from Finish on it counts seconds since Finish.
        /// </summary>
        float finishT = -1f;    // set at Finish: the point under the hand floats up and free
        /// <summary>
        /// The rolled amount and pack the mesh was built from, compared in UpdateRoll to skip
        /// rebuilds when nothing moved enough.
        /// </summary>
        float builtRolled = -1f, builtPack = -1f;   // what the mesh was last built from
        HandModel handL, handR;
        JointModel finished;
        int stage;
        /// <summary>
        /// progress is the clamped raw input, smooth its eased follower, lastProgress the value
        /// used for the forward delta, stageTime seconds since the stage last changed.
        /// </summary>
        float progress, smooth, lastProgress, stageTime;
        /// <summary>
        /// age is seconds since the prop started and times the bud flight and first lid close;
        /// lidSpin is in degrees; lidT and grinderTilt run from 0 to 1.
        /// </summary>
        float age, lidSpin, lidT, grinderTilt, sprinkleX;
        Vector3 grinderVel;
        /// <summary>
        /// rolled is the paper width currently wrapped; rockPhase advances only with progress; lift
        /// and liftVel are the SmoothDamp state for the lick.
        /// </summary>
        float rolled, rockPhase, lift, liftVel, crutchIn;   // crutchIn tweens the crutch from its kit position to under the rolled paper, so it arrives when the papers touch instead of from under them
        Vector3 finishFrom; Quaternion finishRot;
        readonly List<Crumb> crumbs = new List<Crumb>();
        /// <summary>
        /// Fractional crumbs owed but not yet spawned, carried between frames.
        /// </summary>
        float crumbDebt;

        /// <summary>Builds the prop on the tray's top centre, turned to the given yaw and scaled by PropScale.
        /// Everything below is local to that group.</summary>
        public static RollingVisuals Create(Vector3 trayTopCenter, float yawDegrees,
                                            string strainA, string strainB, GearItem grinderItem, Color paperColor, Color? matColor,
                                            GearItem trayItem, Color skin, Color sleeve) {
            // Root object; every other part of the prop is parented under it, so destroying it
            // removes the whole prop.
            var go = new GameObject("RollingVisuals");
            go.transform.SetPositionAndRotation(trayTopCenter, Quaternion.Euler(0, yawDegrees, 0));
            // The scale must be set before Build, since the tray skin sizes are divided by
            // PropScale to cancel it.
            go.transform.localScale = Vector3.one * PropScale;
            var v = go.AddComponent<RollingVisuals>();
            // Build ends by calling Apply and a forced UpdateRoll, so the returned prop already
            // has a valid roll mesh.
            v.Build(strainA, strainB, grinderItem, paperColor, matColor, trayItem, skin, sleeve);
            return v;
        }

        /// <summary>
        /// Uses sharedMesh and sharedMaterial, so cached meshes and materials are referenced rather
        /// than instanced per piece.
        /// </summary>
        Transform Piece(Transform parent, string name, Mesh mesh, Material mat, Vector3 pos, Quaternion rot) {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go.transform;
        }

        /// <summary>
        /// A unit cube scaled to size, so size is the box's full extent in the parent's local
        /// units.
        /// </summary>
        Transform Box(Transform parent, string name, Material mat, Vector3 pos, Vector3 size) {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube); go.name = name;
            // The primitive's collider is removed, leaving the box purely visual; Destroy takes
            // effect at the end of the frame.
            Destroy(go.GetComponent<Collider>());
            go.GetComponent<Renderer>().sharedMaterial = mat;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos; go.transform.localScale = size;
            return go.transform;
        }

        void Build(string a, string b, GearItem grinderItem, Color paperCol, Color? matColor, GearItem trayItem, Color skin, Color sleeve) {
            // A second strain that is empty or equal to the first collapses to null, so the prop
            // treats it as single-strain.
            strainA = a; strainB = string.IsNullOrEmpty(b) || b == a ? null : b;
            paperColor = paperCol;

            // BuildGrinder and BuildPaperAndRope read strainA, strainB and paperColor, so the
            // fields above must be set first; the hands come last so they exist before the first
            // Apply.
            BuildTraySkin(trayItem);
            // The optional mat is a thin box centred just under the paper, raised half its 0.0008
            // thickness so it sits on the surface.
            if (matColor.HasValue) Box(transform, "RollingMat", AvatarMaterials.Get(matColor.Value, 0.3f), PaperCenter + new Vector3(0, 0.0004f, 0.004f), new Vector3(0.13f, 0.0008f, 0.085f));
            BuildGrinder(grinderItem);
            BuildBuds();
            BuildPaperAndRope();
            BuildCrutch();
            BuildTongue();

            handL = HandModel.Build(transform, skin, sleeve, true, true);
            handR = HandModel.Build(transform, skin, sleeve, false, true);
            // Both hands get the same scale and the same child tweaks; only direct children are
            // visited.
            foreach (var h in new[] { handL, handR }) {
                h.transform.localScale = Vector3.one * HandScale;
                foreach (Transform t in h.transform) {
                    if (t.name == "Sleeve") t.gameObject.SetActive(false);   // hanging fabric under a criss-cross
                    // The forearm is stretched along its z so it reaches back out of view from the
                    // hand's idle spot.
                    if (t.name == "Forearm") t.localScale = new Vector3(0.92f, 0.92f, 3.2f);
                }
            }
            handL.transform.localPosition = HandAway(true);
            handR.transform.localPosition = HandAway(false);
            // Hands start hidden at their away spots; PlaceHand reactivates one when its stage
            // needs it.
            handL.gameObject.SetActive(false); handR.gameObject.SetActive(false);

            // Stage starts at 0, so this only sets progress to 0 without resetting the stage
            // timers.
            Apply(StageGrind, 0f);
            // Forced so the roll mesh, rope scales, crutch and lift snap to their starting state
            // at once; FocusPoint and the hands read roll before any Update runs.
            UpdateRoll(0, true);
        }

        void BuildTraySkin(GearItem tray) {
            // A tray whose id is "tray_none" gets no skin and no height nudge.
            if (tray.id == "tray_none") return;
            GearModels.TrayMaterials(tray, out var top, out var trim);
            // Each size is divided by PropScale, so after the root's scale the slab is
            // TrayWorldWidth by TrayWorldDepth and 0.023 m thick in the world.
            float w = TrayWorldWidth / PropScale, t = TrayWorldDepth / PropScale, rim = 0.028f / PropScale, depth = 0.023f / PropScale;
            // Centred half its depth below the local origin, so its upper face lies at local y =
            // 0.
            Box(transform, "TraySkin", top, new Vector3(0, -depth * 0.5f, 0), new Vector3(w, depth, t));
            // Four rims along the slab's edges; the east and west rims are extended by one rim
            // width so the corners close.
            Box(transform, "RimW", trim, new Vector3(-w / 2, 0.001f, 0), new Vector3(rim, rim, t + rim));
            Box(transform, "RimE", trim, new Vector3(w / 2, 0.001f, 0), new Vector3(rim, rim, t + rim));
            Box(transform, "RimN", trim, new Vector3(0, 0.001f, t / 2), new Vector3(w, rim, rim));
            Box(transform, "RimS", trim, new Vector3(0, 0.001f, -t / 2), new Vector3(w, rim, rim));
            // In world metres: depth is 0.023 / PropScale locally, which the root's scale turns
            // back into 0.023, so the raise lifts the whole prop by exactly the slab's thickness.
            transform.position += Vector3.up * 0.023f;  // up onto the tray's actual top
        }

        // ---------- the grinder ----------

        /// Vertical ridges on a cylinder, spun flat. Up close: knurling.
        static Mesh Knurled(float radius, float height, int ridges, float depth, bool hex) {
            // Every parameter goes into the cache key with up to four decimals, so identical calls
            // share one mesh.
            return PartBuilder.Cached($"knurl{radius:0.####}_{height:0.####}_{ridges}_{depth:0.####}_{hex}", () => {
                var v = new List<Vector3>(); var u = new List<Vector2>(); var t = new List<int>();
                // A hex body has 6 flat sides; a knurled one has two vertices per ridge,
                // alternating ridge and groove.
                int sides = hex ? 6 : ridges * 2;
                float cap = height * 0.12f;
                // Four rings: bottom, the top of a bottom bevel, the bottom of a top bevel, and
                // the top; the end rings at 95% radius make the bevel.
                float[] yy = { 0, cap, height - cap, height };
                float[] rr = { radius * 0.95f, radius, radius, radius * 0.95f };
                for (int i = 0; i < yy.Length; i++)
                    for (int j = 0; j <= sides; j++) {
                        // The hex is turned by 30 degrees.
                        float ang = j / (float)sides * Mathf.PI * 2 + (hex ? Mathf.PI / 6 : 0);
                        // Odd vertices are pulled in by depth, e.g. depth 0.05 puts grooves at 95%
                        // of the ring radius; a hex ignores depth.
                        float r = rr[i] * (hex ? 1 : 1 - depth * (j % 2));
                        v.Add(new Vector3(Mathf.Cos(ang) * r, yy[i], Mathf.Sin(ang) * r));
                        u.Add(new Vector2(j / (float)sides, yy[i] / height));
                    }
                // Each ring has sides + 1 vertices because the seam vertex is repeated with u = 1,
                // so the UVs wrap without a jump.
                int row = sides + 1;
                for (int i = 0; i < yy.Length - 1; i++)
                    for (int j = 0; j < sides; j++) {
                        int a0 = i * row + j;
                        // Two triangles per quad between ring i and ring i + 1.
                        t.Add(a0); t.Add(a0 + row); t.Add(a0 + 1);
                        t.Add(a0 + 1); t.Add(a0 + row); t.Add(a0 + row + 1);
                    }
                // Fan caps on the bottom ring and the top ring, each around its own centre vertex;
                // the top's winding is reversed so both faces point outward.
                foreach (int ring in new[] { 0, yy.Length - 1 }) {
                    int c = v.Count; v.Add(new Vector3(0, yy[ring], 0)); u.Add(new Vector2(0.5f, 0.5f));
                    for (int j = 0; j < sides; j++) {
                        int a0 = ring * row + j;
                        if (ring == 0) { t.Add(c); t.Add(a0); t.Add(a0 + 1); }
                        else { t.Add(c); t.Add(a0 + 1); t.Add(a0); }
                    }
                }
                var m = new Mesh(); m.SetVertices(v); m.SetUVs(0, u); m.SetTriangles(t, 0); m.RecalculateNormals();
                return m;
            });
        }

        /// Two rings of small metal pyramids, pointing up or down.
        static Mesh Teeth(float radius, float height, bool pointDown) {
            // Cached by radius, height and direction, like Knurled.
            return PartBuilder.Cached($"teeth{radius:0.####}_{height:0.####}_{pointDown}", () => {
                var v = new List<Vector3>(); var t = new List<int>();
                // s flips the apex height, so the same builder makes the lid's downward teeth.
                float s = pointDown ? -1 : 1;
                for (int ring = 0; ring < 2; ring++) {
                    // An inner ring of 8 teeth at 35% of the radius and an outer ring of 16 at
                    // 72%.
                    int n = ring == 0 ? 8 : 16;
                    float rr = radius * (ring == 0 ? 0.35f : 0.72f);
                    for (int j = 0; j < n; j++) {
                        // The outer ring is shifted by half a spacing so its teeth fall between
                        // the inner ones.
                        float ang = (j + ring * 0.5f) / n * Mathf.PI * 2;
                        // Each base has a half-diagonal of 7% of the radius and is turned by its
                        // angle around the centre, so its corners align radially.
                        AddPyramid(new Vector3(Mathf.Cos(ang) * rr, 0, Mathf.Sin(ang) * rr), radius * 0.07f, height, ang);
                    }
                }
                var m = new Mesh(); m.SetVertices(v); m.SetTriangles(t, 0); m.RecalculateNormals();
                return m;

                // A local function that appends to the v and t lists and reads s from the
                // enclosing lambda.
                void AddPyramid(Vector3 c, float r, float h, float rot) {
                    int b0 = v.Count;
                    for (int k = 0; k < 4; k++) {
                        float a = rot + k * Mathf.PI / 2;
                        v.Add(c + new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r));
                    }
                    v.Add(c + new Vector3(0, h * s, 0));
                    for (int k = 0; k < 4; k++)
                        if (pointDown) { t.Add(b0 + k); t.Add(b0 + 4); t.Add(b0 + (k + 1) % 4); }
                        else { t.Add(b0 + k); t.Add(b0 + (k + 1) % 4); t.Add(b0 + 4); }
                }
            });
        }

        void BuildGrinder(GearItem item) {
            // Style 1 gives hex outlines, style 2 uses color2 for the lid and an extra band.
            bool hex = item.style == 1, gradient = item.style == 2;
            // Multiplying a Color scales alpha too, so alpha is put back to 1 after darkening.
            Color body = item.color * 0.8f; body.a = 1;
            var metal = AvatarMaterials.Metal(body, 0.62f, 0.8f);
            var lidMat = AvatarMaterials.Metal(gradient ? item.color2 : item.color, 0.68f, 0.85f);
            var burr = AvatarMaterials.Metal(new Color(0.26f, 0.27f, 0.30f), 0.45f, 0.7f);
            var teeth = AvatarMaterials.Metal(new Color(0.7f, 0.72f, 0.76f), 0.7f, 0.9f);

            grinder = new GameObject("Grinder").transform;
            grinder.SetParent(transform, false); grinder.localPosition = GrinderRest;

            // The body spans y 0 to BodyH; floor, teeth and heaps sit just below its top.
            Piece(grinder, "Body", Knurled(GrinderR, BodyH, 30, 0.05f, hex), metal, Vector3.zero, Quaternion.identity);
            if (gradient) Piece(grinder, "Band", Knurled(GrinderR * 1.04f, 0.006f, 30, 0, false), AvatarMaterials.Metal(item.color2, 0.85f, 1), new Vector3(0, 0.0098f, 0), Quaternion.identity);
            Piece(grinder, "Floor", Knurled(GrinderR * 0.88f, 0.0012f, 20, 0, false), burr, new Vector3(0, 0.0235f, 0), Quaternion.identity);
            Piece(grinder, "Teeth", Teeth(GrinderR * 0.88f, 0.0045f, false), teeth, new Vector3(0, 0.0247f, 0), Quaternion.identity);
            // The ground weed from that grinder: a real bud with its core turned to a low mound. It covers
            // the floor — that's the amount, and there isn't any other.
            heaps.Add(WeedModels.Place(grinder, "Heap",
                WeedModels.GroundHeap(strainA, GrinderR * 0.8f, 0.009f, strainB == null ? 420 : 240, 0),
                strainA, new Vector3(0, 0.024f, 0), Quaternion.identity));
            // The second heap is turned 90 degrees about y so it does not repeat the first.
            if (strainB != null) heaps.Add(WeedModels.Place(grinder, "HeapB",
                WeedModels.GroundHeap(strainB, GrinderR * 0.8f, 0.009f, 240, 1),
                strainB, new Vector3(0, 0.024f, 0), Quaternion.Euler(0, 90, 0)));

            // Parented to the root, not the grinder: UpdateGrinder computes where the grinder top
            // is and moves the lid there itself.
            lid = new GameObject("Lid").transform;
            lid.SetParent(transform, false);
            Piece(lid, "Cap", Knurled(GrinderR * 1.02f, LidH, 30, 0.06f, hex), lidMat, Vector3.zero, Quaternion.identity);
            Piece(lid, "Top", Knurled(GrinderR * 0.7f, 0.0015f, 20, 0, false), item.glow ? AvatarMaterials.Emissive(item.color2, 1.8f) : AvatarMaterials.Metal(body * 0.9f, 0.8f, 0.9f), new Vector3(0, LidH, 0), Quaternion.identity);
            // Lid teeth point down, so once the lid is seated unflipped they face the body's
            // upward teeth.
            Piece(lid, "Teeth", Teeth(GrinderR * 0.88f, 0.004f, true), teeth, new Vector3(0, 0.0004f, 0), Quaternion.identity);
            // The point light exists only for glowing grinders and is parented to the lid, so it
            // travels with it.
            if (item.glow) {
                var glow = new GameObject("GrinderGlow"); glow.transform.SetParent(lid, false); glow.transform.localPosition = new Vector3(0, 0.03f, 0);
                var l = glow.AddComponent<Light>(); l.color = item.color2; l.range = 0.6f; l.intensity = 0.5f; l.shadows = LightShadows.None;
            }
            // The lid starts off the grinder, flipped, at LidRest.
            PlaceLidOff(1);
        }

        void BuildBuds() {
            buds = new Transform[2];
            for (int i = 0; i < 2; i++) {
                // The second bud uses the second strain when there is one, otherwise the first
                // again.
                string strain = i == 1 && strainB != null ? strainB : strainA;
                buds[i] = WeedModels.BuildBud(transform, strain, i, 0.72f);
                buds[i].localPosition = BudRest[i] + new Vector3(0, 0.006f, 0);   // at rest: propped at a friendly angle, off the work surface
                // The same rotation UpdateGrinder starts from, so the flight begins without a
                // jump.
                buds[i].localRotation = Quaternion.Euler(84, 40 + i * 110, 0);
            }
        }

        // The paper's mesh is this prop's own, so it goes with the prop.
        void OnDestroy() {
            // The material and texture are in the static caches and are left alone here.
            if (paper != null) Destroy(paper.mesh);
        }

        void BuildPaperAndRope() {
            rollGroup = new GameObject("RollGroup").transform;
            rollGroup.SetParent(transform, false); rollGroup.localPosition = PaperCenter;
            paper = new PaperRollMesh(PaperLength, PaperWidth, 14, 72);
            // The paper mesh hangs under rollGroup, so the lick's lift and tilt move it with the
            // rope, gum and tip.
            Piece(rollGroup, "Paper", paper.mesh, PaperMaterial(paperColor), Vector3.zero, Quaternion.identity);

            ropeRoot = new GameObject("Rope").transform;
            // Rope sections are placed from RopeX0 and follow the roll's centre each frame in
            // UpdateRoll.
            ropeRoot.SetParent(rollGroup, false); ropeRoot.localPosition = new Vector3(RopeX0, 0, 0);
            float ropeLength = RopeX1 - RopeX0;
            string[] sources = strainB == null ? new[] { strainA } : new[] { strainA, strainB };
            for (int k = 0; k < RopeSections; k++) ropeParts[k] = new List<Transform>();
            for (int s = 0; s < sources.Length; s++) {
                var parts = WeedModels.GroundRope(sources[s], ropeLength, RopeR0, RopeR1,
                    RopeSections, sources.Length == 1 ? 60 : 34, s, true);
                for (int k = 0; k < RopeSections; k++) {
                    var go = WeedModels.Place(ropeRoot, "Rope" + k, parts[k], sources[s], Vector3.zero, Quaternion.identity);
                    // Zero height and depth hide each section until its part of the pour;
                    // UpdateRoll grows them in place.
                    go.localScale = new Vector3(1, 0, 0);
                    ropeParts[k].Add(go);
                }
            }
            // Dry gum is the paper colour moved 35% toward a cream tone; wet gum is the paper
            // colour darkened to 80%.
            gumDry = AvatarMaterials.Get(Color.Lerp(paperColor, new Color(0.96f, 0.92f, 0.78f), 0.35f), 0.25f);
            gumWet = AvatarMaterials.Get(paperColor * 0.8f, 0.85f);
            gum = new Renderer[GumSegments];
            for (int i = 0; i < GumSegments; i++) {
                // Each box is one twelfth of the paper's length; all start hidden and UpdateRoll
                // shows and places them from the lick on.
                var t = Box(rollGroup, "Gum" + i, gumDry, Vector3.zero, new Vector3(PaperLength / GumSegments, 0.00012f, 0.004f));
                gum[i] = t.GetComponent<Renderer>(); t.gameObject.SetActive(false);
            }

            tipPivot = new GameObject("TipPivot").transform;
            tipPivot.SetParent(rollGroup, false);
            Piece(tipPivot, "Twist", JointModel.TwistMesh(),
                AvatarMaterials.Textured(PaperTexture(paperColor), Color.white, 0.2f, 0f),   // paper, not gummy
                new Vector3(0, 0, -0.0865f), Quaternion.identity);
            // Zero scale hides the twist until StageTwist; UpdateRoll grows it with the twist
            // amount.
            tipPivot.localScale = Vector3.zero;
        }

        void BuildCrutch() {
            crutch = new GameObject("Crutch").transform;
            crutch.SetParent(transform, false);
            var tube = PartBuilder.Cached("crutch_tube", () =>
                Loft.Transform(Loft.Build(new List<Ring> { new Ring(0, CrutchRadius * 0.98f, CrutchRadius * 0.98f, 0, 0), new Ring(0.019f, CrutchRadius * 0.98f, CrutchRadius * 0.98f, 0, 0) }, 18, 1, 1, false, false, "CrutchTube"), Matrix4x4.Rotate(Quaternion.Euler(90, 0, 0))));
            // The crutch tube is 0.019 long along its local z after the 90 degree x rotation, and
            // the two end caps sit at 0 and 0.019, the far one turned to face out.
            Piece(crutch, "Tube", tube, AvatarMaterials.Get(new Color(0.86f, 0.78f, 0.6f), 0.1f), Vector3.zero, Quaternion.identity);
            var cap = AvatarMaterials.Textured(JointModel.CrutchTexture(), Color.white, 0.1f, 0);
            Piece(crutch, "EndNear", JointModel.CapMesh(), cap, new Vector3(0, 0, -0.0002f), Quaternion.identity);
            Piece(crutch, "EndFar", JointModel.CapMesh(), cap, new Vector3(0, 0, 0.0192f), Quaternion.Euler(0, 180, 0));
            // Raised by its radius so it rests on the tray, and turned 90 degrees about y so it
            // lies along the root's x, the direction the paper runs.
            crutch.localPosition = CrutchRest + new Vector3(0, CrutchRadius, 0); crutch.localRotation = Quaternion.Euler(0, 90, 0);
        }

        void BuildTongue() {
            var mesh = PartBuilder.Cached("tongue", () => {
                var s = new List<Ring>();
                for (int i = 0; i <= 10; i++) {
                    float t = i / 10f;
                    // The sine runs from the half-turn to the full turn, so the width starts at
                    // its full 0.013 and falls to nothing at the tip; the 0.45 power blunts the
                    // fall and 0.0004 keeps a rounded tip, e.g. t = 0 gives 0.0134 and t = 1 gives
                    // 0.0004.
                    float r = 0.013f * Mathf.Pow(Mathf.Max(0, Mathf.Sin(Mathf.PI * Mathf.Lerp(0.5f, 1, t))), 0.45f) * Mathf.Lerp(1, 0.85f, t) + 0.0004f;
                    // Rings step 3 mm each along -y, 30 mm in all, each 28% as thick as it is
                    // wide.
                    s.Add(new Ring(-t * 0.030f, r, r * 0.28f, 0, 0));
                }
                return Loft.Transform(Loft.Build(s, 18, 1, 1, true, true, "Tongue"), Matrix4x4.Rotate(Quaternion.Euler(-90, 0, 0)));
            });
            // Hidden until the lick; UpdateTongue places it in world space.
            tongue = Piece(transform, "Tongue", mesh, AvatarMaterials.Get(new Color(0.86f, 0.42f, 0.46f), 0.72f), Vector3.zero, Quaternion.identity);
            tongue.gameObject.SetActive(false);
        }

        static Material PaperMaterial(Color paper) {
            string key = ColorUtility.ToHtmlStringRGB(paper);
            // The null test also catches a cached material that was destroyed, which Unity reports
            // as null.
            if (paperMaterials.TryGetValue(key, out var m) && m != null) return m;
            // Cached by colour: the mesh is rebuilt every frame while the paper rolls.
            m = new Material(AvatarMaterials.Textured(PaperTexture(paper), Color.white, 0.2f, 0f)) { name = "RollingPaper" };
            // Only shaders exposing a _Cull property get back-face culling set.
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Back);
            paperMaterials[key] = m;
            return m;
        }

        /// Paper grain: long fibre sweeps, a gummed edge, a vein and chain lines.
        /// One tone per paper colour, so caching by colour caches the whole build.
        static Texture2D PaperTexture(Color paper) {
            string key = ColorUtility.ToHtmlStringRGB(paper);
            if (paperTextures.TryGetValue(key, out var t) && t != null) return t;
            // A 128 by 128 texture with mipmaps; clamped so the gum band and edges do not wrap.
            const int R = 128;
            t = new Texture2D(R, R, TextureFormat.RGBA32, true) { name = "RollingPaper", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
            var px = new Color32[R * R];
            for (int y = 0; y < R; y++)
                for (int x = 0; x < R; x++) {
                    float u = (x + .5f) / R, v = (y + .5f) / R;
                    // The wide term samples u at ten times the rate of v; the fine grain is
                    // sampled per pixel.
                    float wide = WeedModels.Fbm(u * 50, v * 5, 41), grain = WeedModels.Fbm(x * 0.8f, y * 0.8f, 43);
                    // Brightness is 0.93 plus up to 0.08 from the wide sweep and up to 0.02 either
                    // way from the grain.
                    Color c = paper * (0.93f + 0.08f * wide + 0.04f * (grain - 0.5f));
                    // The lowest 7.5% of v is tinted toward a cream for the gum strip.
                    if (v < 0.075f) c = Color.Lerp(c, c * new Color(.97f, .94f, .84f), 0.7f);   // the gummed edge
                    if (Mathf.Abs(v - 0.5f) < .006f) c *= .95f;                                 // the vein
                    // Sixteen chain lines across u, each 6% of its period wide and 1.5% darker.
                    if (Mathf.Abs((u * 16) % 1f - 0.5f) < .03f) c *= .985f;                     // chain lines
                    c.a = 1;
                    px[y * R + x] = c;
                }
            // Apply(true) regenerates the mip chain from the new pixels.
            t.SetPixels32(px); t.Apply(true);
            paperTextures[key] = t;
            return t;
        }

        // ---------- public state ----------

        public void Apply(int newStage, float newProgress) {
            // A new stage zeroes its timer, the smoothed progress and the delta baseline, so each
            // stage animates from its own start.
            if (newStage != stage) { stage = newStage; stageTime = 0; smooth = 0; lastProgress = 0; }  // smoothing + delta each phase
            progress = Mathf.Clamp01(newProgress);
        }

        /// Where, in the prop's local space, the camera should ride this stage. Close enough to show the
        /// grain of the action; Finish moves it to the little cigar so "done" reads as admiring a result.
        public Vector3 FocusPoint {
            get {
                // Once finishing, the camera follows the finished joint in world space.
                if (finishT >= 0 && finished != null) return finished.transform.position;
                switch (stage) {
                    // During grinding the focus sits above the grinder, pulled a quarter of the
                    // way toward the roll.
                    case StageGrind: return Vector3.Lerp(grinder.position + Vector3.up * 0.0728f, rollGroup.position, 0.25f);   // to the grinder top, nudged toward what you're doing
                    case StageSprinkle: return Vector3.Lerp(rollGroup.TransformPoint(new Vector3(0, 0.006f, 0)), grinder.position, 0.3f);
                    // The twist looks a little toward the tip end, on top of the roll at that
                    // point.
                    case StageTwist: return rollGroup.TransformPoint(new Vector3(0.012f, roll.RadiusAt(0.012f), roll.centerZ));
                    default: return rollGroup.TransformPoint(new Vector3(0, roll.RadiusAt(0), roll.centerZ));
                }
            }
        }

        /// Fraction of the player's first-person field of view the thing you're working should stand at.
        public float Zoom(Vector3 cameraPosition, float baseFov = 60) {
            // The target size in metres per stage; the angle it subtends is divided by the field
            // of view, e.g. want 0.52 at 0.5 m gives 2·atan(0.52) = 54.9° / 60 = 0.915.
            float want = finishT >= 0 ? 0.60f : stage == StageGrind ? 0.52f : stage == StageSprinkle ? 0.46f : stage == StageTwist ? 0.36f : 0.38f;
            // Distances under 0.30 are treated as 0.30, which caps how big a near focus can make
            // the result.
            float dist = Mathf.Max(0.30f, Vector3.Distance(cameraPosition, FocusPoint));
            return Mathf.Clamp(2 * Mathf.Atan(want * 0.5f / dist) * Mathf.Rad2Deg / baseFov, 0.14f, 1);
        }

        /// <summary>
        /// Hides the roll, crutch and tongue, puts a JointModel at the mouth end of the roll, then
        /// lets TickFinish fly it away before the prop is destroyed.
        /// </summary>
        public void Finish() {
            finishT = 0;
            finished = JointModel.Create(transform, JointId.Make(strainA, strainB), paperColor, false);
            Vector3 at = rollGroup.TransformPoint(new Vector3(CrutchX0, roll.RadiusAt(0), roll.centerZ));
            finished.transform.position = at;
            // The joint is aligned so its forward runs along the roll's +x, the same alignment
            // used for the crutch in UpdateRoll.
            finished.transform.rotation = rollGroup.rotation * Quaternion.LookRotation(Vector3.right, Vector3.up);
            // The local start pose is kept for TickFinish to animate from.
            finishFrom = finished.transform.localPosition; finishRot = finished.transform.localRotation;
            rollGroup.gameObject.SetActive(false); crutch.gameObject.SetActive(false); tongue.gameObject.SetActive(false);
            Destroy(gameObject, 1.3f);  // the result flies off and the prop goes with it
        }

        /// <summary>
        /// Immediate destruction; OnDestroy still frees the paper mesh.
        /// </summary>
        public void Cancel() => Destroy(gameObject);

        void Update() {
            // A zero delta, e.g. while paused, skips the whole frame, so no timer or smoothing
            // advances.
            float dt = Time.deltaTime; if (dt <= 0) return;
            age += dt; stageTime += dt;
            // While finishing only the joint's flight and the hands run; UpdateHands sends both
            // hands away.
            if (finishT >= 0) { TickFinish(dt); UpdateHands(dt); return; }

            // Only forward progress counts as delta, so a drop in progress neither spins the lid
            // nor spawns crumbs.
            float delta = Mathf.Max(0, progress - lastProgress); lastProgress = progress;
            // Frame-rate independent easing at rate 10 per second: at 60 fps about 15.4% of the
            // remaining gap is closed each frame.
            smooth = Mathf.Lerp(smooth, progress, 1 - Mathf.Exp(-10 * dt));

            UpdateGrinder(dt, delta);
            UpdateCrumbs(dt);
            UpdateRoll(dt, false);
            // Advances with progress, not time, so the paper rocks only while the player is making
            // progress.
            if (stage == StageShape || stage == StageTuck) rockPhase += delta * 55f;
            UpdateTongue(dt);
            UpdateHands(dt);
        }

        /// <summary>
        /// Flipped 180 degrees about x, the lid's top face ends up below its origin, so raising it
        /// by LidH lays it on the tray.
        /// </summary>
        void PlaceLidOff(float w) {
            lid.localPosition = LidRest + new Vector3(0, LidH, 0);
            lid.localRotation = Quaternion.Euler(180, 0, 0);
        }

        // ---------- stage animation ----------

        void UpdateGrinder(float dt, float delta) {
            // Buds enter from above, settle onto the grinder, then go in
            for (int i = 0; i < buds.Length; i++) if (buds[i] != null) {
                // Bud 0 starts flying 0.15 s after the prop starts and bud 1 0.14 s later; each
                // flight lasts 0.42 s.
                float t = Mathf.Clamp01((age - 0.15f - i * 0.14f) / 0.42f);
                Vector3 from = BudRest[i] + new Vector3(0, 0.006f, 0), into = GrinderRest + new Vector3((i - 0.5f) * 0.010f, 0.027f, (i - 0.5f) * 0.006f);
                // Smoothstep easing, used for most tweens in this prop.
                float e = t * t * (3 - 2 * t);
                // The bud follows the straight line plus a hop that peaks 0.045 above it halfway.
                buds[i].localPosition = Vector3.Lerp(from, into, e) + Vector3.up * (Mathf.Sin(e * Mathf.PI) * 0.045f);
                buds[i].localRotation = Quaternion.Slerp(Quaternion.Euler(84, 40 + i * 110, 0), Quaternion.Euler(20, 40 + i * 110, 0), e);
                // A bud is hidden once the lid is nearly seated after the first second, or for any
                // later stage; comparing first avoids calling SetActive every frame.
                bool inside = stage > StageGrind || (lidT > 0.95f && age > 1);
                if (buds[i].gameObject.activeSelf == inside) buds[i].gameObject.SetActive(!inside);
            }

            // 900 degrees of lid turn per unit of forward progress.
            if (stage == StageGrind && delta > 0) lidSpin += delta * 900f;

            Vector3 bodyTarget = GrinderRest; float tilt = 0;
            // After 0.45 s of sprinkling, the grinder hovers above the paper and slides from the
            // mouth end to the far end as smooth goes from 0 to 1.
            if (stage == StageSprinkle && stageTime > 0.45f) {
                sprinkleX = Mathf.Lerp(sprinkleX, Mathf.Lerp(RopeX0 + 0.006f, RopeX1 - 0.004f, smooth), 1 - Mathf.Exp(-6 * dt));
                bodyTarget = PaperCenter + new Vector3(sprinkleX, 0.052f, 0.030f); tilt = 1;   // above the paper
            } else if (stage < StageSprinkle) sprinkleX = RopeX0;
            // Damped with a 0.22 s smooth time, so the grinder also returns to GrinderRest when
            // the sprinkle stage ends.
            grinder.localPosition = Vector3.SmoothDamp(grinder.localPosition, bodyTarget, ref grinderVel, 0.22f, Mathf.Infinity, dt);
            // At 2.2 per second a full tilt takes about 0.45 s.
            grinderTilt = Mathf.MoveTowards(grinderTilt, tilt, dt * 2.2f);
            float eased = grinderTilt * grinderTilt * (3 - 2 * grinderTilt);
            // Shake applies only while sprinkling with progress moving; it reaches its full 4
            // degrees once delta is 1/60 of progress per frame.
            float shake = stage == StageSprinkle ? Mathf.Sin(age * 28) * 4f * Mathf.Clamp01(delta * 60) : 0;
            grinder.localRotation = Quaternion.Euler(-118f * eased + shake, 0, shake * 0.5f);

            // The lid goes on after 0.8 s of grinding, comes off during the sprinkle, and goes
            // back on 0.3 s into shaping.
            bool lidUp = (stage == StageGrind && age > 0.8f) || (stage >= StageShape && stageTime > 0.3f);
            // A full lid move takes 0.45 s.
            lidT = Mathf.MoveTowards(lidT, lidUp ? 1 : 0, dt / 0.45f);
            float e2 = lidT * lidT * (3 - 2 * lidT);
            // The grinder's top in root space, recomputed each frame so the seated lid follows the
            // grinder as it moves and tilts.
            Vector3 hinge = transform.InverseTransformPoint(grinder.TransformPoint(new Vector3(0, BodyH, 0)));
            // The grinder's rotation relative to the root plus the accumulated spin, so the lid
            // turns on top of the body.
            Quaternion seated = Quaternion.Inverse(transform.rotation) * grinder.rotation * Quaternion.Euler(0, lidSpin, 0);
            Vector3 rest = LidRest + new Vector3(0, LidH, 0);
            Quaternion flipped = Quaternion.Euler(180, 0, 0);
            // The lid travels on a straight line plus an arc that peaks 0.05 above it halfway.
            lid.localPosition = Vector3.Lerp(rest, hinge, e2) + Vector3.up * (Mathf.Sin(e2 * Mathf.PI) * 0.05f);
            lid.localRotation = Quaternion.Slerp(flipped, seated, e2);

            // heaps: filling while ground → emptying as it's sprinkled → nearly gone
            float fill = stage == StageGrind ? smooth : stage == StageSprinkle ? 1 - smooth * 0.92f : 0.08f;
            // Width and depth shrink to 55% and height to 2% at the lowest, so a heap never
            // collapses to zero scale.
            foreach (var h in heaps) h.localScale = new Vector3(Mathf.Lerp(0.55f, 1, fill), Mathf.Max(0.02f, fill), Mathf.Lerp(0.55f, 1, fill));

            // Crumbs: emitted past a tilt threshold, with a debt of emit-time
            if (stage == StageSprinkle && grinderTilt > 0.8f && delta > 0) {
                // 140 crumbs per unit of progress with at most 60 in flight; e.g. a delta of 0.01
                // owes 1.4, spawns one and carries 0.4.
                crumbDebt += delta * 140; int cap = 60;
                while (crumbDebt >= 1 && crumbs.Count < cap) { crumbDebt -= 1; SpawnCrumb(); }
            }
        }

        void SpawnCrumb() {
            // a pinch of one of the strains, from just above the grinder's rim
            string strain = strainB != null && UnityEngine.Random.value < 0.5f ? strainB : strainA;
            // Spawned within a 24 mm square just above the rim in the grinder's space, so the
            // spawn follows the grinder's tilt.
            Vector3 nozzle = grinder.TransformPoint(new Vector3(UnityEngine.Random.Range(-0.012f, 0.012f), BodyH + 0.002f, UnityEngine.Random.Range(-0.012f, 0.012f)));
            var piece = WeedModels.Place(transform, "Crumb", WeedModels.Pinch(strain, UnityEngine.Random.Range(0, 4)), strain, transform.InverseTransformPoint(nozzle), UnityEngine.Random.rotation);
            // The starting velocity is slightly downward and always toward -z, with a small
            // sideways spread.
            crumbs.Add(new Crumb { t = piece, v = new Vector3(UnityEngine.Random.Range(-0.02f, 0.02f), -0.02f, UnityEngine.Random.Range(-0.05f, -0.02f)) });
        }

        void UpdateCrumbs(float dt) {
            // Walks backwards so RemoveAt does not shift entries still to be visited.
            for (int i = crumbs.Count - 1; i >= 0; i--) {
                var c = crumbs[i];
                // Drops entries whose object was destroyed elsewhere.
                if (c.t == null) { crumbs.RemoveAt(i); continue; }
                // Gravity in root-local units per second squared.
                c.v += Vector3.down * (1.6f * dt);
                Vector3 p = c.t.localPosition + c.v * dt;
                c.t.Rotate(UnityEngine.Random.insideUnitSphere * (500 * dt));
                // A crumb is destroyed once it falls to 6 mm above the tray.
                if (p.y <= 0.006f) { Destroy(c.t.gameObject); crumbs.RemoveAt(i); continue; }
                // Crumb is a struct, so c is a copy and must be written back for the new velocity
                // to persist.
                c.t.localPosition = p; crumbs[i] = c;
            }
        }

        // ---------- the cigar ----------

        float RopeRadius(float x) => Mathf.Lerp(RopeR0, RopeR1, Mathf.InverseLerp(RopeX0, RopeX1, x));   // sprinkle tapers toward the mouthpiece
        /// <summary>
        /// Once the crutch is more than half in place the core beyond the rope's start is the
        /// crutch's radius; elsewhere it is the rope radius scaled by pack, e.g. at RopeX0 with
        /// pack 1.3 it is 0.0031 · 1.3 = 0.00403.
        /// </summary>
        float CoreRadius(float x) { if (x < RopeX0 && crutchIn > 0.5f) return CrutchRadius; return RopeRadius(Mathf.Max(x, RopeX0)) * pack; }
        /// <summary>
        /// The amount of paper width wrapped for the current stage, eased by smoothstep of smooth;
        /// e.g. halfway through shaping e = 0.5 gives 0.34 of 0.047 = 0.016.
        /// </summary>
        float TargetRolled() {
            float e = smooth * smooth * (3 - 2 * smooth);
            switch (stage) {
                case StageGrind: case StageSprinkle: return 0;
                case StageShape: return PaperWidth * Mathf.Lerp(0.10f, 0.58f, e);
                case StageTuck: return PaperWidth * Mathf.Lerp(0.58f, 0.93f, e);
                case StageLick: return PaperWidth * 0.93f;
                // The twist stage closes the last few percent, reaching 0.99 of the width once
                // smooth is 0.4.
                case StageTwist: return PaperWidth * Mathf.Lerp(0.93f, 0.99f, Mathf.Clamp01(smooth * 2.5f));
            }
            return 0;
        }

        void UpdateRoll(float dt, bool force) {
            // Rate 9 per second; force snaps straight to the targets.
            float tighten = force ? 1 : 1 - Mathf.Exp(-9 * dt);
            rolled = Mathf.Lerp(rolled, TargetRolled(), tighten);
            // Loose at 1.3 until shaping, tightened toward 1.02 as shaping goes on, then 1.
            float wantPack = stage <= StageSprinkle ? 1.30f : stage == StageShape ? Mathf.Lerp(1.3f, 1.02f, smooth) : 1f;
            pack = Mathf.Lerp(pack, wantPack, tighten);
            // The crutch moves in at 2.5 per second from the sprinkle on, so it is fully placed
            // 0.4 s later.
            crutchIn = Mathf.MoveTowards(crutchIn, stage >= StageSprinkle ? 1 : 0, force ? 1 : dt * 2.5f);

            // While shaping or tucking the rolled amount rocks by up to 3.5% of the paper width.
            float wobble = (stage == StageShape || stage == StageTuck) ? Mathf.Sin(rockPhase) * PaperWidth * 0.035f : 0;
            float u = Mathf.Max(0, rolled + wobble);
            // Rebuilt only when the rolled amount moves more than 2e-5 or pack moves more than a
            // paper thickness; Build receives CoreRadius, which reads the current pack and
            // crutchIn.
            if (force || Mathf.Abs(u - builtRolled) > 2e-5f || Mathf.Abs(pack - builtPack) > PaperThickness) {
                roll = paper.Build(u, PaperThickness, CoreRadius);
                builtRolled = u; builtPack = pack;
            }

            // Ropes
            float centerZ = roll.centerZ;
            // The share of the rope poured: none before the sprinkle, smooth during it, all after.
            float n = stage < StageSprinkle ? 0 : stage == StageSprinkle ? smooth : 1;
            for (int k = 0; k < RopeSections; k++) {
                // Section k starts once n passes k / 9 and fills over about a tenth of the range;
                // e.g. n = 0.5 and k = 4 give 0.55, eased to 0.575.
                float e = Mathf.Clamp01((n - k / (float)RopeSections) * RopeSections * 1.1f); e = e * e * (3 - 2 * e);
                foreach (var p in ropeParts[k]) {
                    // Length stays 1 while height grows with the pour and depth from 40% to full.
                    Vector3 target = e <= 0.001f ? new Vector3(1, 0, 0) : new Vector3(1, e, Mathf.Lerp(0.4f, 1f, e));  // flat until its section has been poured
                    // Rate 14 per second toward the target scale.
                    p.localScale = Vector3.Lerp(p.localScale, target, force ? 1 : 1 - Mathf.Exp(-14 * dt));
                }
            }
            // Before shaping the rope is spread wide at 1.28 depth and full height; afterwards
            // both follow pack, so it squeezes as the paper tightens.
            float ropeDepth = stage <= StageSprinkle ? 1.28f : pack;
            ropeRoot.localPosition = new Vector3(RopeX0, 0, centerZ);
            ropeRoot.localScale = new Vector3(1, stage <= StageSprinkle ? 1f : pack, ropeDepth);

            // Crutch: from its rest spot on the tray to the mouth end of the roll.
            Vector3 atRoll = transform.InverseTransformPoint(rollGroup.TransformPoint(new Vector3(CrutchX0, roll.RadiusAt(CrutchX0 + 0.004f), centerZ)));
            // The roll group's rotation relative to the root, turned so forward runs along the
            // roll's +x.
            Quaternion rollRot = Quaternion.Inverse(transform.rotation) * rollGroup.rotation * Quaternion.LookRotation(Vector3.right, Vector3.up);
            Vector3 fromKit = CrutchRest + new Vector3(0, CrutchRadius, 0); Quaternion kitRot = Quaternion.Euler(0, 90, 0);
            float k01 = crutchIn * crutchIn * (3 - 2 * crutchIn);
            crutch.localPosition = Vector3.Lerp(fromKit, atRoll, k01) + Vector3.up * (Mathf.Sin(k01 * Mathf.PI) * 0.03f);  // a little lift in transit, like everything else setting down
            crutch.localRotation = Quaternion.Slerp(kitRot, rollRot, k01);

            // Lick: the roll lifts and tilts toward the mouth, damped so it settles without overshoot.
            float lickT = stage == StageLick ? 1 : 0;
            // A 0.30 s SmoothDamp, so the roll rises for the lick and settles back afterward; a
            // forced update uses a time step of 1.
            lift = Mathf.SmoothDamp(lift, lickT, ref liftVel, 0.30f, Mathf.Infinity, force ? 1 : dt);
            // Full lift raises the roll 0.05 and pulls it 0.03 toward -z, tilting it 38 degrees.
            rollGroup.localPosition = PaperCenter + new Vector3(0, 0.050f, -0.030f) * lift;
            rollGroup.localRotation = Quaternion.Euler(-38 * lift, 0, 0);
            // the gum, laid down behind the finished edge
            bool licking = stage >= StageLick;
            // The gum strip is as wide as the roll's flatFar but at least 1.5 mm; wetNow is the
            // lick's progress, then 1 afterward.
            float arc = Mathf.Max(0.0015f, roll.flatFar), wetNow = stage == StageLick ? smooth : (stage > StageLick ? 1 : 0);
            for (int i = 0; i < GumSegments; i++) {
                var g = gum[i];
                if (g.gameObject.activeSelf != licking) g.gameObject.SetActive(licking);
                if (!licking) continue;
                // Segment centres run from CrutchX0 across the paper's length, e.g. segment 0 at
                // -0.045 + 0.09 · 0.5 / 12 = -0.04125.
                float x = CrutchX0 + PaperLength * (i + 0.5f) / GumSegments;
                g.transform.localPosition = new Vector3(x, 0.00035f, centerZ + arc / 2 + 0.0004f);
                // Slightly longer than a twelfth so neighbouring segments overlap and show no
                // seams.
                g.transform.localScale = new Vector3(PaperLength / GumSegments * 1.001f, 0.00012f, arc);
                // A segment turns wet once the lick's progress passes its centre, so the wet line
                // moves along the paper in order.
                var want = (i + 0.5f) / GumSegments < wetNow ? gumWet : gumDry;
                if (g.sharedMaterial != want) g.sharedMaterial = want;  // sharedMaterial, not material — an instance per segment leaks
            }
            // The twist reaches full once smooth is 1/1.2, about 0.83; at full the tip turns 540
            // degrees, one and a half turns.
            float twist = stage == StageTwist ? Mathf.Clamp01(smooth * 1.2f) : 0;
            // The tip sits on the roll's surface at the paper's far end, just inside the edge.
            tipPivot.localPosition = new Vector3(PaperLength / 2 - 0.0015f, roll.RadiusAt(PaperLength / 2), centerZ);
            tipPivot.localRotation = Quaternion.LookRotation(Vector3.right, Vector3.up) * Quaternion.Euler(0, 0, twist * 540);
            // Its length grows with the twist; below 0.01 the tip stays at zero scale and out of
            // sight.
            tipPivot.localScale = twist <= 0.01f ? Vector3.zero : new Vector3(1, 1, twist);
        }

        void UpdateTongue(float dt) {
            // The tongue shows 0.25 s into the lick and is hidden in any other stage.
            bool want = stage == StageLick && stageTime > 0.25f;
            if (tongue.gameObject.activeSelf != want) tongue.gameObject.SetActive(want);
            if (!want) return;
            // Sweeps along the gum with the lick's progress, from near the mouth end to near the
            // far end.
            float x = Mathf.Lerp(-0.039f, 0.041f, smooth);
            float arc = Mathf.Max(0.0015f, roll.flatFar);
            // Aims at the middle of the gum strip, just above the paper in the lifted roll's
            // space.
            Vector3 at = rollGroup.TransformPoint(new Vector3(x, 0.001f, roll.centerZ + arc * 0.5f));
            // The tongue sits out from the gum line, up and back from the paper, tip toward it.
            Vector3 outward = rollGroup.TransformDirection(new Vector3(0, 1, -0.55f)).normalized;
            Vector3 down = rollGroup.TransformDirection(new Vector3(0, 0.55f, 1)).normalized;
            // Position is set in world space here, so local lengths are multiplied by PropScale by
            // hand.
            float wag = Mathf.Sin(age * 16) * 0.002f * PropScale;
            tongue.position = at + outward * (0.024f * PropScale) + rollGroup.right * wag;
            // Forward points back toward the paper along the outward line, so the tip faces the
            // gum.
            tongue.rotation = Quaternion.LookRotation(-outward, down);
        }

        // ---------- hands ----------

        Vector3 HandAway(bool left) => new Vector3(left ? -0.12f : 0.16f, 0.07f, -0.30f);  // idle by the body, forearm reaching back out of vision off the nearer side

        /// <summary>
        /// An inactive hand eases toward its idle spot and is hidden within 0.02 of it; an active
        /// hand appears at the idle spot, then eases its rotation toward the target and shifts
        /// until the chosen fingertip, measured from the hand model, lands on tipTarget.
        /// </summary>
        void PlaceHand(HandModel hand, bool active, int finger, Vector3 tipTarget, Quaternion rotation, float dt) {
            if (!active) {
                if (!hand.gameObject.activeSelf) return;
                var away = HandAway(hand == handL);
                hand.transform.localPosition = Vector3.Lerp(hand.transform.localPosition, away, 1 - Mathf.Exp(-6 * dt));
                if ((hand.transform.localPosition - away).sqrMagnitude < 0.0004f) hand.gameObject.SetActive(false);
                return;
            }
            // On first appearance the hand starts from its idle spot already facing the target
            // rotation, so it slides in without spinning.
            if (!hand.gameObject.activeSelf) { hand.gameObject.SetActive(true); hand.transform.localPosition = HandAway(hand == handL); hand.transform.localRotation = rotation; }
            // Rate 10 per second for both rotation and fingertip correction.
            float a = 1 - Mathf.Exp(-10 * dt);
            hand.transform.localRotation = Quaternion.Slerp(hand.transform.localRotation, rotation, a);
            // Fingertips: measured live, off the real mesh and the flex curls, never assumed
            hand.transform.localPosition += (tipTarget - transform.InverseTransformPoint(hand.Fingertip(finger))) * a;
        }

        /// <summary>
        /// up and across are multiples of the local roll radius: up 0.5 is half a radius above the
        /// surface, across 1.05 just beyond the radius toward +z.
        /// </summary>
        Vector3 OnRoll(float x, float up, float across) {   // targets are on the local lifted paper, as shown
            float r = roll.RadiusAt(x);
            return transform.InverseTransformPoint(rollGroup.TransformPoint(new Vector3(x, r + up * r, roll.centerZ + across * r)));
        }

        void UpdateHands(float dt) {
            bool finishing = finishT >= 0;
            Quaternion rollRot = Quaternion.Inverse(transform.rotation) * rollGroup.rotation;
            float rock = Mathf.Sin(rockPhase) * 0.004f;   // small and faster: reads as a rock at normal viewing distance
            // While finishing the switch takes the default case, so both hands leave.
            switch (finishing ? -1 : stage) {
                case StageGrind: {
                    // right hand turning the lid, left hand holding the body
                    bool on = age > 0.9f;
                    // The right hand sways up to 18 degrees either way as the lid spins.
                    float wob = Mathf.Sin(lidSpin * Mathf.Deg2Rad / 2) * 18;
                    Quaternion sway = Quaternion.Euler(0, wob, 0);
                    Vector3 rightTip = grinder.localPosition + sway * new Vector3(0, 0.0379f, 0.014f);
                    handR.SetPose(HandPose.Grip); PlaceHand(handR, on, 1, rightTip, sway * Quaternion.LookRotation(new Vector3(-0.3f, -0.3f, 1), new Vector3(0, 1, 0.3f)), dt);
                    handL.SetPose(HandPose.Grip); PlaceHand(handL, on, 1, grinder.localPosition + new Vector3(-0.0084f, 0.014f, -0.0266f), Quaternion.LookRotation(new Vector3(.75f, -0.3f, .6f), new Vector3(-0.3f, 0.95f, -.1f)), dt);
                }
                break;
                case StageSprinkle: {
                    // The right hand comes in 0.35 s into the sprinkle and holds the grinder's
                    // side; the left hand leaves.
                    bool on = stageTime > 0.35f;
                    // Taken in the grinder's space, so the fingertip follows the grinder as it
                    // tilts over the paper.
                    Vector3 rightTip = transform.InverseTransformPoint(grinder.TransformPoint(new Vector3(GrinderR * 1.02f, 0.014f, 0)));
                    handR.SetPose(HandPose.Grip);
                    PlaceHand(handR, on, 1, rightTip, Quaternion.LookRotation(new Vector3(-.8f, -0.25f, .55f), new Vector3(0.2f, 0.95f, -0.2f)), dt);
                    PlaceHand(handL, false, 0, Vector3.zero, Quaternion.identity, dt);
                }
                break;
                case StageShape: case StageTuck: { // both hands pinch the paper and rock it
                    // Tucking lowers both pinching fingertips from 0.45 to 0.25 of the roll radius
                    // above its surface.
                    float e = stage == StageTuck ? 1 : 0;
                    handL.SetPose(HandPose.Pinch);
                    handR.SetPose(HandPose.Pinch);
                    Quaternion leftWrist = rollRot * Quaternion.LookRotation(new Vector3(.25f, -0.14f, 1), new Vector3(0, 1, .14f));
                    Quaternion rightWrist = rollRot * Quaternion.LookRotation(new Vector3(-.25f, -0.14f, 1), new Vector3(0, 1, .14f));
                    // Both pinches sit just off the roll's +z side, and the rock offset shifts
                    // them back and forth along z in step with the paper.
                    PlaceHand(handL, true, 0, OnRoll(-0.014f, .45f - e * 0.20f, 1.05f) + new Vector3(0, 0, rock), leftWrist, dt);
                    PlaceHand(handR, true, 0, OnRoll(0.029f, .45f - e * .20f, 1.05f) + new Vector3(0, 0, rock), rightWrist, dt);
                }
                break;
                case StageLick: case StageTwist: {
                    bool twisting = stage == StageTwist;
                    handL.SetPose(HandPose.Pinch); handR.SetPose(HandPose.Pinch);
                    Quaternion leftWrist = rollRot * Quaternion.LookRotation(new Vector3(.4f, -.14f, 1f), new Vector3(0, 1, .14f));
                    // During the twist the right wrist swings up to 25 degrees either way as
                    // progress moves.
                    float p = twisting ? Mathf.Sin(smooth * 30f) * 25f : 0;
                    Quaternion rightWrist = rollRot * Quaternion.Euler(0, 0, p) * Quaternion.LookRotation(new Vector3(-.4f, -.14f, 1f), new Vector3(0, 1, .14f));
                    PlaceHand(handL, true, 0, OnRoll(-0.041f, .50f, 1.05f), leftWrist, dt);
                    // The right hand moves out for the twist to 0.048, past the rope's end, near
                    // the tip at PaperLength / 2.
                    PlaceHand(handR, true, 0, OnRoll(twisting ? 0.048f : 0.040f, .50f, 1.05f), rightWrist, dt);
                }
                break;
                // Covers the finishing phase: both hands leave.
                default: PlaceHand(handL, false, 0, Vector3.zero, Quaternion.identity, dt); PlaceHand(handR, false, 0, Vector3.zero, Quaternion.identity, dt); break;
            }
        }

        // ---------- finish ----------

        void TickFinish(float dt) {
            finishT += dt;
            // Stops early if the joint was destroyed elsewhere.
            if (finished == null) return;
            // Ease-out over 0.45 s: e = 1 - (1 - s)², so the lift slows as it finishes.
            float s = Mathf.Clamp01(finishT / 0.45f), e = 1 - (1 - s) * (1 - s);
            // The joint rises 0.045 and moves 0.010 toward -z while tilting 12 degrees and rolling
            // 30.
            Vector3 arc = finishFrom + new Vector3(0, 0.045f * e, -0.010f * e);
            Quaternion rot = finishRot * Quaternion.Euler(-12 * e, 0, 0) * Quaternion.AngleAxis(e * 30f, Vector3.forward);
            // After the tilt it flies toward a point below and beside the camera, shrinking,
            // and is hidden once it arrives.
            float pocket = Mathf.Clamp01((finishT - 0.6f) / 0.55f);
            // The flight toward the camera starts 0.6 s after Finish and lasts 0.55 s; without a
            // main camera the joint stays at the top of its arc.
            var cam = Camera.main;
            if (pocket > 0f && cam != null) {
                // A point 0.35 m ahead of the camera, 0.30 m below and 0.18 m to its left, in
                // world metres, converted into the prop's space.
                Vector3 home = transform.InverseTransformPoint(cam.transform.position + cam.transform.forward * 0.35f - cam.transform.up * 0.30f - cam.transform.right * 0.18f);
                // Ease-in, so the joint speeds up toward the camera and shrinks to 40%.
                float ease = pocket * pocket;
                finished.transform.localPosition = Vector3.Lerp(arc, home, ease);
                finished.transform.localScale = Vector3.one * Mathf.Lerp(1f, 0.4f, ease);
            } else finished.transform.localPosition = arc;
            finished.transform.localRotation = rot;
            // Hidden once the flight completes at 1.15 s, before the prop's destruction at 1.3 s.
            if (pocket >= 1f) finished.gameObject.SetActive(false);
        }

        /// <summary>
        /// A falling crumb: its transform and its velocity in root-local units per second.
        /// </summary>
        struct Crumb { public Transform t; public Vector3 v; }
    }
}

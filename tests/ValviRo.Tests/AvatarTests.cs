/*
 * Builds avatar bodies, hands, buds, a bike and the preview stage, then checks the built transform
 * hierarchy: parts found by name, renderer bounds, local positions, scales and mesh vertices. The
 * static Everything look fills the optional styles, so one build carries the parts that only some
 * looks draw. The helpers at the end reduce a build to comparable values: Part finds a named
 * transform, Signature strings a body's renderers, Bounds unions renderer bounds, Curl sums finger
 * bends and Radius measures a limb mesh. Tests that need time step it with the World base's Frames
 * and Seconds, and the smoke test also uses its Host and Join.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValviRo.Avatar;
using ValviRo.Bikes;
using ValviRo.Economy;
using ValviRo.UI;
using Xunit;

namespace ValviRo.Tests
{
    /// <summary>Issue 6: the avatar, hand, joint, bud and bike models and the preview stage (the joint in use: StashTests).</summary>
    public class AvatarTests : World
    {
        /// <summary>
        /// Sets hair, both patterns, sleeves, hood, headwear, glasses and neck away from their
        /// plain choices, so the first test can ask for parts tied to each of these options in a
        /// single build.
        /// </summary>
        static readonly AvatarLook Everything = new AvatarLook
        {
            skin = new Color(0.8f, 0.6f, 0.5f), hairColor = new Color(0.3f, 0.2f, 0.1f), hair = HairStyle.Long,
            top = new Color(0.2f, 0.5f, 0.3f), top2 = Color.white, bottom = new Color(0.2f, 0.2f, 0.4f), shoes = Color.white,
            topPattern = OutfitPattern.Stripes, bottomPattern = OutfitPattern.Plaid, longSleeves = true, hood = true,
            headwear = HeadwearStyle.Cap, headwearColor = Color.red, glasses = GlassesStyle.Round, glassesColor = Color.yellow,
            neck = NeckStyle.Scarf, neckColor = Color.blue,
        };

        // ---- the body ----

        [Fact]
        public void ABodyIsBuiltFromEveryPartOfALook()
        {
            AvatarRig rig = AvatarRig.Build(new GameObject("Player").transform, Everything);

            // Part also searches inactive children, so a part that is built but hidden still
            // passes; a missing one fails with its own name as the message.
            foreach (string part in new[] { "Pelvis", "Shirt", "Neck", "Collar", "Hood", "Pocket", "Wrap", "Head", "EyeL", "EyeR",
                "Nose", "BrowL", "Lips", "Hair", "Fringe", "HairBack", "Headwear", "Brim", "Rim", "Lens", "TempleL", "UpperArm",
                "SleeveF", "Cuff", "Forearm", "Palm", "Thumb", "Thigh", "PantsLeg", "PantsShin", "Shin", "Shoe", "Sole", "JointModel" })
                Assert.True(Part(rig.transform, part) != null, part + " is missing");
            // Catches a part that exists but was given an empty mesh, which the name check above
            // would let through.
            foreach (MeshFilter f in rig.GetComponentsInChildren<MeshFilter>())
                Assert.True(f.sharedMesh.vertexCount > 0, f.name + " has no vertices");
            // The patterned top must reach the Shirt's material as a texture, not only as a
            // colour.
            Assert.NotNull(Part(rig.transform, "Shirt").GetComponent<Renderer>().sharedMaterial.mainTexture);

            // Where the callers put things: the head under the name tag, the feet on the ground,
            // the mouth out front with the smoke on it, the eyes behind the lenses, a hand each side.
            Assert.True(Bounds(rig.transform).max.y < 2.05f);
            // The sole's lowest point within 1 cm of y = 0 puts the rig's origin at foot level.
            Assert.InRange(Part(rig.transform, "Sole").GetComponent<Renderer>().bounds.min.y, -0.01f, 0.01f);
            // Measured in the head pivot's space, so z > 0.08 means in front of the head and y < 0
            // below the pivot, whatever way the head is turned.
            Vector3 mouth = rig.HeadPivot.InverseTransformPoint(rig.Mouth.position);
            Assert.True(mouth.z > 0.08f && mouth.y < 0f);
            // The mouth's forward must match the body's within 1 degree, so anything aimed along
            // the mouth points the way the body faces.
            Assert.True(Vector3.Angle(rig.Mouth.forward, rig.transform.forward) < 1f);
            Assert.Same(rig.Mouth, rig.Smoke.transform.parent);
            Assert.True(Part(rig.transform, "EyeL").localPosition.z < Part(rig.transform, "Lens").localPosition.z);
            // The rig is built at the world origin, so the hands' world x signs separate left from
            // right.
            Assert.True(rig.HandL.position.x < 0f && rig.HandR.position.x > 0f);
            // The joint hangs from the left hand and is built switched off.
            Assert.Same(rig.HandL, rig.Joint.transform.parent);
            Assert.False(rig.Joint.gameObject.activeSelf);
        }

        [Fact]
        public void WearingEachCosmeticChangesTheBody()
        {
            // Preset 2 is a fixed base; plain is the body with every slot at the database default,
            // which each paid item is compared against.
            AvatarPreset preset = AvatarPresets.Get(2);
            string plain = Signature(Wear(preset, null));
            // Aliased styles draw their target's parts.
            var drawn = new Dictionary<string, string>
            {
                ["glasses_heart"] = "HeartC", ["glasses_pixel"] = "Bar", ["glasses_3d"] = "FrameL", ["glasses_star"] = "StarC",
                ["glasses_dark"] = "Bridge", ["hat_leaf"] = "LeafRoot", ["neck_chain"] = "Medal", ["hair_ginger_long"] = "HairBack",
                ["hair_brown_short"] = "SideL",
            };
            // Items priced 0 are skipped; every other item must change the Signature, and the
            // aliased ids listed above must also draw their named part.
            foreach (CosmeticItem item in CosmeticDatabase.All.Where(i => i.price > 0))
            {
                AvatarRig rig = Wear(preset, item);
                Assert.True(Signature(rig) != plain, item.id + " changes nothing");
                if (drawn.TryGetValue(item.id, out string part)) Assert.True(Part(rig.transform, part) != null, item.id + " draws no " + part);
                // Destroys the Player object made in Wear; a frame is run after it because Unity's
                // Object.Destroy takes effect later, not at the call.
                Object.Destroy(rig.transform.parent.gameObject);
                Frames(1);
            }

            // Plain is a faint grain of the colour, not a flat colour and not another pattern.
            CosmeticItem cloud = CosmeticDatabase.Get("outfit_cloud");
            // Each shade is a pixel's red divided by the item's red, so 1.0 is the exact colour:
            // with a red of 0.5, a pixel of 0.48 gives 0.96, within 0.93 to 1.005, and the spread
            // must exceed 0.03 so the texture is not flat.
            var grain = (Texture2D)Part(Wear(preset, cloud).transform, "Shirt").GetComponent<Renderer>().sharedMaterial.mainTexture;
            float[] shades = grain.GetPixels().Select(c => c.r / cloud.a.r).ToArray();
            Assert.True(shades.Min() >= 0.93f && shades.Max() <= 1.005f && shades.Max() - shades.Min() > 0.03f);
        }

        // ---- the face ----

        [Fact]
        public void TheFaceBlinksTalksAndReddensWhenStoned()
        {
            AvatarRig rig = AvatarRig.Build(new GameObject("Player").transform, Everything);
            Transform eye = Part(rig.transform, "EyeL"), mouth = Part(rig.transform, "MouthShape");
            // Both start at the rest scale of 1 and keep the smallest eye height and the largest
            // mouth height seen over 360 frames of speaking.
            float shut = 1f, open = 1f;
            rig.Speaking = true;
            for (int i = 0; i < 360; i++)
            {
                Frames(1);
                shut = Mathf.Min(shut, eye.localScale.y);
                open = Mathf.Max(open, mouth.localScale.y);
            }
            Assert.True(shut < 0.3f, "no blink");
            Assert.True(open > 1.8f, "no talking");

            Renderer white = Part(eye, "White").GetComponent<Renderer>();
            // No property block before SetStoned, so the red read below can only come from it.
            Assert.False(white.HasPropertyBlock());
            rig.SetStoned(1f);
            Frames(1);
            var block = new MaterialPropertyBlock();
            white.GetPropertyBlock(block);
            Color red = block.GetColor("_BaseColor");
            // After SetStoned(1f) and one frame, the eye white's _BaseColor is mostly red and the
            // eye's height sits between 0.04 and 0.5, lower than at rest but above zero.
            Assert.True(red.r > 0.9f && red.g < 0.6f && red.b < 0.6f);
            Assert.InRange(eye.localScale.y, 0.04f, 0.5f);
        }

        // ---- smoking ----

        [Fact]
        public void AnotherPlayersSmokeComesFromTheirMouth()
        {
            // The other player joins 3 m ahead; after the broadcast, 2.5 s of play must leave more
            // than 10 particles on a smoke object still parented to that player's mouth.
            Host();
            PlayerAvatar other = Join(new Vector3(0f, 0f, 3f));
            other.ServerBroadcastSmoke();
            Seconds(2.5f);

            Assert.Same(other.Rig.Mouth, other.Rig.Smoke.transform.parent);
            Assert.True(other.Rig.Smoke.particleCount > 10);
            // The mouth opens to let it out.
            Assert.True(Part(other.Rig.transform, "MouthShape").localScale.y > 2f);
        }

        [Fact]
        public void ASweptLitJointTrailsSmoke()
        {
            // Body moves the whole figure, Arm moves the hand within it; both joints hang from the
            // same arm, one built with sweep and one without, so they see the same motion.
            var body = new GameObject("Body").transform;
            var arm = new GameObject("Arm").transform;
            arm.SetParent(body, false);
            arm.localPosition = new Vector3(0.3f, 1.2f, 0.2f);
            JointModel swept = JointModel.Create(arm, "Default OG", Color.white, sweep: true);
            JointModel held = JointModel.Create(arm, "Default OG", Color.white);
            foreach (JointModel j in new[] { swept, held })
            {
                j.SetState(true, 1f);
                // Mid-draw: no idle puffs.
                j.Glow = 1f;
            }
            ParticleSystem trail = Part(swept.transform, "Smoke").GetComponent<ParticleSystem>();
            ParticleSystem still = Part(held.transform, "Smoke").GetComponent<ParticleSystem>();

            // Standing still, or walking with the joint held still in the hand, trails nothing.
            for (int i = 0; i < 30; i++) { body.position += Vector3.forward * 0.05f; Frames(1); }
            Assert.Equal(0, trail.particleCount);

            // Raising the arm itself by 0.02 a frame, 0.6 in all, must give the swept joint at
            // least 10 particles while the held one stays at zero.
            for (int i = 0; i < 30; i++) { arm.localPosition += Vector3.up * 0.02f; Frames(1); }
            Assert.True(trail.particleCount >= 10);
            Assert.Equal(0, still.particleCount);
        }

        // ---- hands ----

        [Fact]
        public void OpenSmallCurlsBetweenFlatAndRelaxed()
        {
            HandModel hand = HandModel.Build(new GameObject("Camera").transform, Color.white, Color.blue, true);
            Assert.True(Part(hand.transform, "Nail") != null && Part(hand.transform, "Sleeve") != null);
            var curl = new Dictionary<HandPose, float>();
            foreach (HandPose pose in new[] { HandPose.Flat, HandPose.OpenSmall, HandPose.Relaxed })
            {
                // Called with true, the curl is read with no frame in between, while the later
                // call without it is read only after frames.
                hand.SetPose(pose, true);
                curl[pose] = Curl(hand);
            }
            Assert.True(curl[HandPose.Flat] < curl[HandPose.OpenSmall] && curl[HandPose.OpenSmall] < curl[HandPose.Relaxed]);

            // A new pose eases in over a few frames.
            hand.SetPose(HandPose.Grip);
            Frames(1);
            // After one frame Grip's curl is at least a degree past Relaxed but not yet over 400;
            // after 30 more frames it passes 400.
            Assert.InRange(Curl(hand), curl[HandPose.Relaxed] + 1f, 400f);
            Frames(30);
            Assert.True(Curl(hand) > 400f);
        }

        // ---- buds, the bike, the preview ----

        [Fact]
        public void BudsAreBuiltWithCalyxesAndHairs()
        {
            Mesh bud = WeedModels.Bud("Blue Dream");
            Vector2[] uv = bud.uv;
            // Calyxes are swept from the bottom of the calyx region, which the bud's own surface
            // does not use; hairs use the hair region.
            Assert.True(uv.Count(u => u.x < 0.5f && u.y < 0.1f) > 200);
            Assert.True(uv.Count(u => u.x < 0.5f && u.y > 0.5f) > 200);
            // Adding the three coordinates lets one IsFinite catch a NaN or infinity in any of
            // them.
            Assert.True(bud.vertices.All(v => float.IsFinite(v.x + v.y + v.z)));

            GameObject one = WeedModels.BuildDisplay("Blue Dream");
            GameObject two = WeedModels.BuildDisplay(JointId.Make("Blue Dream", "Sour Diesel"));
            // A single strain's display holds two mesh filters; a joint id made of two strains
            // gives one bud per strain, named Bud_ and the strain, in the joint's order.
            Assert.Equal(2, one.GetComponentsInChildren<MeshFilter>().Length);
            Assert.Equal(new[] { "Bud_Blue Dream", "Bud_Sour Diesel" }, two.GetComponentsInChildren<MeshFilter>().Select(f => f.name));
        }

        [Fact]
        public void ABikeIsBuiltWithUprightWheelsAndPedalsOnItsCranks()
        {
            BikeParts bike = BikeModel.Build(new GameObject("Bike").transform, BikeModel.FramePalette[0]);
            Assert.Equal(BikeModel.RearAxle, bike.wheelRear.position);
            Assert.Equal(BikeModel.FrontAxle, bike.wheelFront.position);
            Bounds tyre = Part(bike.wheelRear, "Tyre").GetComponent<Renderer>().bounds;
            // A tyre under 0.1 wide on x and two radii tall on y (within 0.01) stands upright in
            // the y-z plane.
            Assert.True(tyre.size.x < 0.1f && Mathf.Abs(tyre.size.y - 2f * BikeModel.WheelRadius) < 0.01f);
            Assert.True(Part(bike.wheelRear, "Hub").GetComponent<Renderer>().bounds.size.x > 0.06f);

            // The second argument is π/2; each pedal must then sit at the end of its crank arm,
            // side·0.075 across and −side·CrankLength down in crank space, with only y and z
            // compared, so the pedal's sideways offset is not checked.
            BikeModel.Animate(bike, 0f, Mathf.PI * 0.5f, 0f);
            foreach (var (pedal, side) in new[] { (bike.pedalRight, 1f), (bike.pedalLeft, -1f) })
            {
                Vector3 armEnd = bike.crank.TransformPoint(new Vector3(side * 0.075f, -side * BikeModel.CrankLength, 0f));
                Assert.True(Mathf.Abs(pedal.position.y - armEnd.y) < 0.001f && Mathf.Abs(pedal.position.z - armEnd.z) < 0.001f);
            }
        }

        [Fact]
        public void ThePreviewStageShowsAnAvatarThenAModel()
        {
            PreviewStage stage = PreviewStage.Instance;
            Light sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            stage.ShowAvatar(Everything, false);
            Frames(1);
            Camera cam = stage.GetComponentInChildren<Camera>();
            AvatarRig rig = stage.GetComponentInChildren<AvatarRig>();
            Assert.True(cam.enabled && cam.targetTexture == stage.Texture);
            // The stage's key light lights the stage alone, and the sun leaves the stage out.
            int onStage = 1 << Part(rig.transform, "Head").gameObject.layer;
            Light key = Part(stage.transform, "Key").GetComponent<Light>();
            // The key light sees only the stage layer, while the added sun skips it but still
            // lights layer 0 (bit value 1).
            Assert.True(key.cullingMask == onStage && (sun.cullingMask & onStage) == 0 && (sun.cullingMask & 1) == 1);
            // The camera must aim within 10 degrees of a point 1 m above the avatar's origin.
            Assert.True(Vector3.Angle(cam.transform.forward, rig.transform.position + Vector3.up - cam.transform.position) < 10f);

            GameObject bud = WeedModels.BuildDisplay("Northern Lights");
            // The bud is offset 0.5 on x before it is shown, so the centring check below proves
            // that ShowModel undoes the offset.
            bud.transform.localPosition = new Vector3(0.5f, 0f, 0f);
            stage.ShowModel(bud);
            Frames(1);
            Assert.Null(stage.GetComponentInChildren<AvatarRig>());
            Transform spinner = stage.transform.Find("Spinner");
            Bounds model = Bounds(spinner);
            // Centred on the turntable's axis, whatever its own offset was.
            Assert.True(new Vector2(model.center.x - spinner.position.x, model.center.z - spinner.position.z).magnitude < 0.01f);
            Assert.True(Vector3.Angle(cam.transform.forward, model.center - cam.transform.position) < 5f);
            // The camera must sit farther from the model's centre than its bounds' half-diagonal
            // and nearer than the far clip plane, so the whole model can be in view.
            Assert.InRange(Vector3.Distance(cam.transform.position, model.center), model.extents.magnitude, cam.farClipPlane);

            stage.Hide();
            // Hide must both deactivate the stage and disable its camera.
            Assert.False(stage.gameObject.activeSelf || cam.enabled);
        }

        [Fact]
        public void LimbDefaultsKeepThePlainTaper()
        {
            // Defaults: a straight taper from the top radius, the tip at half the end radius.
            Mesh plain = Loft.Limb(0.4f, 0.06f, 0.04f);
            // Limb(0.4, 0.06, 0.04): the widest ring between depths 0.1 and 0.2 is at 0.1, where a
            // straight taper from 0.06 toward 0.04 gives 0.06 − 0.02·0.1/0.4 = 0.055; the tip ring
            // is half the end radius, 0.02.
            Assert.InRange(Radius(plain, 0f, 0.4f), 0.0599f, 0.0601f);
            Assert.InRange(Radius(plain, 0.1f, 0.2f), 0.0549f, 0.0551f);
            Assert.InRange(Radius(plain, 0.3999f, 0.4f), 0.0199f, 0.0201f);
            // It hangs down, so the shoulder cap faces up and the tip cap down.
            Vector3[] at = plain.vertices, normals = plain.normals;
            // IndexOf finds the first vertex exactly at the top centre (or at the tip centre
            // below), whose normal must point straight up or down; if no vertex is exactly there
            // it gives −1 and the index throws.
            Assert.Equal(Vector3.up, normals[System.Array.IndexOf(at, Vector3.zero)]);
            Assert.Equal(Vector3.down, normals[System.Array.IndexOf(at, new Vector3(0f, -0.4f, 0f))]);
            // The calf swells and the tip is fuller.
            Mesh shin = Loft.Limb(0.4f, 0.06f, 0.04f, tipScale: 1.05f, pert: 0.06f);
            // pert 0.06 must widen the 0.1–0.2 band by more than 0.002, and tipScale 1.05 makes
            // the tip 0.02 × 1.05 = 0.021.
            Assert.True(Radius(shin, 0.1f, 0.2f) > Radius(plain, 0.1f, 0.2f) + 0.002f);
            Assert.InRange(Radius(shin, 0.3999f, 0.4f), 0.0209f, 0.0211f);
        }

        // ---- helpers ----

        static AvatarRig Wear(AvatarPreset preset, CosmeticItem? item)
        {
            // Gives the item's id for its own slot and the database default for every other slot;
            // with a null item every slot gets its default.
            string Id(CosmeticSlot slot) => item?.slot == slot ? item.Value.id : CosmeticDatabase.DefaultFor(slot);
            AvatarLook look = CosmeticDatabase.Apply(preset, Id(CosmeticSlot.Outfit), Id(CosmeticSlot.Hair), Id(CosmeticSlot.Hat),
                Id(CosmeticSlot.Glasses), Id(CosmeticSlot.Neck));
            return AvatarRig.Build(new GameObject("Player").transform, look);
        }

        /// <summary>What a body looks like: every part's name, mesh size, colour and texture.</summary>
        static string Signature(AvatarRig rig) => string.Join("|", rig.GetComponentsInChildren<Renderer>(true).Select(r =>
            r.name + ":" + r.GetComponent<MeshFilter>()?.sharedMesh?.vertexCount + ":" + r.sharedMaterial.color + ":" + r.sharedMaterial.mainTexture?.name));

        /// <summary>
        /// Returns the first transform with that exact name in GetComponentsInChildren order,
        /// inactive ones included, or null if there is none.
        /// </summary>
        internal static Transform Part(Transform root, string name) =>
            root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

        static Bounds Bounds(Transform root)
        {
            Renderer[] all = root.GetComponentsInChildren<Renderer>();
            // Starts from the first renderer's bounds, so the union does not also take in the
            // origin as a default Bounds would; it throws if there are no renderers.
            Bounds b = all[0].bounds;
            foreach (Renderer r in all) b.Encapsulate(r.bounds);
            return b;
        }

        /// <summary>How far the fingers are curled: the sum of every finger joint's bend.</summary>
        internal static float Curl(HandModel hand) => hand.GetComponentsInChildren<Transform>(true)
            .Where(t => t.name.StartsWith("Seg") && t.GetComponentsInParent<Transform>(true).Any(p => p.name.StartsWith("Finger")))
            .Sum(t => Mathf.DeltaAngle(0f, t.localEulerAngles.x));

        /// <summary>The widest vertex distance from the axis between two depths down a limb.</summary>
        static float Radius(Mesh limb, float from, float to) => limb.vertices
            .Where(v => -v.y >= from - 1e-4f && -v.y <= to + 1e-4f)
            .Max(v => new Vector2(v.x, v.z).magnitude);
    }
}

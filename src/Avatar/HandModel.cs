/*
 * Builds and animates an articulated hand from lofted meshes and ellipsoids, mirrored for left or
 * right by a single sign. Build makes the GameObject and runs Construct, which sets up the palm,
 * four three-segment finger chains, a thumb chain and an optional forearm and sleeve, and ends
 * with an instant Relaxed pose. SetPose and Blend fill target angle arrays from the built-in
 * presets. Each LateUpdate eases the current angles toward those targets at a
 * frame-rate-independent rate, and ApplyPose writes them to the segment rotations. Fingertip and
 * JointGripLocal report points on the posed hand for attaching props.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValviRo.Avatar
{
    /// <summary>
    /// Articulated human hand for the avatars. Fingers are stacked child transforms: a pose sets
    /// target angles, and the segments ease toward them every frame.
    /// </summary>
    public class HandModel : MonoBehaviour
    {
        /// <summary>
        /// Indexed [finger, segment]: rows 0 to 3 are the fingers, row 4 the thumb. Each segment is
        /// a child pivot of the one before it, so rotating a segment carries every segment after
        /// it.
        /// </summary>
        private Transform[,] segments;
        private Transform thumbBase;
        /// <summary>
        /// +1 for a left hand, -1 for a right hand. It multiplies x offsets and the y/z rotation
        /// angles so one set of numbers serves both hands.
        /// </summary>
        private float side;
        /// <summary>
        /// Euler angles for the Thumb pivot: the target set by Blend, and the eased value
        /// LateUpdate moves toward it.
        /// </summary>
        private Vector3 thumbTarget;
        private Vector3 thumbNow;

        /// <summary>Current curl angles per [finger, segment]; rows 0..3 are the fingers, row 4 the thumb.</summary>
        private readonly float[,] curl = new float[5, 3];
        /// <summary>
        /// Sideways spread per finger, used only on each finger's first segment. The thumb's entry
        /// stays 0 because Preset never writes index 4.
        /// </summary>
        private readonly float[] spread = new float[5];
        private readonly float[,] targetCurl = new float[5, 3];
        private readonly float[] targetSpread = new float[5];

        #region Construction

        /// <summary>Segment lengths per finger (index, middle, ring, pinky).</summary>
        private static readonly float[,] FingerLen = new float[,] {
            { 0.037f, 0.024f, 0.019f }, // index
            { 0.041f, 0.027f, 0.020f }, // middle
            { 0.038f, 0.025f, 0.019f }, // ring
            { 0.030f, 0.019f, 0.017f }  // pinky
        };
        /// <summary>
        /// Base radii and palm positions per finger, in the same index-to-pinky order as FingerLen.
        /// FingerX is multiplied by side when placing each finger.
        /// </summary>
        private static readonly float[] FingerRadius = new float[] { 0.0088f, 0.0091f, 0.0085f, 0.0074f };
        private static readonly float[] FingerX = new float[] { 0.027f, 0.0085f, -0.0095f, -0.026f };
        private static readonly float[] FingerZ = new float[] { 0.084f, 0.088f, 0.085f, 0.078f };

        /// <summary>
        /// Builds a hand (mirrored x for left): palm, 4 fingers x 3 segments and a 3-segment
        /// thumb. withForearm adds a forearm and a sleeve.
        /// </summary>
        public static HandModel Build(Transform parent, Color skin, Color sleeve, bool left, bool withForearm = true)
        {
            // Construct runs right after AddComponent, so segments exist before the component's
            // first LateUpdate.
            var go = new GameObject(left ? "HandL" : "HandR");
            go.transform.SetParent(parent, false);
            var hand = go.AddComponent<HandModel>();
            hand.Construct(skin, sleeve, left, withForearm);
            return hand;
        }

        /// <summary>Cached finger segment mesh, lofted and rotated -90 degrees about X.</summary>
        private static Mesh Segment(float length, float r0, float r1)
        {
            // The cache key holds length and both radii rounded to four decimals, so segments that
            // match to that precision share one mesh.
            return PartBuilder.Cached("hand_seg" + length.ToString("0.####") + "_" + r0.ToString("0.####") + "_" + r1.ToString("0.####"), () =>
            {
                // Ring heights start just above 0 for the joint nub, fall to -length at the tip,
                // then close to a near-zero radius. The rotation below turns them toward +Z, where
                // the next segment's pivot and Fingertip are placed.
                var rings = new List<Ring>
                {
                    new Ring(0.002f, r0 * 0.7f, r0 * 0.6f),                         // base nub
                    new Ring(0f, r0 * 0.93f, r0 * 0.82f),                           // joint
                    new Ring(-length * 0.25f, r0 * 0.97f, r0 * 0.84f),
                    new Ring(-length * 0.55f, Mathf.Lerp(r0, r1, 0.5f) * 0.92f, Mathf.Lerp(r0, r1, 0.5f) * 0.80f),
                    new Ring(-length * 0.85f, r1 * 0.98f, r1 * 0.86f),
                    new Ring(-length, r1 * 0.90f, r1 * 0.80f),                      // tip
                    new Ring(-length - r1 * 0.45f, r1 * 0.55f, r1 * 0.50f),
                    new Ring(-length - r1 * 0.75f, 0.0004f, 0.0004f)                // rounded end
                };
                return Loft.Transform(Loft.Build(rings, 12, 1f, 1f, false, false, "FingerBone"),
                    Matrix4x4.Rotate(Quaternion.Euler(-90f, 0f, 0f)));
            });
        }

        private void Construct(Color skinColor, Color sleeveColor, bool left, bool withForearm)
        {
            side = left ? 1f : -1f;
            var skin = AvatarMaterials.Get(skinColor, 0.36f);
            var skinLight = AvatarMaterials.Get(Color.Lerp(skinColor, new Color(1f, 0.86f, 0.84f), 0.55f), 0.7f);
            var skinDark = AvatarMaterials.Get(skinColor * 0.96f, 0.32f);

            // Palm: lofted cross sections from wrist to finger roots.
            var palmMesh = PartBuilder.Cached("hand_palm", () =>
            {
                var rings = new List<Ring>
                {
                    new Ring(0f, 0.024f, 0.012f),        // wrist
                    new Ring(0.012f, 0.032f, 0.0135f),   // wrist flare
                    new Ring(0.045f, 0.039f, 0.0135f),   // widest
                    new Ring(0.075f, 0.041f, 0.012f),    // knuckle line
                    new Ring(0.090f, 0.036f, 0.0095f),   // finger base
                    new Ring(0.096f, 0.020f, 0.006f)     // finger-root cap
                };
                // Rotating +90 degrees about X carries the ring heights 0 to 0.096 onto +Z, which
                // ends the palm near the finger roots at z 0.078 to 0.088.
                return Loft.Transform(Loft.Build(rings, 18, 1f, 1f, true, true, "Palm"),
                    Matrix4x4.Rotate(Quaternion.Euler(90f, 0f, 0f)));
            });
            PartBuilder.Mesh(transform, "Palm", palmMesh, skin, Vector3.zero);
            PartBuilder.Ell(transform, "ThumbPad", skin, new Vector3(0.018f * side, -0.004f, 0.030f),
                0.016f, 0.013f, 0.024f, new Vector3(0f, -20f * side, 0f));

            // Three-segment finger chains.
            segments = new Transform[5, 3];
            for (int f = 0; f < 4; f++)
            {
                // Each finger root is placed on the palm at its mirrored x. Segment pivots are
                // then chained under it.
                var root = PartBuilder.Pivot(transform, "Finger" + f, new Vector3(FingerX[f] * side, 0.001f, FingerZ[f]));
                PartBuilder.Ell(root, "Knuckle", skinDark, new Vector3(0f, 0.002f, -0.002f),
                    FingerRadius[f] * 0.98f, FingerRadius[f] * 0.62f, FingerRadius[f] * 0.95f);
                float rBase = FingerRadius[f];
                for (int j = 0; j < 3; j++)
                {
                    float len = FingerLen[f, j];
                    // Radius tapers by 0.92 per segment and by 0.80 at the tip. For the index
                    // finger that gives 0.0088, 0.0081, 0.0074 and a 0.0060 tip.
                    float rEnd = rBase * (j == 2 ? 0.80f : 0.92f);
                    var seg = PartBuilder.Pivot(root, "Seg" + j,
                        j == 0 ? Vector3.zero : new Vector3(0f, 0f, FingerLen[f, j - 1]));
                    PartBuilder.Mesh(seg, "Bone", Segment(len, rBase, rEnd), skin, Vector3.zero);
                    if (j == 2)
                        PartBuilder.Ell(seg, "Nail", skinLight, new Vector3(0f, rEnd * 0.72f, len * 0.68f),
                            rEnd * 0.72f, rEnd * 0.22f, len * 0.30f, new Vector3(-6f, 0f, 0f));
                    segments[f, j] = seg;
                    // Later segments and the next radius build on this one, which makes the chain
                    // and continuous taper.
                    root = seg;
                    rBase = rEnd;
                }
            }

            // Thumb: 3 segments.
            var thumb = PartBuilder.Pivot(transform, "Thumb", new Vector3(0.026f * side, -0.006f, 0.022f));
            thumbBase = thumb;
            var thumbLens = new float[] { 0.030f, 0.026f, 0.022f };
            float rB = 0.0105f;
            for (int j = 0; j < 3; j++)
            {
                // The thumb tapers 0.9 per segment: 0.0105, 0.0095, 0.0085, ending at 0.0077.
                float rE = rB * 0.9f;
                var seg = PartBuilder.Pivot(thumb, "Seg" + j, j == 0 ? Vector3.zero : new Vector3(0f, 0f, thumbLens[j - 1]));
                PartBuilder.Mesh(seg, "Bone", Segment(thumbLens[j], rB, rE), skin, Vector3.zero);
                if (j == 2)
                    PartBuilder.Ell(seg, "Nail", skinLight, new Vector3(0f, rE * 0.7f, thumbLens[j] * 0.65f),
                        rE * 0.72f, rE * 0.22f, thumbLens[j] * 0.32f, new Vector3(-6f, 0f, 0f));
                segments[4, j] = seg;
                thumb = seg;
                rB = rE;
            }

            if (withForearm)
            {
                var fore = PartBuilder.Cached("hand_fore", () =>
                    Loft.Transform(Loft.Limb(0.26f, 0.031f, 0.026f, 0.85f, 16, 0f), Matrix4x4.Rotate(Quaternion.Euler(90f, 0f, 0f))));
                PartBuilder.Mesh(transform, "Forearm", fore, skin, new Vector3(0, 0.001f, 0.006f));
                // Sleeve over the forearm, set back toward the elbow.
                var sleeveMesh = PartBuilder.Cached("hand_sleeve", () =>
                    Loft.Transform(Loft.Limb(0.30f, 0.046f, 0.040f, 0.9f, 18, 0f), Matrix4x4.Rotate(Quaternion.Euler(90f, 0f, 0f))));
                PartBuilder.Mesh(transform, "Sleeve", sleeveMesh, AvatarMaterials.Get(sleeveColor, 0.12f),
                    new Vector3(0f, 0.002f, -0.06f));
            }

            // An instant pose copies the targets straight into the current angles and applies
            // them, so the new hand does not ease in from all-zero rotations.
            SetPose(HandPose.Relaxed, true);
        }

        /// <summary>Sets the cast-shadow mode of every renderer in the hand.</summary>
        public void SetShadowMode(UnityEngine.Rendering.ShadowCastingMode mode)
        {
            // Passing true includes renderers on inactive children as well.
            var all = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < all.Length; i++) all[i].shadowCastingMode = mode;
        }

        #endregion

        #region Pose targets

        // Shared scratch buffers so Blend does not allocate.
        private static readonly float[,] tmpA = new float[5, 3];
        /// <summary>
        /// These static buffers are shared by every HandModel and overwritten on each Blend call,
        /// which reads them before returning.
        /// </summary>
        private static readonly float[,] tmpB = new float[5, 3];
        private static readonly float[] tmpSa = new float[5];
        private static readonly float[] tmpSb = new float[5];

        /// <summary>
        /// Writes curl for all five rows, spread for fingers 0 to 3 only, and a thumb base Euler.
        /// Any pose without its own case gets the Relaxed values.
        /// </summary>
        private static void Preset(HandPose pose, float[,] c, float[] sp, out Vector3 thumb)
        {
            switch (pose)
            {
                case HandPose.HoldJoint:
                    // Index and middle stay nearly straight while ring and pinky curl deeply.
                    Set(c, 0, 18f, 16f, 8f); Set(c, 1, 22f, 18f, 10f); Set(c, 2, 58f, 70f, 40f); Set(c, 3, 64f, 75f, 42f);
                    sp[0] = 10f; sp[1] = -3f; sp[2] = -6f; sp[3] = -10f;
                    thumb = new Vector3(20f, -30f, 25f); Set(c, 4, 10f, 18f, 12f);
                    break;
                case HandPose.Pinch:
                    Set(c, 0, 38f, 42f, 22f); Set(c, 1, 50f, 60f, 35f); Set(c, 2, 62f, 72f, 40f); Set(c, 3, 68f, 78f, 42f);
                    sp[0] = 4f; sp[1] = 0f; sp[2] = -4f; sp[3] = -8f;
                    thumb = new Vector3(30f, -55f, 40f); Set(c, 4, 22f, 26f, 20f);
                    break;
                case HandPose.Grip:
                    // All fingers curl steeply, from 70 to 84 degrees, with almost no spread.
                    Set(c, 0, 70f, 80f, 45f); Set(c, 1, 74f, 82f, 46f); Set(c, 2, 76f, 84f, 46f); Set(c, 3, 78f, 84f, 46f);
                    sp[0] = 2f; sp[1] = 0f; sp[2] = -2f; sp[3] = -4f;
                    thumb = new Vector3(25f, -40f, 30f); Set(c, 4, 25f, 30f, 20f);
                    break;
                case HandPose.Flat:
                    Set(c, 0, 4f, 4f, 2f); Set(c, 1, 4f, 4f, 2f); Set(c, 2, 5f, 5f, 3f); Set(c, 3, 6f, 5f, 3f);
                    sp[0] = 5f; sp[1] = 0f; sp[2] = -5f; sp[3] = -10f;
                    thumb = new Vector3(8f, -30f, 10f); Set(c, 4, 5f, 8f, 6f);
                    break;
                case HandPose.OpenSmall:
                    // Just let go: the fingers open a little past Relaxed, short of Flat.
                    Set(c, 0, 8f, 10f, 6f); Set(c, 1, 10f, 12f, 7f); Set(c, 2, 13f, 15f, 8f); Set(c, 3, 15f, 17f, 9f);
                    sp[0] = 6f; sp[1] = 0f; sp[2] = -5f; sp[3] = -10f;
                    thumb = new Vector3(10f, -32f, 14f); Set(c, 4, 7f, 12f, 9f);
                    break;
                default: // Relaxed
                    Set(c, 0, 16f, 20f, 12f); Set(c, 1, 20f, 24f, 14f); Set(c, 2, 26f, 30f, 16f); Set(c, 3, 30f, 34f, 18f);
                    sp[0] = 6f; sp[1] = 0f; sp[2] = -5f; sp[3] = -10f;
                    thumb = new Vector3(14f, -32f, 18f); Set(c, 4, 10f, 16f, 12f);
                    break;
            }
        }

        private static void Set(float[,] c, int f, float a, float b, float d) { c[f, 0] = a; c[f, 1] = b; c[f, 2] = d; }

        /// <summary>Sets targets that the per-frame lerp approaches (no popping).</summary>
        public void SetPose(HandPose pose, bool instant = false) { Blend(pose, pose, 0f, instant); }

        /// <summary>Blends two presets (t=0 -> a, t=1 -> b).</summary>
        public void Blend(HandPose a, HandPose b, float t, bool instant = false)
        {
            // The two presets are expanded into separate scratch buffers, then interpolated per
            // value. SetPose passes the same pose twice with t 0, so it gets that preset exactly.
            Preset(a, tmpA, tmpSa, out var ta);
            Preset(b, tmpB, tmpSb, out var tb);
            for (int f = 0; f < 5; f++)
            {
                for (int j = 0; j < 3; j++)
                    targetCurl[f, j] = Mathf.Lerp(tmpA[f, j], tmpB[f, j], t);
                targetSpread[f] = Mathf.Lerp(tmpSa[f], tmpSb[f], t);
            }
            thumbTarget = Vector3.Lerp(ta, tb, t);
            // Without instant, only the targets change and LateUpdate eases toward them over the
            // next frames.
            if (instant)
            {
                // Array.Copy treats the two 5x3 arrays as 15 elements in row-major order, so this
                // copies every curl value.
                System.Array.Copy(targetCurl, curl, curl.Length);
                System.Array.Copy(targetSpread, spread, spread.Length);
                thumbNow = thumbTarget;
                ApplyPose();
            }
        }

        #endregion

        #region Runtime pose motion

        private void LateUpdate()
        {
            // Exponential smoothing that does not depend on frame rate. At 60 fps, k = 1 -
            // e^(-14/60) ≈ 0.208, leaving 79.2% of the gap each frame. At 30 fps, k ≈ 0.373,
            // leaving 62.7%, the same as two 60 fps frames (0.792² ≈ 0.627).
            float k = 1f - Mathf.Exp(-14f * Time.deltaTime);
            for (int f = 0; f < 5; f++)
            {
                for (int j = 0; j < 3; j++)
                    curl[f, j] = Mathf.Lerp(curl[f, j], targetCurl[f, j], k);
                spread[f] = Mathf.Lerp(spread[f], targetSpread[f], k);
            }
            thumbNow = Vector3.Lerp(thumbNow, thumbTarget, k);
            ApplyPose();
        }

        private void ApplyPose()
        {
            // Guards against running before Construct has created the chains.
            if (segments == null) return;
            for (int f = 0; f < 4; f++)
            {
                // Only the first finger segment takes spread, mirrored by side. The other two bend
                // about X only.
                segments[f, 0].localRotation = Quaternion.Euler(curl[f, 0], spread[f] * side, 0f);
                segments[f, 1].localRotation = Quaternion.Euler(curl[f, 1], 0f, 0f);
                segments[f, 2].localRotation = Quaternion.Euler(curl[f, 2], 0f, 0f);
            }
            // The thumb's base orientation comes from thumbNow on the Thumb pivot, with y and z
            // mirrored. Only the second and third thumb segments read curl.
            thumbBase.localRotation = Quaternion.Euler(thumbNow.x, thumbNow.y * side, thumbNow.z * side);
            segments[4, 1].localRotation = Quaternion.Euler(curl[4, 1], 0f, 0f);
            segments[4, 2].localRotation = Quaternion.Euler(curl[4, 2], 0f, 0f);
        }

        #endregion

        #region Query

        /// <summary>Fingertip world position (finger 0..4; 4 is the thumb).</summary>
        public Vector3 Fingertip(int finger)
        {
            // finger must be 0 to 4, or the array index throws. The thumb's 0.022 is the length of
            // its last segment.
            var s = segments[finger, 2];
            float len = finger == 4 ? 0.022f : FingerLen[finger, 2];
            // The tip is one last-segment length along that segment's local +Z, so it follows the
            // current pose.
            return s.TransformPoint(new Vector3(0f, 0f, len));
        }

        /// <summary>Local-space point in the gap between thumb and index finger (props grip there).</summary>
        public Vector3 JointGripLocal { get { return new Vector3(0.018f * side, 0f, 0.112f); } }

        #endregion
    }
}

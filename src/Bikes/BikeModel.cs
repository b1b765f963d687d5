/*
 * Builds a bicycle as a tree of Unity transforms under one generated root and then poses it from
 * three numbers. Build creates the frame, wheels, steering assembly, drivetrain and rack, and
 * returns the moving pieces in a BikeParts. Animate takes that BikeParts and rewrites local
 * rotations and pedal positions, so Build must run first. The front wheel, fork, bars, bell and
 * lamp are children of the steer pivot, so one yaw turns them together. Tube and Wheel are shared
 * helpers, and every coordinate passed to them is local to the transform they parent to.
 */
using UnityEngine;
using ValviRo.Avatar;

namespace ValviRo.Bikes
{
    /// <summary>Named handles the controller pedals and steers.</summary>
    public class BikeParts
    {
        /// <summary>
        /// root is the generated BikeModel transform. Animate writes to both wheels, the crank,
        /// both pedals and steer; bell and lampGlow are filled by Build but never moved here.
        /// </summary>
        public Transform root;
        public Transform wheelFront;
        public Transform wheelRear;
        public Transform crank;
        public Transform pedalLeft;
        public Transform pedalRight;
        public Transform steer;
        public Transform bell;
        public Transform lampGlow;
    }

    /// <summary>
    /// Procedural bicycle built from tubes, tori and primitives in named
    /// pivots under one generated root.
    ///
    /// Modelled side-on in rider-local space facing +z: bottom bracket at
    /// height 0.30, rear axle behind it, front axle ahead, grips above the
    /// steer pivot. Frame colour is passed in by the caller.
    /// </summary>
    public static class BikeModel
    {
        /// <summary>
        /// The tyre's outer edge sits at this radius. It equals the 0.35 axle height in RearAxle
        /// and FrontAxle, so both tyres touch y = 0.
        /// </summary>
        public const float WheelRadius = 0.35f;
        public const float CrankLength = 0.17f;
        /// <summary>
        /// Pedal centres sit this far from the centre line, beyond the crank arms at x = ±0.075, so
        /// a 0.07-wide pedal spans 0.08 to 0.15 and clears its arm.
        /// </summary>
        public const float PedalSpread = 0.115f;
        public const float SaddleTop = 0.9f;
        public const float SaddleZ = -0.22f;

        /// <summary>
        /// These are model-space anchors, local to the generated root. SteerPivot is subtracted
        /// from FrontAxle and the grips to get coordinates under the steer transform.
        /// </summary>
        public static readonly Vector3 BottomBracket = new Vector3(0f, 0.30f, -0.08f);
        public static readonly Vector3 RearAxle = new Vector3(0f, 0.35f, -0.52f);
        public static readonly Vector3 FrontAxle = new Vector3(0f, 0.35f, 0.52f);
        public static readonly Vector3 SteerPivot = new Vector3(0f, 0.80f, 0.38f);
        public static readonly Vector3 GripLeft = new Vector3(-0.27f, 1.02f, 0.32f);
        public static readonly Vector3 GripRight = new Vector3(0.27f, 1.02f, 0.32f);

        /// <summary>The 8 frame colours.</summary>
        public static readonly Color[] FramePalette =
        {
            new Color(0.82f, 0.18f, 0.16f),
            new Color(0.13f, 0.50f, 0.75f),
            new Color(0.95f, 0.72f, 0.15f),
            new Color(0.20f, 0.62f, 0.40f),
            new Color(0.90f, 0.45f, 0.62f),
            new Color(0.30f, 0.30f, 0.34f),
            new Color(0.95f, 0.50f, 0.15f),
            new Color(0.50f, 0.35f, 0.75f),
        };

        /// <summary>
        /// Each call makes a new root under parent and returns fresh handles. The caller's colour
        /// is used only for the frame tubes.
        /// </summary>
        public static BikeParts Build(Transform parent, Color frame)
        {
            var parts = new BikeParts();
            var root = new GameObject("BikeModel").transform;
            // Passing false keeps the new root's identity local pose, so the bike sits at the
            // parent's origin and faces along its +z.
            root.SetParent(parent, false);
            parts.root = root;

            var mFrame = AvatarMaterials.Get(frame, 0.55f);
            var mTyre = AvatarMaterials.Get(new Color(0.08f, 0.08f, 0.09f), 0.12f);
            var mMetal = AvatarMaterials.Metal(new Color(0.78f, 0.79f, 0.82f), 0.7f, 0.55f);
            var mSeat = AvatarMaterials.Get(new Color(0.24f, 0.15f, 0.10f), 0.30f);
            var mRubber = AvatarMaterials.Get(new Color(0.05f, 0.05f, 0.06f), 0.08f);

            // ── frame ──
            var seatTubeTop = new Vector3(0f, 0.80f, -0.235f);
            var headTubeTop = new Vector3(0f, 0.86f, 0.36f);
            var headTubeBottom = new Vector3(0f, 0.74f, 0.40f);
            Tube(root, BottomBracket, seatTubeTop, 0.016f, mFrame);
            Tube(root, seatTubeTop, headTubeTop, 0.015f, mFrame);
            Tube(root, BottomBracket, headTubeBottom, 0.019f, mFrame);
            Tube(root, headTubeBottom, headTubeTop + new Vector3(0f, 0.03f, -0.01f), 0.020f, mFrame);
            // side takes only -1 and 1, mirroring a chainstay and a seatstay to each side. They
            // meet the rear axle at x = ±0.055, outside the hub, which spans ±0.035.
            for (int side = -1; side <= 1; side += 2)
            {
                Tube(root, BottomBracket + new Vector3(side * 0.03f, 0f, 0f),
                    RearAxle + new Vector3(side * 0.055f, 0f, 0f), 0.011f, mFrame);
                Tube(root, seatTubeTop + new Vector3(side * 0.02f, 0f, 0f),
                    RearAxle + new Vector3(side * 0.055f, 0f, 0f), 0.009f, mFrame);
            }

            var saddle = new Vector3(0f, SaddleTop - 0.025f, SaddleZ);
            Tube(root, seatTubeTop, saddle + new Vector3(0f, 0.005f, -0.005f), 0.012f, mMetal);
            PartBuilder.Ell(root, "Saddle", mSeat,
                saddle + new Vector3(0f, 0.012f, 0f), 0.075f, 0.025f, 0.14f);

            // ── wheels: tyre + rim tori, hub and round spokes ──
            parts.wheelRear = Wheel(root, "WheelRear", RearAxle, mRubber, mMetal);
            parts.steer = PartBuilder.Pivot(root, "Steer", SteerPivot);
            // The axle is given relative to SteerPivot as (0, -0.45, 0.14), which puts the front
            // wheel back at FrontAxle in model space while letting it yaw with the steer pivot.
            parts.wheelFront = Wheel(parts.steer, "WheelFront", FrontAxle - SteerPivot, mRubber, mMetal);

            var frontAxleLocal = FrontAxle - SteerPivot;
            for (int side = -1; side <= 1; side += 2)
            {
                Tube(parts.steer, new Vector3(side * 0.045f, 0f, 0f),
                    frontAxleLocal + new Vector3(side * 0.045f, 0f, 0f), 0.011f, mMetal);
            }
            // The stem rises from just above the pivot to bar height, leaning back 0.05 toward the
            // rider.
            Tube(parts.steer, new Vector3(0f, 0.06f, 0f), new Vector3(0f, 0.20f, -0.05f), 0.014f, mMetal);
            var gripCenter = new Vector3(0f, 0.21f, -0.055f);
            // GripLeft minus SteerPivot is (-0.27, 0.22, -0.06), only 0.01 above and 0.005 behind
            // the bar end at (-0.27, 0.21, -0.055). Each grip is therefore a short rubber stub
            // whose tip lands exactly on GripLeft or GripRight when steer is zero.
            var leftLocal = GripLeft - SteerPivot;
            var rightLocal = GripRight - SteerPivot;
            Tube(parts.steer, new Vector3(leftLocal.x, gripCenter.y, gripCenter.z),
                new Vector3(rightLocal.x, gripCenter.y, gripCenter.z), 0.011f, mMetal);
            Tube(parts.steer, new Vector3(leftLocal.x, gripCenter.y, gripCenter.z), leftLocal, 0.013f, mTyre);
            Tube(parts.steer, new Vector3(rightLocal.x, gripCenter.y, gripCenter.z), rightLocal, 0.013f, mTyre);

            // bell + headlamp ride the steer pivot so both turn with the wheel
            parts.bell = PartBuilder.Prim(PrimitiveType.Sphere, parts.steer, "Bell", mMetal,
                new Vector3(0.10f, 0.235f, gripCenter.z),
                new Vector3(0.04f, 0.028f, 0.04f));
            var mLampGlow = AvatarMaterials.Emissive(new Color(1.0f, 0.92f, 0.60f), 1.2f);
            parts.lampGlow = PartBuilder.Prim(PrimitiveType.Sphere, parts.steer, "Lamp", mLampGlow,
                new Vector3(0f, 0.14f, 0.10f),
                new Vector3(0.055f, 0.055f, 0.045f));

            // ── drivetrain ──
            parts.crank = PartBuilder.Pivot(root, "Crank", BottomBracket);
            // Rotated 90° about z so the disc faces sideways. On Unity's cylinder, which is 1 wide
            // and 2 tall, this scale makes it 0.17 across and 0.008 thick.
            PartBuilder.Prim(PrimitiveType.Cylinder, parts.crank, "Chainring", mMetal,
                new Vector3(0.06f, 0f, 0f), new Vector3(CrankLength, 0.004f, CrankLength),
                new Vector3(0f, 0f, 90f));
            for (int side = -1; side <= 1; side += 2)
            {
                // The arm ends at -side * CrankLength, so the right arm hangs down and the left
                // points up, matching PedalPosition at crank angle 0.
                Tube(parts.crank, new Vector3(side * 0.075f, 0f, 0f),
                    new Vector3(side * 0.075f, -side * CrankLength, 0f), 0.011f, mMetal);
            }
            // Pedals are children of root, not of the crank, so they never tilt with it and
            // Animate moves them by position alone. These start points equal PedalPosition(-1, 0)
            // and PedalPosition(1, 0).
            parts.pedalLeft = PartBuilder.Prim(PrimitiveType.Cube, root, "PedalL", mTyre,
                BottomBracket + new Vector3(-PedalSpread, CrankLength, 0f),
                new Vector3(0.07f, 0.020f, 0.11f));
            parts.pedalRight = PartBuilder.Prim(PrimitiveType.Cube, root, "PedalR", mTyre,
                BottomBracket + new Vector3(PedalSpread, -CrankLength, 0f),
                new Vector3(0.07f, 0.020f, 0.11f));

            // ── rear rack ──
            Tube(root, new Vector3(-0.06f, 0.60f, -0.62f), new Vector3(-0.06f, 0.62f, -0.20f), 0.007f, mMetal);
            Tube(root, new Vector3(0.06f, 0.60f, -0.62f), new Vector3(0.06f, 0.62f, -0.20f), 0.007f, mMetal);
            // The plate at y 0.625 sits on both rails, which rise from 0.60 to 0.62 over z = -0.62
            // to -0.20. Its 0.16 width covers their x = ±0.06 spacing.
            PartBuilder.Prim(PrimitiveType.Cube, root, "RackTop", mMetal,
                new Vector3(0f, 0.625f, -0.45f), new Vector3(0.16f, 0.012f, 0.42f));

            return parts;
        }

        /// <summary>Roll and steer from the given values: wheel spin in
        /// degrees, crank angle in radians, steering in degrees.</summary>
        public static void Animate(BikeParts parts, float wheelDegrees, float crankRadians, float steerDegrees)
        {
            // Only a null bundle is caught here. The fields inside are dereferenced without
            // checks, so the bundle must come from Build.
            if (parts == null) return;
            // Both wheels get the same angle about their x axle, so they spin in step whatever the
            // steering.
            parts.wheelRear.localRotation = Quaternion.Euler(wheelDegrees, 0f, 0f);
            parts.steer.localRotation = Quaternion.Euler(0f, steerDegrees, 0f);
            parts.wheelFront.localRotation = Quaternion.Euler(wheelDegrees, 0f, 0f);
            // The angle is negated so the arms follow the pedals. Rotating the right arm's (0, -1,
            // 0) by -θ about x gives (0, -cosθ, sinθ), the same shape as PedalPosition, so at θ =
            // π/2 the right arm points forward along +z.
            parts.crank.localRotation = Quaternion.Euler(-(crankRadians * Mathf.Rad2Deg), 0f, 0f);
            parts.pedalRight.localPosition = PedalPosition(1, crankRadians);
            parts.pedalLeft.localPosition = PedalPosition(-1, crankRadians);
        }

        /// <summary>One pedal on its crank orbit.</summary>
        public static Vector3 PedalPosition(int side, float crankRadians)
        {
            // The left pedal runs half a turn from the right. At crank 0 the right pedal is at the
            // bottom (y -0.17) and the left at the top (+0.17). At π/2 the right is forward (z
            // +0.17) and the left back (z -0.17).
            float a = side > 0 ? crankRadians : crankRadians + Mathf.PI;
            return BottomBracket + new Vector3(side * PedalSpread,
                -CrankLength * Mathf.Cos(a), CrankLength * Mathf.Sin(a));
        }

        private static Transform Wheel(Transform parent, string name, Vector3 axle,
            Material tyre, Material metal)
        {
            // A ring radius of WheelRadius - 0.035 plus the 0.035 tube puts the tyre's outer edge
            // at WheelRadius. Both meshes come from PartBuilder.Cached under fixed keys.
            var wheel = PartBuilder.Pivot(parent, name, axle);
            // wheel plane is x; torus rings lie in XZ, so lay the plane up
            var tyreMesh = PartBuilder.Cached("bike_tyre",
                () => Loft.Torus(WheelRadius - 0.035f, 0.035f, 1f, 30, 8));
            // The rim's 0.29 ring radius lies inside the tyre tube, whose inner edge is at 0.28,
            // so the rim shows seated in the tyre.
            var rimMesh = PartBuilder.Cached("bike_rim",
                () => Loft.Torus(WheelRadius - 0.06f, 0.008f, 1f, 30, 6));
            PartBuilder.Mesh(wheel, "Tyre", tyreMesh, tyre, Vector3.zero,
                rotation: new Vector3(0f, 0f, 90f));
            PartBuilder.Mesh(wheel, "Rim", rimMesh, metal, Vector3.zero,
                rotation: new Vector3(0f, 0f, 90f));
            // hub: a little metal cylinder across the axle with four spokes
            PartBuilder.Prim(PrimitiveType.Cylinder, wheel, "Hub", metal, Vector3.zero,
                scale: new Vector3(0.05f, 0.035f, 0.05f),
                rotation: new Vector3(0f, 0f, 90f));
            // Each cylinder spans a full diameter, so its y scale is half of 0.57. That stops
            // 0.005 short of the rim on each side of its 0.58 diameter.
            float spoke = 0.57f;
            // Four cylinders at 0°, 45°, 90° and 135° about the axle give eight spoke ends spaced
            // 45° apart.
            for (int i = 0; i < 4; i++)
            {
                PartBuilder.Prim(PrimitiveType.Cylinder, wheel, "Spoke", metal, Vector3.zero,
                    scale: new Vector3(0.006f, spoke * 0.5f, 0.006f),
                    rotation: new Vector3(i * 45f, 0f, 0f));
            }
            return wheel;
        }

        private static void Tube(Transform parent, Vector3 a, Vector3 b, float radius, Material mat)
        {
            var dir = b - a;
            float len = dir.magnitude;
            // Skips a degenerate tube, so the divide below and FromToRotation never receive a zero
            // vector when both ends coincide.
            if (len < 0.0001f) return;
            // The tube is centred at the midpoint. Unity's cylinder is 2 units tall and 1 wide, so
            // a y scale of len/2 gives the full span and an x/z scale of 2·radius gives the
            // diameter.
            var t = PartBuilder.Prim(PrimitiveType.Cylinder, parent, "Tube", mat, (a + b) * 0.5f,
                new Vector3(radius * 2f, len * 0.5f, radius * 2f));
            // Turns the cylinder's +y axis onto the tube direction in parent-local space.
            t.localRotation = Quaternion.FromToRotation(Vector3.up, dir / len);
        }
    }
}

using UnityEngine;

namespace ValviRo.Avatar
{
    /// <summary>
    /// The face half of the rig: eyes, brows, nose and lips, placed on the head's front surface in
    /// head-local units like the rest of AvatarParts.
    /// </summary>
    public partial class AvatarRig
    {
        /// <summary>
        /// Eye pivots sit on the eye centres at unit scale, because blinking and the stoned droop
        /// rescale them; the whites go into eyeWhites so SetStoned can redden them. Mouth faces +Z
        /// out of the face, so smoke leaves it forward and the joint and bong aim at it.
        /// </summary>
        private void BuildFace(AvatarLook look, Material skin)
        {
            var white = AvatarMaterials.Get(new Color(0.97f, 0.97f, 0.95f), 0.45f);
            var iris = AvatarMaterials.Get(new Color(0.18f, 0.12f, 0.08f), 0.6f);
            var brow = AvatarMaterials.Get(look.hairColor * 0.85f, 0.2f);
            var lips = AvatarMaterials.Get(Color.Lerp(look.skin, new Color(0.62f, 0.28f, 0.26f), 0.55f), 0.35f);

            eyes = new Transform[2];
            for (int i = 0; i < 2; i++)
            {
                float x = i == 0 ? -0.036f : 0.036f;
                // Just behind the glasses' lenses (±0.038, 0.020, 0.093), so shades cover them.
                Transform eye = PartBuilder.Pivot(HeadPivot, i == 0 ? "EyeL" : "EyeR", new Vector3(x, 0.020f, 0.090f));
                eyes[i] = eye;
                Transform whiteOfEye = PartBuilder.Ell(eye, "White", white, Vector3.zero, 0.016f, 0.011f, 0.009f);
                eyeWhites.Add(whiteOfEye.GetComponent<Renderer>());
                PartBuilder.Ell(eye, "Pupil", iris, new Vector3(0f, 0f, 0.0085f), 0.0075f, 0.0075f, 0.002f);
                // The outer end of each brow tilts down a little.
                PartBuilder.Ell(HeadPivot, i == 0 ? "BrowL" : "BrowR", brow, new Vector3(x, 0.046f, 0.095f),
                    0.018f, 0.004f, 0.005f, new Vector3(0f, 0f, i == 0 ? 8f : -8f));
            }

            PartBuilder.Ell(HeadPivot, "Nose", skin, new Vector3(0f, -0.012f, 0.099f), 0.011f, 0.016f, 0.012f);

            Mouth = PartBuilder.Pivot(HeadPivot, "Mouth", new Vector3(0f, -0.052f, 0.092f));
            // Talking and exhaling scale this pivot, so it starts at one with the lips inside.
            mouthMesh = PartBuilder.Pivot(Mouth, "MouthShape", Vector3.zero);
            PartBuilder.Ell(mouthMesh, "Lips", lips, Vector3.zero, 0.020f, 0.005f, 0.006f);
        }
    }
}

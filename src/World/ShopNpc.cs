using UnityEngine;
using ValviRo.Avatar;
using ValviRo.Interaction;

namespace ValviRo.World
{
    /// <summary>
    /// A staffer in the shop. A person at the counter or on the till is the cheapest atmosphere
    /// available.
    ///
    /// They are the full rigged character, not a re-skinned stand-in. They turn to face the player
    /// when the player comes near, and wave now and then.
    /// </summary>
    public class ShopNpc : MonoBehaviour
    {
        [SerializeField] private int preset = 3;
        [SerializeField] private string outfit = "outfit_default";
        [SerializeField] private string hair = "hair_default";
        [SerializeField] private string hat = "hat_default";
        [SerializeField] private string glasses = "glasses_default";
        [SerializeField] private string neck = "neck_default";
        [SerializeField] private float greetRadius = 6f;

        private AvatarRig rig;
        private Transform body;
        private float baseYaw;
        private float nextWave;

        private void Start()
        {
            // Rest heading the staffer turns back to once the player leaves.
            baseYaw = transform.eulerAngles.y;

            var look = CosmeticDatabase.Apply(AvatarPresets.Get(preset), outfit, hair, hat, glasses, neck);
            rig = AvatarRig.Build(transform, look);
            // The rig is straightened to the root, so turning the root turns the character.
            rig.transform.localRotation = Quaternion.identity;

            // The first wave is staggered so several staff do not wave together.
            nextWave = Time.time + Random.Range(1f, 4f);
        }

        private void Update()
        {
            if (rig == null) return;

            float targetYaw = baseYaw;
            var player = PlayerInteractor.Local;
            if (player != null)
            {
                var toPlayer = player.transform.position - transform.position;
                toPlayer.y = 0;
                float distance = toPlayer.magnitude;
                // Within 0.1 there is no clear direction, so the staffer holds its current
                // heading.
                if (distance < greetRadius && distance > 0.1f)
                {
                    targetYaw = Mathf.Atan2(toPlayer.x, toPlayer.z) * Mathf.Rad2Deg;

                    // A wave when the player walks up, but not more than once every ten seconds.
                    if (Time.time >= nextWave && distance < greetRadius - 1.5f)
                    {
                        rig.PlayEmote(AvatarRig.EmoteWave);
                        nextWave = Time.time + 10f;
                    }
                }
            }

            // Eases toward the target heading at a rate that does not depend on the frame rate.
            float yaw = Mathf.LerpAngle(transform.eulerAngles.y, targetYaw, 1f - Mathf.Exp(-4f * Time.deltaTime));
            transform.rotation = Quaternion.Euler(0, yaw, 0);
        }
    }
}

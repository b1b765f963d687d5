/*
 * Turns a bought shop item into its immediate effect by switching on its kind: Food and Treat
 * report to the local PlayerHighEffect, Drink and Coffee play a sound, and Treat or Coffee may
 * start a timed coroutine on the local PlayerController. The coroutines run on one hidden host
 * object that is created on first use. The effects are a chance of a brief camera shake or a
 * temporary speed boost.
 */
using UnityEngine;
using ValviRo.Economy;
using ValviRo.Interaction;
using ValviRo.Player;

namespace ValviRo.Effects
{
    /// <summary>
    /// Applies the effects of non-smoking consumables: food that curbs the
    /// munchies, an occasional brain freeze from treats, and coffee
    /// that buzzes the player for a little while.
    /// </summary>
    public class PlayerConsumables : MonoBehaviour
    {
        static PlayerConsumables instance;

        /// <summary>
        /// Created on first access and never destroyed here, so coroutines started through it keep
        /// running after the caller goes away.
        /// </summary>
        static PlayerConsumables Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new GameObject("PlayerConsumables").AddComponent<PlayerConsumables>();
                }
                return instance;
            }
        }

        /// <summary>Called by the local player when a shop item is bought for consuming.</summary>
        public static void Consume(ShopItem item)
        {
            // Both timed effects are skipped when there is no local interactor or it has no
            // PlayerController, but the notices still show.
            PlayerController player = PlayerInteractor.Local != null
                ? PlayerInteractor.Local.GetComponent<PlayerController>()
                : null;

            switch (item.kind)
            {
                case ConsumableKind.Food:
                    PlayerHighEffect.Local?.OnAte();
                    HudNotice.Show("You wolf down the " + item.name.ToLowerInvariant() + ".");
                    break;

                case ConsumableKind.Treat:
                    PlayerHighEffect.Local?.OnAte();
                    // About 18% of treats cause a brain freeze, and only when there is a
                    // controller to shake.
                    if (player != null && Random.value < 0.18f)
                    {
                        HudNotice.Show("Brain freeze!! Owww...");
                        Instance.StartCoroutine(Instance.BrainFreeze(player));
                    }
                    else
                    {
                        HudNotice.Show("Sweet. The " + item.name.ToLowerInvariant() + " is perfect.");
                    }
                    break;

                case ConsumableKind.Drink:
                    ValviRo.Audio.GameAudio.Play("pop", 0.7f, 1f);
                    HudNotice.Show("Ahh, refreshing. (" + item.name + ")");
                    break;

                case ConsumableKind.Coffee:
                    ValviRo.Audio.GameAudio.Play("pop", 0.7f, 1f);
                    HudNotice.Show("Buzzing! You feel faster for a while.");
                    if (player != null)
                        Instance.StartCoroutine(Instance.Buzz(player, 55f));
                    break;
            }
        }

        System.Collections.IEnumerator Buzz(PlayerController c, float seconds)
        {
            c.SetSpeedBoost(1.3f);
            float end = Time.time + seconds;
            // The loop also ends early if the controller is destroyed, so the reset below is not
            // applied to a missing object.
            while (Time.time < end && c != null)
                yield return null;
            if (c != null)
                c.SetSpeedBoost(1f);
            // Shown even if the controller was destroyed and no reset happened.
            HudNotice.Show("The buzz wears off.");
        }

        System.Collections.IEnumerator BrainFreeze(PlayerController c)
        {
            float end = Time.time + 2.2f;
            while (Time.time < end && c != null)
            {
                // The fade factor falls linearly from 1 to 0 over 2.2 seconds. At 1.1 seconds the
                // roll swings at half its full 4 amplitude.
                float a = (end - Time.time) / 2.2f;
                c.SetCameraRoll(Mathf.Sin(Time.time * 28f) * 4f * a);
                yield return null;
            }
            if (c != null)
                c.SetCameraRoll(0f);
        }
    }
}

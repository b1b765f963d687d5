/*
 * Lets a player skip the night from a bed, but only while the sun elevation reads below 6. The
 * client checks the time itself and either shows a "not tired" notice or sends CmdSleep. The
 * server checks the sender's reach, asks SleepClock to skip to morning, counts a night slept only
 * when that call reports a skip, and answers the caller through TargetSleep. The client then fades
 * the screen, sobers the player and shows a message that depends on the outcome.
 */
using Mirror;
using UnityEngine;
using ValviRo.Effects;
using ValviRo.Audio;
using ValviRo.Player;
using ValviRo.UI;
using ValviRo.World;

namespace ValviRo.Interaction
{
    /// <summary>
    /// A bunk. Sleep until morning and sober up. You can only do it after dusk -
    /// otherwise it's "too bright to sleep".
    /// </summary>
    public class Bed : NetworkBehaviour, IInteractable
    {
        public string InteractPrompt => CanSleepNow ? "[E] Sleep until morning" : "It's too bright to sleep (come back after sunset)";

        /// <summary>
        /// The prompt text and the gate in OnInteractEnter both read this, so they always agree
        /// with each other.
        /// </summary>
        private static bool CanSleepNow => DayNightCycle.SunElevation < 6f;

        /// <summary>
        /// Returns false while a screen fade runs, so the bed is not usable mid-transition.
        /// </summary>
        public bool CanInteract(PlayerInteractor interactor) => !ScreenFade.IsRunning;

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            if (!CanSleepNow)
            {
                HudNotice.Show("You're not tired yet. Try again after sunset.");
                return;
            }
            CmdSleep();
        }

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }

        // ---- server ----

        [Command(requiresAuthority = false)]
        private void CmdSleep(NetworkConnectionToClient sender = null)
        {
            if (!ServerReach.Near(sender, transform.position, ServerReach.Default)) return;

            if (SleepClock.Instance == null) return;
            // False here does not end the request: the sender still gets a fade and sobers up,
            // with a message saying someone else slept.
            bool skipped = SleepClock.Instance.ServerSkipToMorning();
            if (skipped)
            {
                // stat: nights slept
                sender.identity.GetComponent<Economy.PlayerStats>()?.ServerAdd(Economy.StatKey.NightsSlept, 1);
                TargetSleep(sender, true);
            }
            else
            {
                TargetSleep(sender, false);
            }
        }

        [TargetRpc]
        private void TargetSleep(NetworkConnectionToClient target, bool skipped)
        {
            GameAudio.Play("door", 0.5f, 1f);
            // Sobering and the notice run inside the fade callback, so they happen while the
            // screen is covered.
            ScreenFade.Transition(() =>
            {
                PlayerHighEffect.Local?.Sober();
                HudNotice.Show(skipped ? "You sleep like a log. Good morning!" : "Someone just slept - the sun's already coming up.");
            }, 0.7f);
        }
    }
}

/*
 * Shows a short getting-started hint at the top-left, chosen from the local player's stats,
 * inventory and earnings, and hides it for good once the player has smoked or taken a bong hit.
 * Update polls every 0.4 seconds and builds the label through UiFactory on first use. It touches
 * the label only when the text changes, while Current picks the step.
 */
using UnityEngine;
using UnityEngine.UI;
using ValviRo.Economy;
using ValviRo.Interaction;
using ValviRo.Player;

namespace ValviRo.UI
{
    /// <summary>
    /// The game is deliberately aimless, so the first ten minutes have to come from the tutorial.
    /// This is a short hint pinned to the top-left: cash first, then weed to roll with, then a
    /// pull. It disappears the moment the player has tried smoking.
    /// </summary>
    public class GoalHud : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (FindAnyObjectByType<GoalHud>() != null) return;
            new GameObject("GoalHud").AddComponent<GoalHud>();
        }

        private Text label;
        private string lastText = string.Empty;
        private float nextCheck;

        private void Update()
        {
            // Unscaled time keeps the poll running while the game is paused or slowed.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.4f;

            string text = PlayerInteractor.Local == null || UiFocus.IsOpen ? string.Empty : Current();
            // An empty result also equals the initial lastText, so no label is built until there
            // is a hint to show.
            if (text == lastText) return;
            lastText = text;

            if (string.IsNullOrEmpty(text))
            {
                if (label != null) label.gameObject.SetActive(false);
                return;
            }
            if (label == null)
            {
                // Built lazily on the overlay, anchored to the top-left corner, 22 px in and 150
                // px down, 560 by 90 px.
                label = UiFactory.MakeLabel(UiFactory.Overlay.transform, "", 24, TextAnchor.UpperLeft,
                    new Color(1f, 0.95f, 0.7f, 0.95f));
                label.supportRichText = true;
                UiFactory.Place(label.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(22f, -150f), new Vector2(560f, 90f));
                var shadow = label.gameObject.AddComponent<Shadow>();
                shadow.effectColor = new Color(0f, 0f, 0f, 0.7f);
                shadow.effectDistance = new Vector2(1.5f, -1.5f);
            }
            label.gameObject.SetActive(true);
            label.text = text;
        }

        private static string Current()
        {
            var stats = PlayerInteractor.Local.GetComponent<PlayerStats>();
            var inv = PlayerInteractor.Local.GetComponent<PlayerInventory>();
            var econ = PlayerInteractor.Local.GetComponent<PlayerEconomy>();
            // Missing components or no stats recorded yet give no hint, which hides the label.
            if (stats == null || inv == null || econ == null || stats.counts.Count == 0) return string.Empty;

            bool earned = stats.Get(StatKey.JobsDone) > 0 || econ.LifetimeEarned >= 20;
            // Having already rolled or puffed also counts as having smokes, so a player who has
            // used up their weed does not fall back to the buying step.
            bool hasSmokes = inv.GetTotalGrams() > 0.05f || inv.JointCount > 0
                             || stats.Get(StatKey.Puffs) > 0 || stats.Get(StatKey.JointsRolled) > 0;
            bool rolled = stats.Get(StatKey.JointsRolled) > 0 || stats.Get(StatKey.Puffs) > 0;
            bool smoked = stats.Get(StatKey.Puffs) > 0 || stats.Get(StatKey.BongHits) > 0;
            if (smoked) return string.Empty; // tried it once, the line has done its job

            string next;
            // Steps are tested in order. With 25 earned, no grams, no joints and no stats, earned
            // is true and hasSmokes is false, so the phone hint shows. A joint already in hand
            // skips the rolling step.
            if (!earned) next = "Earn some cash: walk into a job spot (the glowing markers around town) and work with [E].";
            else if (!hasSmokes) next = "Get some weed: open your phone with [Tab], pick a strain and text the dealer.";
            else if (!rolled && inv.JointCount == 0) next = "Roll a joint at a rolling tray (in your house or a portable one) with [E].";
            else next = "Light it up: press [H], then hold [H] to take a pull. [G] passes it on.";
            return "<b>Getting started</b>\n" + next;
        }
    }
}

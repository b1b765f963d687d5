/*
 * Relays rolling progress from callers to listeners through two static events: ProgressUpdated
 * carries a label and a fraction for the HUD's bottom bar, and StepUpdated carries step details.
 * Hide sends a null label and a null step so both listeners clear. Nothing happens when no one is
 * subscribed.
 */
using System;

namespace ValviRo.Player
{
    public static class RollingUI
    {
        public static event Action<string, float> ProgressUpdated;
        /// <summary>
        /// A null Step means the step display should hide.
        /// </summary>
        public static event Action<Step?> StepUpdated;

        public struct Step
        {
            public int index;
            public int count;
            public string title;
            public string instruction;
            public float progress;  // 0-1
            public string footer;
        }

        /// <summary>
        /// Raises only StepUpdated; the HUD's bottom bar is driven by Show instead.
        /// </summary>
        public static void ShowStep(int index, int count, string title, string instruction, float progress01, string footer = null)
            => StepUpdated?.Invoke(new Step { index = index, count = count, title = title, instruction = instruction, progress = progress01, footer = footer });

        // Subscribed by PlayerHud (bottom progress bar).
        public static void Show(string label, float progress01) => ProgressUpdated?.Invoke(label, progress01);
        public static void Hide()
        {
            ProgressUpdated?.Invoke(null, 0f);
            StepUpdated?.Invoke(null);
        }
    }
}

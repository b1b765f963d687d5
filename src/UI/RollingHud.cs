/*
 * Shows the steps of a roll as a panel near the bottom of the screen that cannot be clicked. A
 * RollingHud is created after the scene loads unless one already exists, and while enabled it
 * listens to RollingUI.StepUpdated. Each event builds the panel on first use, then rewrites the
 * title, instruction, footer and pip colours and sets a target for the bar. A null step marks the
 * panel hidden. Update animates toward that state using unscaled time: the fade, the bar chasing
 * its target, and the pop on the current pip.
 */
using UnityEngine;
using ValviRo.Player;

namespace ValviRo.UI
{
    /// <summary>
    /// Passive readout of a roll in progress. No focus, no buttons: the
    /// player's hands are busy with the joint, so the panel only shows.
    /// </summary>
    public class RollingHud : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            // A RollingHud already placed in the scene is kept, and no second one is added.
            if (FindAnyObjectByType<RollingHud>() != null) return;
            new GameObject("RollingHud").AddComponent<RollingHud>();
        }

        CanvasGroup group;
        RectTransform panel;
        UnityEngine.UI.Image[] pips;
        UnityEngine.UI.Text[] pipLabels;
        UnityEngine.UI.Text title, instruction, footer;
        UnityEngine.UI.Image fill;

        const int MaxSteps = 8;

        void OnEnable() { RollingUI.StepUpdated += OnStep; }
        void OnDisable() { RollingUI.StepUpdated -= OnStep; }

        void Build()
        {
            panel = UiFactory.NewRect("RollingHud", UiFactory.Overlay.transform);
            UiFactory.Place(panel, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 205f), new Vector2(760f, 196f));
            // The CanvasGroup carries the fade. Raycasts and interaction are off, so the panel
            // never takes clicks from the game.
            group = panel.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.blocksRaycasts = false;
            group.interactable = false;
            panel.gameObject.AddComponent<UnityEngine.UI.Image>().color = new Color(0.06f, 0.08f, 0.09f, 0.72f);

            // ---- step pips: the recipe, with the full steps labelled -----
            pips = new UnityEngine.UI.Image[MaxSteps];
            pipLabels = new UnityEngine.UI.Text[MaxSteps];
            // All MaxSteps pips and labels are made up front. OnStep hides the ones a recipe does
            // not use, and LayoutPips positions the rest.
            for (int i = 0; i < MaxSteps; i++)
            {
                var pip = UiFactory.MakePanel(panel, "Pip" + i, Color.white);
                UiFactory.Place(pip.rectTransform, new Vector2(0f, 1f), new Vector2(0.5f, 0.5f),
                    Vector2.zero, new Vector2(16f, 16f));
                pips[i] = pip;

                var lab = UiFactory.MakeLabel(panel, "", 15, TextAnchor.MiddleCenter, Color.white);
                UiFactory.Place(lab.rectTransform, new Vector2(0f, 1f), new Vector2(0.5f, 0.5f),
                    Vector2.zero, new Vector2(110f, 22f));
                pipLabels[i] = lab;
            }

            // ---- the current step, in words ------------------------------
            title = UiFactory.MakeLabel(panel, "", 30, TextAnchor.MiddleLeft, UiFactory.AccentColor);
            UiFactory.Place(title.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(28f, -64f), new Vector2(700f, 40f));

            instruction = UiFactory.MakeLabel(panel, "", 23, TextAnchor.MiddleLeft, Color.white);
            instruction.supportRichText = true;
            UiFactory.Place(instruction.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(28f, -104f), new Vector2(710f, 36f));

            // ---- progress inside the current step -------------------------
            var track = UiFactory.MakePanel(panel, "Track", new Color(1f, 1f, 1f, 0.12f));
            UiFactory.Place(track.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f),
                new Vector2(28f, 38f), new Vector2(704f, 12f));
            fill = UiFactory.MakePanel(track.transform, "Fill", UiFactory.AccentColor);
            fill.rectTransform.anchorMin = Vector2.zero;
            // The fill's width is its anchorMax.x. It is anchored at the track's left edge with
            // zero offsets, so an anchorMax of (0.5, 1) covers half the track.
            fill.rectTransform.anchorMax = new Vector2(0f, 1f);
            fill.rectTransform.pivot = new Vector2(0f, 0.5f);
            fill.rectTransform.offsetMin = Vector2.zero;
            fill.rectTransform.offsetMax = Vector2.zero;

            // The one control that is real, named on the panel.
            footer = UiFactory.MakeLabel(panel, "", 16, TextAnchor.MiddleRight, new Color(1f, 1f, 1f, 0.5f));
            UiFactory.Place(footer.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-28f, 8f), new Vector2(500f, 24f));

            title.gameObject.AddComponent<UnityEngine.UI.Shadow>().effectColor = new Color(0f, 0f, 0f, 0.6f);
        }

        void OnStep(RollingUI.Step? step)
        {
            if (panel == null) Build();

            if (step == null)
            {
                visible = false;
                return;
            }

            var s = step.Value;
            // Coming back from hidden, shownStep is reset to -1 so the step-change branch below
            // always runs. The pips are laid out again, and the bar restarts from empty instead of
            // from the last roll's value.
            if (!visible)
            {
                shownProgress = 0f;
                shownStep = -1;
            }
            visible = true;

            if (s.index != shownStep)
            {
                shownStep = s.index;
                shownProgress = 0f;
                stepFlash = 1f;
                LayoutPips(s.count);
            }

            // The integers are added before the strings are joined, so step index 0 of 6 reads
            // "1/6" and then the title.
            title.text = s.index + 1 + "/" + s.count + "   " + s.title;
            instruction.text = s.instruction;
            footer.text = s.footer ?? "[E] cancel";

            targetProgress = Mathf.Clamp01(s.progress);

            // Pips past s.count are hidden. The rest are coloured as done (accent), current (warm
            // yellow) or still to come (faint white).
            for (int i = 0; i < MaxSteps; i++)
            {
                bool used = i < s.count;
                pips[i].gameObject.SetActive(used);
                pipLabels[i].gameObject.SetActive(used);
                if (!used) continue;

                // Labels are picked by pip position, so each step is named by its place in the
                // recipe. The last two slots have empty names.
                pipLabels[i].text = ShortNames[i];
                bool done = i < s.index;
                bool now = i == s.index;

                pips[i].color = done ? UiFactory.AccentColor
                              : now ? new Color(1f, 0.9f, 0.5f)
                              : new Color(1f, 1f, 1f, 0.22f);
                pipLabels[i].color = done ? new Color(0.7f, 0.95f, 0.65f, 0.9f)
                                  : now ? Color.white
                                  : new Color(1f, 1f, 1f, 0.4f);
            }
        }

        static readonly string[] ShortNames = { "Grind", "Sprinkle", "Shape", "Tuck", "Lick", "Twist", "", "" };

        void LayoutPips(int count)
        {
            // The 704-unit width, the same inset and width as the track, is split into equal slots
            // with a pip centred in each. With 6 steps the span is about 117.3, so pip 0 sits at x
            // ≈ 86.7 and pip 5 at ≈ 673.3. Max(1, count) keeps a count of zero from dividing by
            // zero.
            float span = 704f / Mathf.Max(1, count);
            for (int i = 0; i < MaxSteps; i++)
            {
                float x = 28f + span * (i + 0.5f);
                pips[i].rectTransform.anchoredPosition = new Vector2(x, -18f);
                // A pip left mid-pop by a quick step goes back to its size.
                pips[i].rectTransform.localScale = Vector3.one;
                pipLabels[i].rectTransform.anchoredPosition = new Vector2(x, -36f);
            }
        }

        int shownStep = -1;

        void Update()
        {
            if (panel == null) return;

            float dt = Time.unscaledDeltaTime;
            // The panel fades in at 6 per second, about a sixth of a second, and fades out at half
            // that speed.
            group.alpha = Mathf.MoveTowards(group.alpha, visible ? 1f : 0f, dt * (visible ? 6f : 3f));
            // The panel stays active until it has fully faded, so the fade-out can be seen.
            panel.gameObject.SetActive(group.alpha > 0.001f || visible);

            // The bar chases its target rather than snapping, so a jump in
            // progress does not read as the bar flipping between states.
            shownProgress = Mathf.Lerp(shownProgress, targetProgress, 1f - Mathf.Exp(-12f * dt));
            // The factor 1 - e^(-12·dt) keeps the chase the same at any frame rate: at 60 fps it
            // closes about 18% of the remaining gap each frame.
            fill.rectTransform.anchorMax = new Vector2(shownProgress, 1f);

            // A new step: its pip pops, so the player sees motion rather
            // than a flat colour change.
            stepFlash = Mathf.MoveTowards(stepFlash, 0f, dt * 2.5f);
            // shownStep is -1 until a step arrives. The range check keeps a larger index from
            // running past the pip arrays.
            if (shownStep >= 0 && shownStep < MaxSteps)
            {
                // A new step sets stepFlash to 1, so its pip starts at 1.5 times its size and
                // shrinks back to 1 over 0.4 seconds.
                float pop = 1f + 0.5f * stepFlash;
                pips[shownStep].rectTransform.localScale = Vector3.one * pop;
            }
        }

        float stepFlash;
        float shownProgress, targetProgress;
        bool visible;
    }
}

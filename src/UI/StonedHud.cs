/*
 * Shows the local player's high in the lower-left corner as a stage name, a tolerance name and a
 * coloured bar. Each frame Update reads PlayerHighEffect.Local. It hides the readout when there is
 * no local effect or no local PlayerInteractor, when UiFocus reports a menu open, or when Felt is
 * 0.05 or less. Otherwise it builds the widgets on first use and sets the label, bar width and
 * colour from Felt.
 */
using UnityEngine;
using ValviRo.Effects;
using ValviRo.Interaction;
using ValviRo.Player;

namespace ValviRo.UI
{
    /// <summary>
    /// How stoned you are, on screen.
    /// Passive readout of <see cref="PlayerHighEffect"/> and
    /// <see cref="PlayerStoned"/>. No focus, no input: the player should be
    /// watching their own screen, not this corner.
    ///
    /// The level is shown twice on purpose: once as words for a glance, once
    /// as a bar.
    /// </summary>
    public class StonedHud : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            if (FindAnyObjectByType<StonedHud>() != null) return;
            new GameObject("StonedHud").AddComponent<StonedHud>();
        }

        /// <summary>
        /// Felt below 0.4 shows Low. From 0.4 to 0.75 the colour blends from Low to Mid, so felt
        /// 0.575 sits halfway. Above 0.75 it blends toward Hi, which it reaches at 1.05.
        /// </summary>
        static readonly Color Low = new Color(0.55f, 0.9f, 0.50f);
        static readonly Color Mid = new Color(0.95f, 0.85f, 0.35f);
        static readonly Color Hi = new Color(0.95f, 0.50f, 0.35f);

        RectTransform root;
        UnityEngine.UI.Text label;
        UnityEngine.UI.Image bar;
        UnityEngine.UI.Image fill;

        void Build()
        {
            root = UiFactory.NewRect("StonedHud", UiFactory.Overlay.transform);
            UiFactory.Place(root, new Vector2(0f, 0f), new Vector2(0f, 0f),
                new Vector2(22f, 46f), new Vector2(300f, 54f));

            label = UiFactory.MakeLabel(root, "", 22, TextAnchor.UpperLeft, Color.white);
            UiFactory.Place(label.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                Vector2.zero, new Vector2(300f, 28f));
            label.supportRichText = true;
            var shadow = label.gameObject.AddComponent<UnityEngine.UI.Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.7f);
            shadow.effectDistance = new Vector2(1.5f, -1.5f);

            bar = UiFactory.MakePanel(root, "Bar", new Color(0f, 0f, 0f, 0.4f));
            UiFactory.Place(bar.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f),
                new Vector2(0f, 4f), new Vector2(240f, 10f));

            fill = UiFactory.MakePanel(bar.transform, "Fill", Low);
            fill.rectTransform.anchorMin = Vector2.zero;
            // The fill's anchorMax.x sets its share of the bar, because its offsets are zero.
            fill.rectTransform.anchorMax = new Vector2(0f, 1f);
            fill.rectTransform.offsetMin = Vector2.zero;
            fill.rectTransform.offsetMax = Vector2.zero;
        }

        void Update()
        {
            var fx = PlayerHighEffect.Local;
            if (fx == null || PlayerInteractor.Local == null || UiFocus.IsOpen || fx.Felt <= 0.05f)
            {
                // root is null until the readout is first shown, so hiding before then does
                // nothing. The activeSelf check stops the state from being set again every frame.
                if (root != null && root.gameObject.activeSelf) root.gameObject.SetActive(false);
                return;
            }

            if (root == null) Build();
            if (!root.gameObject.activeSelf) root.gameObject.SetActive(true);

            float felt = fx.Felt;
            var stoned = fx.Stoned;
            string stage = PlayerStoned.StageName(felt);
            // Without a PlayerStoned, the tolerance reads "low".
            string tol = stoned != null ? PlayerStoned.ToleranceName(stoned.Tolerance) : "low";

            label.text = "<b>" + stage + "</b>   <size=16><color=#cfd8cf>tolerance " + tol + "</color></size>";

            // Dividing by 1.05 fills the bar completely at felt 1.05 and above. For example, felt
            // 0.525 fills half the bar.
            float scale = Mathf.Clamp01(felt / 1.05f);
            fill.rectTransform.anchorMax = new Vector2(scale, 1f);
            fill.color = felt < 0.4f ? Low : felt < 0.75f ? Color.Lerp(Low, Mid, (felt - 0.4f) / 0.35f)
                                                         : Color.Lerp(Mid, Hi, Mathf.Clamp01((felt - 0.75f) / 0.3f));
        }
    }
}

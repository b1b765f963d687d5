/*
 * A single panel, made on first use, draws a job's timing bar: a track with a green zone and a
 * sweeping marker, plus title, hint, info and flash labels. Every setter calls EnsureBuilt first,
 * so any of them can run before Show; the panel is built hidden and only Show reveals it. Zone and
 * marker are placed by anchors in track fractions, so they follow the track's width. Hide only
 * deactivates the root, keeping the widgets for the next Show, while Update fades the flash in
 * unscaled time.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ValviRo.UI
{
    /// <summary>
    /// The timing bar of a job shift: a track with a green zone, a marker that sweeps across it, the
    /// job's name, the controls, the round line and a short flash on each hit. It takes no UiFocus:
    /// the shift reads the keys itself and ignores them while a focused window is open.
    /// </summary>
    public class TimingBarUI : MonoBehaviour
    {
        static TimingBarUI instance;

        /// <summary>Made on first use.</summary>
        public static TimingBarUI Instance
        {
            get
            {
                // A new GameObject holds it; OnDestroy clears the static, so the next access
                // builds a fresh panel.
                if (instance == null) instance = new GameObject("TimingBarUI").AddComponent<TimingBarUI>();
                return instance;
            }
        }

        GameObject root;
        Text title, hint, info, flash;
        RectTransform zone, marker;
        float flashLeft;

        void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        public void Show(string title, string hint)
        {
            EnsureBuilt();
            this.title.text = title;
            this.hint.text = hint;
            info.text = string.Empty;
            flash.text = string.Empty;
            root.SetActive(true);
        }

        /// <summary>The green zone, as a centre and a width in 0..1 of the track.</summary>
        public void SetZone(float center01, float width01)
        {
            EnsureBuilt();
            // Centre 0.5 and width 0.24 give anchors 0.38..0.62. Clamping keeps an edge zone
            // inside the track: centre 0.95 and width 0.24 shrink to 0.83..1.
            zone.anchorMin = new Vector2(Mathf.Clamp01(center01 - width01 * 0.5f), 0f);
            zone.anchorMax = new Vector2(Mathf.Clamp01(center01 + width01 * 0.5f), 1f);
        }

        public void SetInfo(string text)
        {
            EnsureBuilt();
            info.text = text;
        }

        /// <summary>The marker's place along the track, 0..1.</summary>
        public void SetMarker(float pos01)
        {
            EnsureBuilt();
            // Equal x anchors make the marker as wide as its offsets set in EnsureBuilt: 6 px wide
            // and 6 px taller than the track at each end.
            float x = Mathf.Clamp01(pos01);
            marker.anchorMin = new Vector2(x, 0f);
            marker.anchorMax = new Vector2(x, 1f);
        }

        /// <summary>"Perfect!", "Good" or "Miss" over the bar, fading out.</summary>
        public void Flash(string text, Color color)
        {
            EnsureBuilt();
            flash.text = text;
            flash.color = color;
            // Update keeps alpha at 1 while more than 0.3 s is left, so the text holds for 0.4 s
            // and then fades; with 0.15 s left, alpha is 0.5.
            flashLeft = 0.7f;
        }

        public void Hide()
        {
            // Before anything is built there is nothing to hide, and the panel is not built just
            // to hide it.
            if (root != null) root.SetActive(false);
        }

        void Update()
        {
            // Once the time runs out, the flash stays invisible until the next Flash.
            if (flashLeft <= 0f) return;
            flashLeft -= Time.unscaledDeltaTime;
            Color c = flash.color;
            c.a = Mathf.Clamp01(flashLeft / 0.3f);
            flash.color = c;
        }

        void EnsureBuilt()
        {
            if (root != null) return;
            Image card = UiFactory.MakePanel(UiFactory.Overlay.transform, "TimingBar", UiFactory.PanelColor);
            // root is set before the SetZone and SetMarker calls below, so their EnsureBuilt
            // returns at once instead of building again.
            root = card.gameObject;
            UiFactory.Place(card.rectTransform, new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(0f, 180f), new Vector2(820f, 200f));

            title = UiFactory.MakeLabel(card.transform, string.Empty, 32, TextAnchor.MiddleCenter, UiFactory.AccentColor);
            UiFactory.Place(title.rectTransform, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0f, -10f), new Vector2(780f, 40f));
            flash = UiFactory.MakeLabel(card.transform, string.Empty, 30, TextAnchor.MiddleRight, Color.white);
            UiFactory.Place(flash.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-20f, -10f), new Vector2(220f, 40f));

            Image track = UiFactory.MakePanel(card.transform, "Track", new Color(1f, 1f, 1f, 0.15f));
            UiFactory.Place(track.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0f, 4f), new Vector2(760f, 34f));
            zone = UiFactory.MakePanel(track.transform, "Zone", new Color(0.45f, 0.9f, 0.4f, 0.8f)).rectTransform;
            // Zero offsets make the zone fill exactly its anchored span, at the full height of the
            // track.
            zone.offsetMin = zone.offsetMax = Vector2.zero;
            marker = UiFactory.MakePanel(track.transform, "Marker", Color.white).rectTransform;
            marker.pivot = new Vector2(.5f, .5f);
            marker.offsetMin = new Vector2(-3f, -6f);
            marker.offsetMax = new Vector2(3f, 6f);
            // Defaults until the shift sets its own zone and marker.
            SetZone(0.5f, 0.24f);
            SetMarker(0f);

            info = UiFactory.MakeLabel(card.transform, string.Empty, 22, TextAnchor.MiddleCenter, Color.white);
            UiFactory.Place(info.rectTransform, new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(0f, 42f), new Vector2(780f, 28f));
            hint = UiFactory.MakeLabel(card.transform, string.Empty, 18, TextAnchor.MiddleCenter, new Color(1f, 1f, 1f, .7f));
            UiFactory.Place(hint.rectTransform, new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(0f, 12f), new Vector2(780f, 26f));
            // Built hidden so that setters called before Show do not reveal the bar.
            root.SetActive(false);
        }
    }
}

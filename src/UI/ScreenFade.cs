using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace ValviRo.UI
{
    /// <summary>
    /// A screen-wide fade to black, used where something changes scene at
    /// distance. Walking through a room and appearing fully formed in another
    /// one reads as a bug, and on slower hardware it reads as a stall; this
    /// puts a beat of black over the change so the frame is covered rather
    /// than merely frozen.
    /// </summary>
    public class ScreenFade : MonoBehaviour
    {
        /// <summary>
        /// Survives scene loads, so a fade started before a load still runs to the end afterwards.
        /// </summary>
        static ScreenFade instance;

        static ScreenFade Instance
        {
            get
            {
                if (instance != null) return instance;
                instance = new GameObject("ScreenFade").AddComponent<ScreenFade>();
                DontDestroyOnLoad(instance.gameObject);
                return instance;
            }
        }

        Image cover;
        bool running;

        /// <summary>True while a transition is on its way, so a second trigger is a no-op rather than a reload.</summary>
        public static bool IsRunning { get { return instance != null && instance.running; } }

        /// <summary>Fade out, run the work at black, then fade back in.</summary>
        public static void Transition(System.Action atBlack, float fadeSeconds = 0.22f)
        {
            var f = Instance;
            // A call made while a fade runs is dropped entirely, including its atBlack action.
            if (f.running) return;
            f.StartCoroutine(f.Run(atBlack, fadeSeconds));
        }

        void EnsureCover()
        {
            if (cover != null) return;

            var canvasGo = new GameObject("FadeCanvas");
            canvasGo.transform.SetParent(transform, false);
            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order puts the cover above the other overlay canvases.
            canvas.sortingOrder = 500;

            var go = new GameObject("Cover", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(canvasGo.transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            cover = go.GetComponent<Image>();
            cover.color = new Color(0f, 0f, 0f, 0f);
            // Not a raycast target, so the cover never swallows clicks even while fully black.
            cover.raycastTarget = false;
        }

        IEnumerator Run(System.Action atBlack, float seconds)
        {
            running = true;
            EnsureCover();

            float t = 0f;
            while (t < seconds)
            {
                cover.color = new Color(0f, 0f, 0f, t / seconds);
                yield return null;
                // Time is added after the yield, so the first frame always draws at alpha 0.
                // Unscaled time keeps the fade running while the game is paused.
                t += Time.unscaledDeltaTime;
            }
            // Forced to full black because the loop ends on the last frame below the full
            // duration.
            cover.color = Color.black;

            // If atBlack throws, the coroutine stops here, running stays true and the screen stays
            // black.
            atBlack?.Invoke();
            // Two frames at black before the reveal, so the new scene has
            // had a chance to settle before anything is visible.
            yield return null;
            yield return null;

            t = 0f;
            while (t < seconds)
            {
                cover.color = new Color(0f, 0f, 0f, 1f - t / seconds);
                yield return null;
                t += Time.unscaledDeltaTime;
            }
            cover.color = new Color(0f, 0f, 0f, 0f);
            running = false;
        }
    }
}

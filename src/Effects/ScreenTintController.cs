using UnityEngine;
using UnityEngine.UI;

namespace ValviRo.Effects
{
    /// <summary>
    /// Global fullscreen tint.
    /// SetTint(color, alpha) drives a fullscreen Image.
    /// </summary>
    public class ScreenTintController : MonoBehaviour
    {
        public static ScreenTintController Instance { get; private set; }

        [SerializeField] private Image tintImage;

        /// <summary>
        /// No scene holds the tint, so it is created after the first scene loads with its
        /// full-screen image on the shared overlay, clear until SetTint is called.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (FindAnyObjectByType<ScreenTintController>() != null) return;
            var tint = new GameObject("ScreenTint").AddComponent<ScreenTintController>();
            tint.tintImage = ValviRo.UI.UiFactory.MakePanel(ValviRo.UI.UiFactory.Overlay.transform, "ScreenTint", Color.clear);
            ValviRo.UI.UiFactory.Stretch(tint.tintImage.rectTransform, 0f);
            tint.tintImage.raycastTarget = false;
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            // Clear only if still ours, so destroying an older copy never wipes a newer Instance.
            if (Instance == this)
                Instance = null;
        }

        /// <summary>Set the tint color + alpha (0 = invisible, 1 = opaque).</summary>
        public void SetTint(Color color, float alpha)
        {
            if (tintImage == null) return;
            Color c = color;
            // The alpha argument replaces the colour's own alpha.
            c.a = alpha;
            tintImage.color = c;
        }
    }
}

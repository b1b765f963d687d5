using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using ValviRo.Audio;
using ValviRo.Economy;
using ValviRo.Interaction;
using ValviRo.Player;

namespace ValviRo.UI
{
    /// <summary>Photo mode: F9 hides the screen-space overlay canvases so the
    /// island is all that's on screen; F12 saves a PNG to the user's Pictures
    /// folder - with a shutter flash - and requests the photo credit. Toggling
    /// F9 shows the HUD again.</summary>
    public class PhotoMode : MonoBehaviour
    {
        /// <summary>The last saved shot.</summary>
        public static string LastPhotoPath { get; private set; }

        /// <summary>
        /// Runs once after the first scene loads and creates photo mode only if the scene has none.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (FindAnyObjectByType<PhotoMode>() != null) return;
            new GameObject("PhotoMode").AddComponent<PhotoMode>();
        }

        private bool hudHidden;
        private bool busy;

        private void Update()
        {
            if (PlayerInteractor.Local == null) return;
            Keyboard kb = Keyboard.current;
            if (kb == null) return;

            if (kb.f9Key.wasPressedThisFrame) SetHud(!hudHidden);
            // The busy flag stops a second F12 from starting another capture while one shot,
            // including its flash, is still running.
            if (kb.f12Key.wasPressedThisFrame && !busy) StartCoroutine(Shoot());
        }

        private static Canvas[] OverlayCanvases()
        {
            List<Canvas> result = new List<Canvas>();
            // Only active canvases are collected, so panels opened after this call are missed.
            // Shoot gathers the list again on every shot.
            foreach (Canvas c in FindObjectsByType<Canvas>(FindObjectsInactive.Exclude,
                                                           FindObjectsSortMode.None))
            {
                if (c.renderMode == RenderMode.ScreenSpaceOverlay) result.Add(c);
            }
            return result.ToArray();
        }

        private void SetHud(bool hidden)
        {
            hudHidden = hidden;
            foreach (Canvas c in OverlayCanvases())
                c.enabled = !hidden;
            if (hidden) Debug.Log("[Photo] HUD hidden (F9 to bring it back)");
        }

        /// <summary>Screenshot folder: Pictures/ValviRo, or a Photos folder
        /// in the app's save folder when Pictures can't be resolved.</summary>
        public static string PhotoFolder()
        {
            string pictures = System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.MyPictures);
            // An empty MyPictures path, which can happen on some platforms, falls back to the
            // app's persistent data folder.
            string dir = string.IsNullOrEmpty(pictures)
                ? Path.Combine(Application.persistentDataPath, "Photos")
                : Path.Combine(pictures, "ValviRo");
            // CreateDirectory does nothing if the folder already exists, so this is safe to call
            // on every shot.
            Directory.CreateDirectory(dir);
            return dir;
        }

        private IEnumerator Shoot()
        {
            busy = true;

            // No overlay - whatever is up right now included - may cover the shot.
            bool wasHidden = hudHidden;
            Canvas[] canvases = OverlayCanvases();
            bool[] wasEnabled = new bool[canvases.Length];
            for (int i = 0; i < canvases.Length; i++)
            {
                wasEnabled[i] = canvases[i].enabled;
                canvases[i].enabled = false;
            }
            // Capturing has to wait for the end of the frame, so the frame rendered with the
            // canvases turned off is the one saved.
            yield return new WaitForEndOfFrame();
            Texture2D tex = null;
            try { tex = ScreenCapture.CaptureScreenshotAsTexture(); }
            catch (System.Exception e) { Debug.LogWarning("[Photo] capture failed: " + e.Message); }
            // Canvases destroyed during the wait are skipped. If the HUD was hidden on purpose,
            // all of them stay off.
            for (int i = 0; i < canvases.Length; i++)
                if (canvases[i] != null)
                    canvases[i].enabled = !wasHidden && wasEnabled[i];

            if (tex != null)
            {
                try
                {
                    // The file name has millisecond resolution, so two shots taken within the same
                    // second each keep their own file.
                    string path = Path.Combine(PhotoFolder(),
                        "ValviRo_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".png");
                    File.WriteAllBytes(path, tex.EncodeToPNG());
                    LastPhotoPath = path;
                    HudNotice.Show("Photo saved to Pictures/ValviRo");
                }
                catch (System.Exception e)
                {
                    HudNotice.Show("Could not save the photo.");
                    Debug.LogWarning("[Photo] save failed: " + e.Message);
                }
                // The captured texture is a runtime object and has to be destroyed, or every shot
                // would leak its memory.
                Destroy(tex);
                // The credit is requested whenever a capture succeeded, even if saving the file
                // failed.
                PlayerInteractor.Local?.GetComponent<PlayerStats>()?.RequestPhotoCredit();
            }

            // The shutter plays regardless of the save outcome.
            GameAudio.Play("shutter", 0.9f, 1f);
            yield return Flash();
            busy = false;
        }

        /// <summary>The shutter flash.</summary>
        private IEnumerator Flash()
        {
            Image flash = UiFactory.MakePanel(UiFactory.Overlay.transform, "PhotoFlash",
                                              new Color(1f, 1f, 1f, .85f));
            UiFactory.Stretch(flash.rectTransform, 0f);
            flash.raycastTarget = false;
            // Unscaled time keeps the 0.3 s fade running even while the game is paused with
            // timeScale at 0.
            for (float t = 0f; t < 0.3f; t += Time.unscaledDeltaTime)
            {
                // The flash can be destroyed from outside, for example when the scene unloads, so
                // each frame checks it still exists.
                if (flash == null) yield break;
                Color c = flash.color;
                c.a = 0.85f * (1f - t / 0.3f);
                flash.color = c;
                yield return null;
            }
            if (flash != null) Destroy(flash.gameObject);
        }
    }
}

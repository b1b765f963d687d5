/*
 * Launched by a command-line flag, Boot adds one BuildSelfTest object, and Start prepares the
 * output folder, hooks the log and starts the Run coroutine. Run drives the live game in a fixed
 * order: menu, hosting, shop purchases, stores, forced rain, smoking, bong, rolling tray, shader
 * lookups and screen capture. Check calls and logged errors both feed the same report and error
 * counter, and Shot and ShotThirdPerson save PNGs along the way. Finish must come last, because it
 * writes both files and quits the application.
 */
using System.Collections;
using System.IO;
using System.Text;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using ValviRo.Avatar;
using ValviRo.Economy;
using ValviRo.Effects;
using ValviRo.Interaction;
using ValviRo.Interaction.Tray;
using ValviRo.Networking;
using ValviRo.Player;
using ValviRo.UI;
using ValviRo.World;

namespace ValviRo.Dev
{
    // Runs only when the build is launched with  -selftest .  It boots the real game, hosts a session,
    // walks the flows the player sees, and fails loudly on any log error.  It writes a report and PNGs to persistentDataPath/selftest.
    public class BuildSelfTest : MonoBehaviour
    {
        /// <summary>
        /// AfterSceneLoad makes Unity call this static method once, after the first scene loads,
        /// with no instance in the scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Only an exact "-selftest" argument matches, and the return after the first match
            // means repeated flags still create just one tester.
            foreach (string arg in System.Environment.GetCommandLineArgs())
                if (arg == "-selftest") { new GameObject("BuildSelfTest").AddComponent<BuildSelfTest>(); return; }
        }

        /// <summary>
        /// Holds PASS/FAIL lines and captured error logs in the order they happen; Finish writes it
        /// out unchanged.
        /// </summary>
        private readonly StringBuilder report = new StringBuilder();
        /// <summary>
        /// OnLog and Check both add to this, so a run passes only if every check passed and nothing
        /// was logged at Error, Exception or Assert level.
        /// </summary>
        private int errors;
        /// <summary>
        /// Set in Start, so Shot, ShotThirdPerson and Finish depend on Start having run first.
        /// </summary>
        private string dir;

        private void Start()
        {
            dir = Path.Combine(Application.persistentDataPath, "selftest");
            Directory.CreateDirectory(dir);
            // The hook goes on before Run starts, so errors anywhere in the run are counted; it is
            // never removed because Finish quits the app.
            Application.logMessageReceived += OnLog;
            StartCoroutine(Run());
        }

        private void OnLog(string condition, string stack, LogType type)
        {
            // Warnings and plain logs are ignored; only these three levels count as failures.
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
            {
                errors++;
                report.AppendLine($"[{type}] {condition}");
                if (!string.IsNullOrEmpty(stack)) report.AppendLine(stack);
            }
        }

        private void Check(bool ok, string what)
        {
            report.AppendLine((ok ? "[PASS] " : "[FAIL] ") + what);
            if (!ok) errors++;
        }

        private IEnumerator Shot(string name)
        {
            // Waiting for the end of the frame lets the capture include the fully rendered frame,
            // UI included.
            yield return new WaitForEndOfFrame();
            Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(dir, name + ".png"), tex.EncodeToPNG());
            // The captured texture is destroyed once encoded, so repeated shots don't pile up
            // textures.
            Destroy(tex);
        }

        // The main camera renders from the player's head (first person), so third person has to
        // come from an out-of-band camera placed in front of the avatar, looking back at it,
        // with the local view switched off while it renders.
        private IEnumerator ShotThirdPerson(string name, PlayerAvatar me)
        {
            var camGo = new GameObject("SelfTestCam");
            var cam = camGo.AddComponent<Camera>();
            cam.fieldOfView = 50f;
            cam.nearClipPlane = 0.1f;
            Transform t = me.transform;
            // For example, the camera sits 1.7 m ahead of the avatar, 0.3 m to its right and 1.55
            // m up, then aims at a point 1.2 m above the avatar's feet, so it looks slightly down
            // at the face.
            camGo.transform.position = t.position + t.forward * 1.7f + t.right * 0.30f + Vector3.up * 1.55f;
            camGo.transform.LookAt(t.position + Vector3.up * 1.2f);
            me.Rig.SetLocalView(false);
            // Two frames pass after the local view is hidden so the rig change is in place before
            // the manual render.
            yield return null;
            yield return null;
            // 960x720 colour target with a 24-bit depth buffer, so the camera's own render sorts
            // depth correctly.
            var rt = new RenderTexture(960, 720, 24, RenderTextureFormat.ARGB32);
            cam.targetTexture = rt;
            cam.Render();
            // ReadPixels copies from whatever RenderTexture is active, so the target must be made
            // active first and cleared afterwards.
            RenderTexture.active = rt;
            var tex = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            tex.Apply();
            RenderTexture.active = null;
            File.WriteAllBytes(Path.Combine(dir, name + ".png"), tex.EncodeToPNG());
            Destroy(tex);
            cam.targetTexture = null;
            rt.Release();
            Destroy(camGo);
            // Turns the first-person view back on so later screenshots from the main camera look
            // normal.
            me.Rig.SetLocalView(true);
        }

        private IEnumerator Run()
        {
            // Gives the menu scene two seconds to come up before the first check.
            yield return new WaitForSeconds(2f);
            Check(MainMenuController.Instance != null, "main menu is up");
            yield return Shot("00_menu");

            NetworkManager.singleton.StartHost();
            if (MainMenuController.Instance != null) MainMenuController.Instance.gameObject.SetActive(false);
            float waited = 0f;
            // Polls once per frame and adds up real frame time, giving up after about 12 seconds.
            while (PlayerAvatar.Local == null && waited < 12f) { waited += Time.deltaTime; yield return null; }
            Check(PlayerAvatar.Local != null, "hosted and spawned the local player");
            // Everything after this needs the local avatar, so the run writes its report and quits
            // early.
            if (PlayerAvatar.Local == null) { Finish(); yield break; }
            yield return new WaitForSeconds(3f);

            PlayerAvatar me = PlayerAvatar.Local;
            var inv = me.GetComponent<PlayerInventory>();
            var eco = me.GetComponent<PlayerEconomy>();
            var controller = me.GetComponent<PlayerController>();

            Check(RenderSettings.skybox != null && RenderSettings.skybox.shader != null
                  && RenderSettings.skybox.shader.name == "ValviRo/StylizedSky",
                  "stylized sky is active: " + (RenderSettings.skybox != null ? RenderSettings.skybox.shader.name : "none"));
            Check(Shader.Find("ValviRo/SignText") != null, "sign text shader is in the build");
            // Requires exactly four planters; more or fewer both fail.
            Check(GrowPot.All.Count == 4, "four planters: " + GrowPot.All.Count);
            Check(Object.FindObjectsByType<ValviRo.Interaction.FishingSpot>().Length >= 4, "fishing spots: " + Object.FindObjectsByType<ValviRo.Interaction.FishingSpot>().Length);
            Check(me.Rig != null, "avatar rig built");

            yield return Shot("01_world");

            // Grants 2000 money before the three purchases, with a half-second wait before the
            // requests.
            eco.ServerAddMoney(2000, true);
            yield return new WaitForSeconds(0.5f);
            inv.RequestBuyCosmetic("outfit_hawaiian", false);
            inv.RequestBuyCosmetic("hat_crown", false);
            inv.RequestBuyCosmetic("glasses_heart", false);
            yield return new WaitForSeconds(1f);
            // Only the hat is checked, as evidence that the purchase requests went through.
            Check(inv.WornHat == "hat_crown", "cosmetics bought and worn");

            StoreUI.Show(StoreUI.Kind.Threads, false);
            yield return new WaitForSeconds(1.2f);
            Check(StoreUI.IsOpen, "store opens");
            yield return Shot("02_store");
            StoreUI.Close();
            yield return new WaitForSeconds(0.3f);
            StoreUI.Show(StoreUI.Kind.SmokeShop, false);
            yield return new WaitForSeconds(1f);
            yield return Shot("03_store_gear");
            StoreUI.Close();

            // Forced is set before the server weather change and reset to null once the rain shot
            // is taken.
            WeatherSystem.Forced = (0.95f, 1f);
            SleepClock.Instance?.ServerSetWeather(WeatherState.Raining);
            yield return new WaitForSeconds(6f);
            var rain = WeatherSystem.Instance != null ? WeatherSystem.Instance.GetComponentInChildren<ParticleSystem>() : null;
            // Passes only when the weather object's first child particle system has more than 100
            // live particles after six seconds.
            Check(rain != null && rain.particleCount > 100, "rain falls: " + (rain != null ? rain.particleCount : 0));
            yield return Shot("04_rain");
            WeatherSystem.Forced = null;
            SleepClock.Instance?.ServerSetWeather(WeatherState.Clear);

            inv.RequestBuyGear("tray_marble", false);
            inv.RequestBuyGear("lighter_zippo", false);
            inv.ServerAddJoint("Blue Dream");
            yield return new WaitForSeconds(0.6f);

            var smoking = me.GetComponent<PlayerSmoking>();
            // TryPuff is found by reflection whatever its visibility; if it doesn't exist the call
            // is skipped and the Holding check below records the failure.
            var tryPuff = smoking.GetType().GetMethod("TryPuff", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            if (tryPuff != null) tryPuff.Invoke(smoking, null);
            yield return new WaitForSeconds(1.5f);
            Check(smoking.Holding, "smoking works in the build");
            yield return Shot("05_smoking");
            inv.RequestBuyGear("bong_galaxy", false);
            inv.ServerAddWeed("Blue Dream", 3.5f);
            yield return new WaitForSeconds(6.2f);
            var tryBong = smoking.GetType().GetMethod("TryBong", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            if (tryBong != null) tryBong.Invoke(smoking, null);
            yield return new WaitForSeconds(1.3f);
            yield return ShotThirdPerson("06_third_person_bong", me);

            // Rolling, driven through the real entry point on the rolling tray.
            RollingTray tray = null;
            // If several objects match, the last one named exactly "RollingTray" is kept.
            foreach (RollingTray c in Object.FindObjectsByType<RollingTray>())
                if (c.name == "RollingTray") tray = c;
            Check(tray != null, "rolling tray exists");
            if (tray != null)
            {
                Bounds b = tray.GetComponentInChildren<Collider>().bounds;
                // Places the player 1.5 m back along z from the tray's collider centre, near the
                // floor, before interacting.
                controller.Teleport(new Vector3(b.center.x, 0.1f, b.center.z - 1.5f), 0f);
                yield return new WaitForSeconds(0.5f);
                inv.ServerAddWeed("Blue Dream", 3.5f);
                yield return new WaitForSeconds(0.3f);
                tray.OnInteractEnter(PlayerInteractor.Local);                     // opens the strain picker
                StrainPickerUI picker = Object.FindAnyObjectByType<StrainPickerUI>();
                // Confirm is looked up among non-public methods only and is called only if the
                // picker actually opened.
                if (StrainPickerUI.IsOpen && picker != null)
                    picker.GetType().GetMethod("Confirm", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                          .Invoke(picker, null);
                yield return new WaitForSeconds(0.4f);
                // Force the tray into the first rolling stage so the rolling view can be captured.
                var stageField = typeof(RollingTray).GetField("stage", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                var progressField = typeof(RollingTray).GetField("progress", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // Parsing against the field's own enum type gives a value of the right type; the
                // tray is set to Rolling1 with progress 0.6.
                stageField.SetValue(tray, System.Enum.Parse(stageField.FieldType, "Rolling1"));
                progressField.SetValue(tray, 0.6f);
                yield return new WaitForSeconds(1.2f);
                yield return Shot("07_rolling");
                tray.OnInteractEnter(PlayerInteractor.Local);                     // close it
            }
            // Name tags are TextMesh (font is GUI/Text Shader) and the fishing line is LineRenderers —
            // check those shaders are actually compiled into the build.
            Check(Shader.Find("GUI/Text Shader") != null, "text mesh shader is in the build (name tags)");
            Check(Shader.Find("Sprites/Default") != null, "sprite shader is in the build (fishing line)");
            yield return new WaitForSeconds(0.5f);

            // Screen capture is what photo mode uses.
            Texture2D cap = null;
            // Same capture path as Shot, but the texture stays in memory so its width can be
            // checked.
            yield return new WaitForEndOfFrame();
            cap = ScreenCapture.CaptureScreenshotAsTexture();
            Check(cap != null && cap.width > 100, "screen capture works (photo mode)");
            if (cap != null) Destroy(cap);

            Check(controller != null, "controller present");
            // Reached only when the avatar spawned; the early exit above calls Finish itself.
            Finish();
        }

        private void Finish()
        {
            // The final line records the total error count next to the individual results.
            report.AppendLine($"[SelfTest] finished, errors={errors}");
            File.WriteAllText(Path.Combine(dir, "selftest.txt"), report.ToString());
            // done.txt holds only the error count, so 0 means a clean run.
            File.WriteAllText(Path.Combine(dir, "done.txt"), errors.ToString());
            Application.Quit();
        }
    }
}

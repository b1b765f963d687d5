/*
 * Shows a full-screen island map with live markers for the local player and the dealer, opened
 * with M or through OpenMap. The first Open calls Build, which renders a single top-down snapshot
 * of the scene into a render texture and then lays out the overlay: landmark and shuttle-stop
 * dots, labels placed to avoid overlap, and the two live markers. While the map is open, Update
 * calls UpdateMarkers every frame to move those markers. ToMap converts world x,z into the same
 * 0..1 space the snapshot covers, so the markers line up with the image.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using ValviRo.Audio;
using ValviRo.Dealer;
using ValviRo.Interaction;
using ValviRo.Player;
using ValviRo.World;

namespace ValviRo.UI
{
    /// <summary>The whole island rendered top-down with live markers: you,
    /// the dealer, every landmark and every shuttle stop.</summary>
    public class MapUI : MonoBehaviour
    {
        /// <summary>
        /// Half the side of the square area the map covers. It sets both the orthographic camera
        /// size and the span used by ToMap, so the image and the markers stay aligned only while
        /// both read this value.
        /// </summary>
        private const float Half = 170f;   // world metres shown from the centre
        /// <summary>
        /// World x,z at the middle of the map. Center.y is a world z coordinate, not a height.
        /// </summary>
        private static readonly Vector2 Center = new Vector2(25f, 60f);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // Skips creation if a MapUI already exists, so there is one per loaded scene.
            if (FindAnyObjectByType<MapUI>() != null) return;
            new GameObject("MapUI").AddComponent<MapUI>();
        }

        private GameObject root;
        private RenderTexture map;
        private RectTransform mapRect;
        private RectTransform playerArrow;
        private RectTransform dealerDot;
        private bool open;
        /// <summary>
        /// Assigned in Awake so the static OpenMap can reach the live component. If more than one
        /// instance exists, the last to wake wins.
        /// </summary>
        private static MapUI instance;

        private void Awake() => instance = this;

        /// <summary>Opens the map from anywhere (the Journal's button) without
        /// a synthetic key press.</summary>
        public static void OpenMap()
        {
            // Opens only when the map is closed, a local player exists and no other panel holds UI
            // focus. These are the same conditions the M key checks in Update.
            if (instance != null && !instance.open
                && PlayerInteractor.Local != null && !UiFocus.IsOpen)
                instance.Open();
        }

        private void Update()
        {
            PlayerInteractor local = PlayerInteractor.Local;
            // Without a local player the map is forced shut and nothing else runs this frame.
            if (local == null) { if (open) Close(); return; }

            Keyboard kb = Keyboard.current;
            if (kb != null && kb.mKey.wasPressedThisFrame)
            {
                if (open) Close();
                else if (!UiFocus.IsOpen) Open();
            }
            // Markers are only moved while open, and they exist only after Build, which Open
            // always runs first.
            if (open) UpdateMarkers();
        }

        private void OnDestroy()
        {
            // Releases the texture's GPU memory when the component goes away. Before Build, map is
            // still null.
            if (map != null) map.Release();
        }

        private void Open()
        {
            // Builds lazily, so the map snapshot is taken once on the first open and later changes
            // in the world never appear in it.
            if (root == null) Build();
            open = true;
            root.SetActive(true);
            // Registers Close with UiFocus so the focus system can shut the map.
            UiFocus.Push(this, Close);
            GameAudio.Play("click", 0.5f, 1f);
        }

        private void Close()
        {
            // Makes a repeated Close a no-op, so Pop runs once for each Push.
            if (!open) return;
            open = false;
            if (root != null) root.SetActive(false);
            UiFocus.Pop(this);
        }

        /// <summary>World x,z -> map UV (0..1 across the image).</summary>
        private Vector2 ToMap(float x, float z)
        {
            // Example: the left edge is 25 - 170 = -145 and the span is 340, so x = 25 gives u =
            // 0.5 and x = 195 gives u = 1. The same applies to z around 60, giving v.
            float u = (x - (Center.x - Half)) / (Half * 2f);
            float v = (z - (Center.y - Half)) / (Half * 2f);
            return new Vector2(u, v);
        }

        private void RenderMap()
        {
            map = new RenderTexture(1024, 1024, 24, RenderTextureFormat.ARGB32)
                  { name = "IslandMap" };
            GameObject camGo = new GameObject("MapCamera");
            Camera cam = camGo.AddComponent<Camera>();
            cam.orthographic = true;
            // orthographicSize is half the view height in world units. On this square texture that
            // covers the same 340 x 340 area that ToMap assumes.
            cam.orthographicSize = Half;
            // Height 320 with near 1 and far 800 keeps geometry from 319 down to -480 in world y
            // inside the frustum.
            cam.transform.position = new Vector3(Center.x, 320f, Center.y);
            cam.transform.rotation = Quaternion.Euler(90f, 0f, 0f); // top down, north +z up
            cam.nearClipPlane = 1f;
            cam.farClipPlane = 800f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.16f, 0.4f, 0.55f);  // sea
            // The camera is not left targeting the texture. It draws into the map only through the
            // render request, or with the map as its target for the fallback's one render, so it
            // never renders to the screen.
            cam.targetTexture = null;
            cam.allowHDR = false;
            cam.allowMSAA = false;

            UniversalAdditionalCameraData data = camGo.AddComponent<UniversalAdditionalCameraData>();
            data.renderPostProcessing = false;
            data.renderShadows = true;

            bool oldFog = RenderSettings.fog;   // keeps distance fogging from
            RenderSettings.fog = false;         // washing the top-down view out.
            // The render request draws straight into the map. Pipelines that do not support it
            // fall back to targeting the texture and calling Render once.
            var request = new UniversalRenderPipeline.SingleCameraRequest { destination = map };
            if (RenderPipeline.SupportsRenderRequest(cam, request))
                RenderPipeline.SubmitRenderRequest(cam, request);
            else
            {
                cam.targetTexture = map;
                cam.Render();
            }
            // Fog is restored right after the single render, so gameplay views keep their fog.
            RenderSettings.fog = oldFog;
            // The camera is only needed for this one capture.
            Destroy(camGo);
        }

        private void Build()
        {
            RenderMap();

            RectTransform full = UiFactory.NewRect("MapUI", UiFactory.Overlay.transform);
            root = full.gameObject;
            UiFactory.Stretch(full, 0f);
            // A semi-transparent full-screen backdrop that dims the game behind the card.
            root.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.55f);

            Image card = UiFactory.MakePanel(full, "Card", UiFactory.PanelColor);
            UiFactory.Place(card.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                            Vector2.zero, new Vector2(900f, 980f));

            Text header = UiFactory.MakeLabel(card.transform, "Sunset Island  -  [M] close",
                                              34, TextAnchor.MiddleCenter, UiFactory.AccentColor);
            UiFactory.Place(header.rectTransform, new Vector2(.5f, 1f), new Vector2(.5f, 1f),
                            new Vector2(0f, -8f), new Vector2(860f, 48f));

            mapRect = UiFactory.NewRect("Map", card.transform);
            UiFactory.Place(mapRect, new Vector2(.5f, 0f), new Vector2(.5f, 0f),
                            new Vector2(0f, 20f), new Vector2(880f, 880f));
            // The RawImage stretches the snapshot over the 880 x 880 rect, so a dot anchored at a
            // UV lands on that spot of the image.
            mapRect.gameObject.AddComponent<RawImage>().texture = map;

            // Landmarks are added before stops, so they claim label space first. Stops that then
            // find no free spot lose their text.
            foreach (MapLandmark lm in MapLandmark.All)
            {
                Vector3 p = lm.transform.position;
                AddLabel(lm.Label, ToMap(p.x, p.z), lm.Color, false);
            }
            foreach (BusStop stop in BusStop.All)
            {
                Vector3 p = stop.transform.position;
                AddLabel("Shuttle: " + stop.StopName, ToMap(p.x, p.z),
                         new Color(.5f, .8f, 1f), true);
            }

            Image dot = UiFactory.MakePanel(mapRect, "Dealer", new Color(.3f, 1f, .3f));
            dealerDot = dot.rectTransform;
            dealerDot.sizeDelta = new Vector2(18f, 18f);
            Text dealerName = UiFactory.MakeLabel(dealerDot, "Dealer", 20, TextAnchor.MiddleLeft,
                                                  new Color(.5f, 1f, .5f));
            UiFactory.Place(dealerName.rectTransform, new Vector2(1f, .5f), new Vector2(0f, .5f),
                            new Vector2(6f, 0f), new Vector2(120f, 24f));

            Image arrow = UiFactory.MakePanel(mapRect, "You", new Color(1f, .25f, .25f));
            playerArrow = arrow.rectTransform;
            playerArrow.sizeDelta = new Vector2(16f, 26f);
            Text youName = UiFactory.MakeLabel(playerArrow, "You", 22, TextAnchor.MiddleLeft,
                                               Color.white);
            UiFactory.Place(youName.rectTransform, new Vector2(1f, .5f), new Vector2(0f, .5f),
                            new Vector2(8f, 0f), new Vector2(80f, 26f));

            // Everything is built hidden. Open activates it.
            root.SetActive(false);
        }

        // Rectangles already on the map, in map pixels, for placement.
        private readonly List<Rect> placedLabels = new List<Rect>();

        private void AddLabel(string text, Vector2 uv, Color color, bool stop)
        {
            Image dot = UiFactory.MakePanel(mapRect, "Dot", color);
            RectTransform r = dot.rectTransform;
            r.anchorMin = r.anchorMax = uv;
            r.sizeDelta = stop ? new Vector2(12f, 12f) : new Vector2(8f, 8f);

            // Labels can overlap each other at this zoom level. Try the four
            // cardinal sides and four diagonal corners around the dot and keep
            // the spot that overlaps the placed labels least; spots running off
            // the map edge are penalised.
            int fontSize = stop ? 17 : 20;
            // Example: uv (0.5, 0.5) on the 880 x 880 rect gives dotPos (440, 440). Dots and
            // labels share this pixel space.
            Vector2 dotPos = uv * mapRect.sizeDelta;
            // Example: "Shuttle: A" is 10 characters at font 17, giving w = 10 * 17 * 0.5 + 6 = 91
            // and h = 21.
            float w = text.Length * fontSize * 0.5f + 6f;   // rough width
            float h = fontSize + 4f;
            (Vector2 off, TextAnchor anchor)[] candidates =
            {
                (new Vector2(8f + w / 2f, 0f), TextAnchor.MiddleLeft),
                (new Vector2(-8f - w / 2f, 0f), TextAnchor.MiddleRight),
                (new Vector2(0f, 6f + h / 2f), TextAnchor.MiddleCenter),
                (new Vector2(0f, -6f - h / 2f), TextAnchor.MiddleCenter),
                (new Vector2(6f + w / 2f, 4f + h / 2f), TextAnchor.MiddleLeft),
                (new Vector2(6f + w / 2f, -4f - h / 2f), TextAnchor.MiddleLeft),
                (new Vector2(-6f - w / 2f, 4f + h / 2f), TextAnchor.MiddleRight),
                (new Vector2(-6f - w / 2f, -4f - h / 2f), TextAnchor.MiddleRight),
            };

            // Candidates are tried in order: right, left, above, below, then the four diagonals.
            // Because the comparison is strict, a tie keeps the earlier spot.
            int best = 0;
            float bestScore = float.MaxValue;
            for (int i = 0; i < candidates.Length; i++)
            {
                Vector2 c = dotPos + candidates[i].off;
                Rect rect = new Rect(c.x - w / 2f, c.y - h / 2f, w, h);
                float overlap = 0f;
                foreach (Rect other in placedLabels)
                {
                    float ox = Mathf.Min(rect.xMax, other.xMax) - Mathf.Max(rect.xMin, other.xMin);
                    float oy = Mathf.Min(rect.yMax, other.yMax) - Mathf.Max(rect.yMin, other.yMin);
                    if (ox > 0f && oy > 0f) overlap += ox * oy;
                }
                // A spot that runs off the map adds half the label's area as a penalty, so an
                // on-map spot with a smaller overlap beats it.
                if (rect.xMin < 0f || rect.xMax > mapRect.sizeDelta.x
                    || rect.yMin < 0f || rect.yMax > mapRect.sizeDelta.y)
                    overlap += w * h * 0.5f;
                if (overlap < bestScore) { bestScore = overlap; best = i; }
                // The first spot with no overlap and no penalty wins immediately.
                if (overlap <= 0f) break;
            }

            // A stop's small coloured dot already identifies it, so when even
            // the best spot is crowded its text is not drawn. Landmarks always
            // show.
            if (stop && bestScore > 0f) return;

            Vector2 ctr = dotPos + candidates[best].off;
            // The rectangle is stored in map pixels, the same space as dotPos, so later labels are
            // compared in that space.
            placedLabels.Add(new Rect(ctr.x - w / 2f, ctr.y - h / 2f, w, h));

            // The label is a child of the dot, so its offset is measured from the dot's centre.
            Text label = UiFactory.MakeLabel(r, text, fontSize, candidates[best].anchor, color);
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            UiFactory.Place(label.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                            candidates[best].off, new Vector2(w, h));
            Shadow s = label.gameObject.AddComponent<Shadow>();
            s.effectColor = new Color(0f, 0f, 0f, .9f);
            s.effectDistance = new Vector2(1.5f, -1.5f);
        }

        private void UpdateMarkers()
        {
            PlayerInteractor me = PlayerInteractor.Local;
            if (me == null) return;

            Vector3 p = me.transform.position;
            playerArrow.anchorMin = playerArrow.anchorMax = ToMap(p.x, p.z);
            // World yaw turns clockwise when viewed from above, while a positive UI z rotation
            // turns counter-clockwise, hence the negation. The arrow is taller than wide, so its
            // long axis shows the heading.
            playerArrow.localRotation = Quaternion.Euler(0f, 0f, -me.transform.eulerAngles.y);

            DealerNpc dealer = DealerNpc.Instance;
            // The dot is hidden whenever there is no dealer or the dealer is not available.
            bool showDealer = dealer != null && dealer.IsAvailable;
            dealerDot.gameObject.SetActive(showDealer);
            if (showDealer)
            {
                Vector3 dp = dealer.transform.position;
                dealerDot.anchorMin = dealerDot.anchorMax = ToMap(dp.x, dp.z);
            }
        }
    }
}

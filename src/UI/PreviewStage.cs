using UnityEngine;
using ValviRo.Avatar;

namespace ValviRo.UI
{
    /// <summary>
    /// The avatar picture shown in the menus. A single, fixed place out of
    /// the way of everything: one avatar or model at a time, posed against a
    /// neutral backdrop, lit by a fixed two-point rig that does not belong to
    /// the scene, so the level never changes how a picture is lit.
    ///
    /// It renders into a render texture rather than drawing the avatar in the
    /// UI hierarchy, because a head-and-shoulders portrait can only come from
    /// a real camera.
    ///
    /// The camera is disabled until a picture is wanted and again when the
    /// stage is hidden, so it does not cost a full render per frame while
    /// nobody is looking at it.
    /// </summary>
    public class PreviewStage : MonoBehaviour
    {
        // Far away from the actual level, so nothing in the scene collides
        // with the stage and the stage lights nothing real.
        static readonly Vector3 Origin = new Vector3(5200f, 5000f, 5200f);

        // The stage's own layer: only its two lights light it, and they light nothing else.
        const int StageLayer = 31;

        /// <summary>
        /// Lazily created on first use; there is no DontDestroyOnLoad here, so a scene change that
        /// destroys it leaves a fake-null reference and the next access builds a fresh stage.
        /// </summary>
        static PreviewStage instance;

        public static PreviewStage Instance
        {
            get
            {
                if (instance == null)
                    instance = new GameObject("PreviewStage").AddComponent<PreviewStage>();
                return instance;
            }
        }

        Camera cam;
        RenderTexture target;
        Transform spinner;
        GameObject model;
        AvatarRig rig;
        float spin;
        bool closeUp;
        GameObject podium;

        /// <summary>What the UI paints with RawImage.</summary>
        public RenderTexture Texture { get { return target; } }

        /// <summary>
        /// Everything is built once here and the object is then deactivated, so Update does no work
        /// until ShowAvatar or ShowModel switches it on.
        /// </summary>
        void Awake()
        {
            transform.position = Origin;
            // 560:620, a portrait picture, so it is not squeezed into a tile
            // that is too short for it.
            target = new RenderTexture(560, 620, 24, RenderTextureFormat.ARGB32);
            target.name = "PreviewStageRT";

            // ---- camera, only enabled while a picture is wanted -----------
            var camGo = new GameObject("Camera");
            camGo.transform.SetParent(transform, false);
            cam = camGo.AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            // A dark cool neutral, so the avatar is the subject and the stage
            // still reads as a place.
            cam.backgroundColor = new Color(0.13f, 0.17f, 0.2f, 1f);
            cam.fieldOfView = 30f;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 30f;
            cam.targetTexture = target;
            cam.allowHDR = false;
            cam.enabled = false;

            // ---- the fixed rig: a key and a soft fill, both ours ----------
            var key = new GameObject("Key");
            key.transform.SetParent(transform, false);
            key.transform.localRotation = Quaternion.Euler(35f, -30f, 0f);
            var keyL = key.AddComponent<Light>();
            keyL.type = LightType.Directional;
            keyL.intensity = 1.25f;
            keyL.color = new Color(1f, 0.96f, 0.88f);
            keyL.shadows = LightShadows.None;
            keyL.cullingMask = 1 << StageLayer;

            var fill = new GameObject("Fill");
            fill.transform.SetParent(transform, false);
            fill.transform.localPosition = new Vector3(-2.5f, 1.5f, 4f);
            var fillL = fill.AddComponent<Light>();
            fillL.type = LightType.Point;
            fillL.range = 16f;
            fillL.intensity = 1.2f;
            fillL.color = new Color(0.75f, 0.85f, 1f);
            fillL.shadows = LightShadows.None;
            fillL.cullingMask = 1 << StageLayer;

            // ---- a podium under the avatar, so it is standing somewhere ---
            var p = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            p.name = "Podium";
            // The collider is removed so the podium is a visual only and nothing can hit or rest
            // on it.
            Destroy(p.GetComponent<Collider>());
            p.transform.SetParent(transform, false);
            p.transform.localPosition = new Vector3(0f, -0.03f, 0f);
            p.transform.localScale = new Vector3(1.3f, 0.03f, 1.3f);
            p.GetComponent<Renderer>().sharedMaterial =
                AvatarMaterials.Get(new Color(0.22f, 0.27f, 0.3f), 0.5f);
            podium = p;

            // Awake has already run by now, so later SetActive(true) calls in the Show methods do
            // not rebuild the rig.
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Destroying the spinner takes the avatar rig or shown model with it, since both are
        /// parented under it; a model handed to ShowModel is therefore owned and destroyed by the
        /// stage.
        /// </summary>
        void ClearModel()
        {
            if (spinner != null) Destroy(spinner.gameObject);
            spinner = null;
            model = null;
            rig = null;
        }

        /// <summary>Show the player's avatar. Head and shoulders, or the whole body on the podium.</summary>
        public void ShowAvatar(AvatarLook look, bool headAndShoulders)
        {
            // Activated before ClearModel so the stage is live even on the first call; ClearModel
            // is harmless when nothing is shown yet.
            gameObject.SetActive(true);
            ClearModel();
            closeUp = headAndShoulders;

            spinner = new GameObject("Spinner").transform;
            spinner.SetParent(transform, false);
            rig = AvatarRig.Build(spinner, look);

            // A head-and-shoulders framing never reaches the feet, so the podium would only show
            // as a stray edge.
            podium.SetActive(!headAndShoulders);

            var t = cam.transform;
            if (headAndShoulders)
            {
                // Looking down a little, at a face.
                t.localPosition = new Vector3(0f, 1.66f, 2.25f);
                t.localRotation = Quaternion.Euler(3f, 180f, 0f);
            }
            else
            {
                t.localPosition = new Vector3(0f, 1f, 5f);
                t.localRotation = Quaternion.Euler(1f, 180f, 0f);
            }
            // The starting angle must match the base angle used in Update, otherwise the first
            // frame would jump by a few degrees.
            spinner.localRotation = Quaternion.Euler(0f, headAndShoulders ? -25f : -20f, 0f);
            spin = 0f;
            cam.enabled = true;
            Isolate();
        }

        /// <summary>
        /// Puts everything on the stage on its layer and leaves that layer out of the scene's own
        /// lights, so the sun and the level's lights never change how a picture is lit.
        /// </summary>
        void Isolate()
        {
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) t.gameObject.layer = StageLayer;
            foreach (Light l in FindObjectsByType<Light>())
                if (!l.transform.IsChildOf(transform)) l.cullingMask &= ~(1 << StageLayer);
        }

        /// <summary>
        /// Show a part that came out of the workshop, revolving so every face
        /// of it can be seen.
        /// </summary>
        public void ShowModel(GameObject built)
        {
            gameObject.SetActive(true);
            ClearModel();
            closeUp = false;
            podium.SetActive(false);

            spinner = new GameObject("Spinner").transform;
            spinner.SetParent(transform, false);
            model = built;
            // Parented with worldPositionStays false, so the model's own local pose is kept and
            // only the spinner decides where it sits.
            model.transform.SetParent(spinner, false);

            // Size the camera to the thing, not the other way round, so a
            // shirt and a pair of sunglasses both end up filling the frame.
            var b = new Bounds(model.transform.position, Vector3.zero);
            // Starts from the first renderer's bounds rather than the empty seed, because
            // encapsulating into a zero-size box at the pivot would drag the pivot into the
            // bounds.
            bool hasBounds = false;
            foreach (var r in model.GetComponentsInChildren<Renderer>())
            {
                if (!hasBounds) { b = r.bounds; hasBounds = true; }
                else b.Encapsulate(r.bounds);
            }
            // Centre it on the turntable. A model is usually authored above
            // its own pivot, which is fine on an avatar and not here, because
            // here the pivot is all there is.
            var centre = hasBounds ? b.center - spinner.position : Vector3.zero;
            model.transform.localPosition -= centre;

            // Half the bounds diagonal is a sphere that holds the whole model; the 0.15 floor
            // keeps tiny items from pulling the camera inside the near plane.
            float radius = Mathf.Max(0.15f, b.size.magnitude * 0.5f);
            // Distance at which that sphere fills the vertical field of view, plus 5% margin; e.g.
            // radius 0.5 at 30 degrees gives 0.5 / tan(15) * 1.05, about 1.96.
            float dist = radius / Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.05f;

            // A wide, low thing reads better from above; a tall one from in
            // front, so it is not all one line.
            bool flat = b.size.y < 0.35f * Mathf.Max(b.size.x, b.size.z);
            spinner.localPosition = new Vector3(0f, radius * 0.2f, 0f);
            cam.transform.localPosition = new Vector3(0f,
                flat ? dist * 0.62f : radius * 0.55f, dist * (flat ? 0.85f : 1f));
            // LookAt runs after the spinner is lifted so the camera aims at the new centre, not
            // the old one.
            cam.transform.LookAt(spinner.position);

            spinner.localRotation = Quaternion.Euler(0f, -20f, 0f);
            spin = 0f;
            cam.enabled = true;
            Isolate();
        }

        /// <summary>Stop rendering and put the stage away. Called when the UI closes.</summary>
        public void Hide()
        {
            // The camera can be null if Hide runs before Awake has built it.
            if (cam != null) cam.enabled = false;
            ClearModel();
            gameObject.SetActive(false);
        }

        void Update()
        {
            // Nothing is shown after Hide or before a Show call, so there is nothing to turn.
            if (spinner == null) return;
            // A slow turn. Driven by unscaled time, so it does not care
            // whether the game is paused behind the menu.
            spin += Time.unscaledDeltaTime * 28f;
            spinner.localRotation = Quaternion.Euler(0f, (closeUp ? -25f : -20f) + spin, 0f);
        }

        void OnDestroy()
        {
            // Release frees the GPU memory of the texture; any RawImage still pointing at Texture
            // loses its picture.
            if (target != null) target.Release();
        }
    }
}

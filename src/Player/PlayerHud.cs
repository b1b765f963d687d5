/*
 * Builds and drives the on-screen HUD for the local player. After the first scene loads, the HUD
 * creates itself if none exists and places its labels and rolling bar on the shared overlay. Each
 * frame it polls the local interactor to refresh the prompt and the dealer direction, and it hides
 * an expired notice. Money and inventory text are event-driven: when the local player's components
 * change, the handlers move to the new ones. Notices and rolling progress arrive through static
 * events, which the HUD listens to only while it is enabled.
 */
using UnityEngine;
using UnityEngine.UI;
using ValviRo.Dealer;
using ValviRo.Economy;
using ValviRo.Interaction;

namespace ValviRo.Player
{
    public class PlayerHud : MonoBehaviour
    {
        [SerializeField] private Text promptText;
        [SerializeField] private Text moneyText;
        [SerializeField] private Text inventoryText;
        [SerializeField] private Text noticeText;
        [SerializeField] private Text dealerText;
        /// <summary>
        /// Seconds a notice stays visible; a newer notice restarts the countdown.
        /// </summary>
        [SerializeField] private float noticeDuration = 5f;
        [SerializeField] private GameObject rollingPanel;
        [SerializeField] private Text rollingLabelText;
        [SerializeField] private Image rollingProgressFill;

        /// <summary>
        /// The economy and inventory whose change events this HUD is currently subscribed to; each
        /// frame they are compared with the local player's components so the handlers follow the
        /// player.
        /// </summary>
        private PlayerEconomy trackedEconomy;
        private PlayerInventory trackedInventory;
        /// <summary>
        /// Time.time at which the visible notice is hidden.
        /// </summary>
        private float noticeHideAt;

        /// <summary>
        /// No scene holds the HUD, so it is created after the first scene loads and builds its own
        /// view on the shared overlay, like the other panels.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // Skips creation when a HUD already exists, so only one set of labels lands on the
            // overlay.
            if (FindAnyObjectByType<PlayerHud>() != null) return;
            new GameObject("PlayerHud").AddComponent<PlayerHud>().BuildView();
        }

        private void BuildView()
        {
            Transform hud = ValviRo.UI.UiFactory.Overlay.transform;
            promptText = Label(hud, 26, TextAnchor.MiddleCenter, Color.white, new Vector2(.5f, .5f), new Vector2(0f, -90f), new Vector2(1000f, 40f));
            moneyText = Label(hud, 30, TextAnchor.MiddleRight, ValviRo.UI.UiFactory.AccentColor, new Vector2(1f, 1f), new Vector2(-24f, -24f), new Vector2(320f, 40f));
            inventoryText = Label(hud, 22, TextAnchor.MiddleRight, Color.white, new Vector2(1f, 1f), new Vector2(-24f, -62f), new Vector2(420f, 32f));
            noticeText = Label(hud, 26, TextAnchor.MiddleCenter, new Color(1f, .95f, .7f), new Vector2(.5f, 1f), new Vector2(0f, -96f), new Vector2(1200f, 40f));
            dealerText = Label(hud, 22, TextAnchor.MiddleLeft, new Color(.5f, 1f, .5f), new Vector2(0f, 1f), new Vector2(22f, -104f), new Vector2(480f, 32f));
            // Notice and dealer labels start hidden; OnNotified and UpdateDealer show them when
            // there is something to say.
            noticeText.gameObject.SetActive(false);
            dealerText.gameObject.SetActive(false);

            Image panel = ValviRo.UI.UiFactory.MakePanel(hud, "RollingBar", ValviRo.UI.UiFactory.PanelColor);
            ValviRo.UI.UiFactory.Place(panel.rectTransform, new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(0f, 60f), new Vector2(520f, 64f));
            rollingPanel = panel.gameObject;
            rollingLabelText = Label(panel.transform, 20, TextAnchor.MiddleCenter, Color.white, new Vector2(.5f, 1f), new Vector2(0f, -18f), new Vector2(500f, 28f));
            Image track = ValviRo.UI.UiFactory.MakePanel(panel.transform, "Track", new Color(1f, 1f, 1f, .12f));
            ValviRo.UI.UiFactory.Place(track.rectTransform, new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(0f, 10f), new Vector2(480f, 14f));
            rollingProgressFill = ValviRo.UI.UiFactory.MakePanel(track.transform, "Fill", ValviRo.UI.UiFactory.AccentColor);
            // The fill covers the whole track and is a horizontal filled image, so fillAmount 0.5
            // colours the left half of the 480-wide track.
            ValviRo.UI.UiFactory.Stretch(rollingProgressFill.rectTransform, 0f);
            rollingProgressFill.type = Image.Type.Filled;
            rollingProgressFill.fillMethod = Image.FillMethod.Horizontal;
            // The bar stays hidden until OnRollingProgress receives a non-empty label.
            rollingPanel.SetActive(false);
        }

        /// <summary>
        /// Anchor and pivot both sit at the same normalized point, so pos is an offset from that
        /// point; for example (1,1) with (-24,-24) puts the label's top-right corner 24 units in
        /// from the screen's top-right.
        /// </summary>
        private static Text Label(Transform parent, int size, TextAnchor anchor, Color color, Vector2 at, Vector2 pos, Vector2 box)
        {
            Text t = ValviRo.UI.UiFactory.MakeLabel(parent, string.Empty, size, anchor, color);
            ValviRo.UI.UiFactory.Place(t.rectTransform, at, at, pos, box);
            t.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, .7f);
            return t;
        }

        private void Start()
        {
            // Leaves the money text blank until an economy is tracked and reports its balance.
            if (moneyText != null) moneyText.text = string.Empty;
        }

        private void OnEnable()
        {
            // Subscribed and unsubscribed in pairs, so a disabled HUD gets no static event calls.
            HudNotice.Notified += OnNotified;
            RollingUI.ProgressUpdated += OnRollingProgress;
        }

        private void OnDisable()
        {
            HudNotice.Notified -= OnNotified;
            RollingUI.ProgressUpdated -= OnRollingProgress;
        }

        private void OnDestroy()
        {
            // The player's components outlive the HUD, so their handlers to it go with it.
            if (trackedEconomy != null) trackedEconomy.MoneyChanged -= OnMoneyChanged;
            if (trackedInventory != null) trackedInventory.InventoryChanged -= OnInventoryChanged;
        }

        private void Update()
        {
            // Local is null until the local player spawns; each update below handles a null
            // interactor.
            PlayerInteractor interactor = PlayerInteractor.Local;
            UpdatePrompt(interactor);
            UpdateMoney(interactor);
            UpdateInventory(interactor);
            UpdateNotice();
            UpdateDealer(interactor);
        }

        /// <summary>
        /// Shows distance and direction to the dealer while the dealer is available; hidden otherwise.
        /// </summary>
        private void UpdateDealer(PlayerInteractor interactor)
        {
            if (dealerText == null) return;
            DealerNpc npc = DealerNpc.Instance;
            if (npc == null || interactor == null || !npc.IsAvailable)
            {
                // The activeSelf checks avoid calling SetActive every frame when nothing changes.
                if (dealerText.gameObject.activeSelf) dealerText.gameObject.SetActive(false);
                return;
            }

            Vector3 toNpc = npc.transform.position - interactor.transform.position;
            toNpc.y = 0f;
            // Only the flat direction counts, so height differences don't change the wording. For
            // example 20° reads straight ahead, 45° to your right, -170° behind you, and -90° to
            // your left.
            float angle = Vector3.SignedAngle(interactor.transform.forward, toNpc, Vector3.up);   // + = right
            string dir = Mathf.Abs(angle) < 30f ? "straight ahead"
                : Mathf.Abs(angle) > 150f ? "behind you"
                : angle > 0f ? "to your right" : "to your left";

            // Shows the horizontal distance rounded to whole meters.
            dealerText.text = $"Dealer: {toNpc.magnitude:0}m {dir}";
            if (!dealerText.gameObject.activeSelf) dealerText.gameObject.SetActive(true);
        }

        private void UpdatePrompt(PlayerInteractor interactor)
        {
            if (promptText == null) return;
            string prompt = interactor != null ? interactor.CurrentPrompt : null;
            // A null or empty prompt hides the label.
            promptText.gameObject.SetActive(!string.IsNullOrEmpty(prompt));
            promptText.text = prompt;
        }

        private void UpdateMoney(PlayerInteractor interactor)
        {
            PlayerEconomy economy = interactor != null ? interactor.GetComponent<PlayerEconomy>() : null;
            // Compares raw references instead of using Unity's overloaded equality, so the handler
            // is swapped only when a different component object is found.
            if (!ReferenceEquals(economy, trackedEconomy))
            {
                if (trackedEconomy != null) trackedEconomy.MoneyChanged -= OnMoneyChanged;
                trackedEconomy = economy;
                if (trackedEconomy != null)
                {
                    trackedEconomy.MoneyChanged += OnMoneyChanged;
                    // The event fires only on changes, so the current balance is pushed once right
                    // after subscribing.
                    OnMoneyChanged(trackedEconomy.Money);
                }
                else if (moneyText != null)
                {
                    moneyText.text = string.Empty;
                }
            }
        }

        private void UpdateInventory(PlayerInteractor interactor)
        {
            PlayerInventory inventory = interactor != null ? interactor.GetComponent<PlayerInventory>() : null;
            if (!ReferenceEquals(inventory, trackedInventory))
            {
                if (trackedInventory != null) trackedInventory.InventoryChanged -= OnInventoryChanged;
                trackedInventory = inventory;
                if (trackedInventory != null) trackedInventory.InventoryChanged += OnInventoryChanged;
                // Runs even when the new inventory is null, which clears the text.
                OnInventoryChanged();
            }
        }

        private void UpdateNotice()
        {
            if (noticeText == null || !noticeText.gameObject.activeSelf) return;
            if (Time.time >= noticeHideAt) noticeText.gameObject.SetActive(false);
        }

        private void OnMoneyChanged(int value)
        {
            if (moneyText != null) moneyText.text = $"${value}";
        }

        private void OnInventoryChanged()
        {
            if (inventoryText == null) return;
            float grams = trackedInventory != null ? trackedInventory.GetTotalGrams() : 0f;
            int joints = trackedInventory != null ? trackedInventory.JointCount : 0;
            // Nothing is shown while the player holds no weed and no joints.
            if (grams <= 0f && joints <= 0)
            {
                inventoryText.text = string.Empty;
                return;
            }

            // The format keeps at most one decimal, so 3.0 grams shows as 3g and 2.46 as 2.5g.
            inventoryText.text = $"Weed: {grams:0.#}g | Joints: {joints}";
        }

        private void OnNotified(string message)
        {
            if (noticeText == null) return;
            noticeText.text = message;
            noticeText.gameObject.SetActive(true);
            // A new message replaces the old one and restarts the timer that UpdateNotice checks.
            noticeHideAt = Time.time + noticeDuration;
        }

        private void OnRollingProgress(string label, float progress01)
        {
            if (rollingPanel == null) return;
            // A null or empty label is the hide signal that RollingUI.Hide sends.
            bool visible = !string.IsNullOrEmpty(label);
            rollingPanel.SetActive(visible);
            if (!visible) return;

            if (rollingLabelText != null) rollingLabelText.text = label;
            // Progress is clamped so values outside 0 to 1 can't overfill or underfill the bar.
            if (rollingProgressFill != null) rollingProgressFill.fillAmount = Mathf.Clamp01(progress01);
        }
    }
}

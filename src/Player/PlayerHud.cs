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
        [SerializeField] private float noticeDuration = 5f;
        [SerializeField] private GameObject rollingPanel;
        [SerializeField] private Text rollingLabelText;
        [SerializeField] private Image rollingProgressFill;

        private PlayerEconomy trackedEconomy;
        private PlayerInventory trackedInventory;
        private float noticeHideAt;

        private void Start()
        {
            // Blank until an economy is tracked, so no stale placeholder shows.
            if (moneyText != null) moneyText.text = string.Empty;
        }

        private void OnEnable()
        {
            // Subscribed while enabled, so a disabled HUD misses notices and progress updates.
            HudNotice.Notified += OnNotified;
            RollingUI.ProgressUpdated += OnRollingProgress;
        }

        private void OnDisable()
        {
            HudNotice.Notified -= OnNotified;
            RollingUI.ProgressUpdated -= OnRollingProgress;
        }

        private void Update()
        {
            // Polled each frame because the local player can appear or be replaced after the HUD
            // starts.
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
                if (dealerText.gameObject.activeSelf) dealerText.gameObject.SetActive(false);
                return;
            }

            Vector3 toNpc = npc.transform.position - interactor.transform.position;
            toNpc.y = 0f;
            // Flattened on y so height gaps do not skew the left and right reading.
            float angle = Vector3.SignedAngle(interactor.transform.forward, toNpc, Vector3.up);   // + = right
            // Bands: under 30° ahead, over 150° behind, otherwise the side given by the sign.
            string dir = Mathf.Abs(angle) < 30f ? "straight ahead"
                : Mathf.Abs(angle) > 150f ? "behind you"
                : angle > 0f ? "to your right" : "to your left";

            dealerText.text = $"Dealer: {toNpc.magnitude:0}m {dir}";
            if (!dealerText.gameObject.activeSelf) dealerText.gameObject.SetActive(true);
        }

        private void UpdatePrompt(PlayerInteractor interactor)
        {
            if (promptText == null) return;
            string prompt = interactor != null ? interactor.CurrentPrompt : null;
            promptText.gameObject.SetActive(!string.IsNullOrEmpty(prompt));
            promptText.text = prompt;
        }

        private void UpdateMoney(PlayerInteractor interactor)
        {
            PlayerEconomy economy = interactor != null ? interactor.GetComponent<PlayerEconomy>() : null;
            // Rebinds only when the tracked component changes, moving the handler so there is
            // never a double subscription or a leak.
            if (economy != trackedEconomy)
            {
                if (trackedEconomy != null) trackedEconomy.MoneyChanged -= OnMoneyChanged;
                trackedEconomy = economy;
                if (trackedEconomy != null)
                {
                    trackedEconomy.MoneyChanged += OnMoneyChanged;
                    // Called once on rebind so the value shows before the first change event.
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
            if (inventory != trackedInventory)
            {
                if (trackedInventory != null) trackedInventory.InventoryChanged -= OnInventoryChanged;
                trackedInventory = inventory;
                if (trackedInventory != null) trackedInventory.InventoryChanged += OnInventoryChanged;
                // Refreshes even when the inventory becomes null, which clears the text.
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
            if (grams <= 0f && joints <= 0)
            {
                inventoryText.text = string.Empty;
                return;
            }

            inventoryText.text = $"Weed: {grams:0.#}g | Joints: {joints}";
        }

        private void OnNotified(string message)
        {
            if (noticeText == null) return;
            noticeText.text = message;
            noticeText.gameObject.SetActive(true);
            // Each new notice restarts the timer and replaces the previous text.
            noticeHideAt = Time.time + noticeDuration;
        }

        private void OnRollingProgress(string label, float progress01)
        {
            if (rollingPanel == null) return;
            // A null or empty label means hide; Hide sends null for this reason.
            bool visible = !string.IsNullOrEmpty(label);
            rollingPanel.SetActive(visible);
            if (!visible) return;

            if (rollingLabelText != null) rollingLabelText.text = label;
            if (rollingProgressFill != null) rollingProgressFill.fillAmount = Mathf.Clamp01(progress01);
        }
    }
}

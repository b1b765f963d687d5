/*
 * A networked plant pot whose state lives on the server. A player's interaction sends one of three
 * commands depending on the pot's state: plant, water or harvest. Each command rechecks that state
 * and the player's distance before changing the synced strain, growth and water. On the server,
 * Update advances growth in chunks of a second or more while water remains, and every 15 seconds
 * writes the state to GrowSave under the object's name, which OnStartServer reads back. On every
 * instance, the displayed growth eases toward the synced value and the PlantVisual is redrawn,
 * shown as thirsty when water is zero during growth.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using ValviRo.Audio;
using ValviRo.Economy;
using ValviRo.Interaction;
using ValviRo.Player;
using ValviRo.UI;

namespace ValviRo.World
{
    /// <summary>
    /// One grow pot. Plant a seed, keep it watered, harvest when it's fully grown.
    /// Server-authoritative; the growth and water values are SyncVars.
    /// </summary>
    public class GrowPot : NetworkBehaviour, IInteractable
    {
        public const float GrowSeconds = 300f;     // base seconds to grow, stretched by the strain's high duration
        public const float WaterPerDrink = 150f;   // each watering lasts GrowSeconds/2
        /// <summary>
        /// Holds two waterings; CmdWater caps the level here.
        /// </summary>
        public const float MaxWater = 300f;

        /// <summary>
        /// Pots add themselves when enabled and leave when disabled, so this list holds the active
        /// pots in this process, on server and clients alike.
        /// </summary>
        public static readonly List<GrowPot> All = new List<GrowPot>();

        [SyncVar(hook = nameof(OnVisualChanged))] private string strain = string.Empty;
        /// <summary>
        /// The float hook does nothing, so growth and water changes reach the visual only through
        /// the polling in Update.
        /// </summary>
        [SyncVar(hook = nameof(OnVisualChangedF))] private float growth;  // 0..1
        [SyncVar(hook = nameof(OnVisualChangedF))] private float water;   // 0..MaxWater

        private PlantVisual visual;
        /// <summary>
        /// Server-only accumulator of frame time, spent once it reaches a second.
        /// </summary>
        private float tick;
        private float saveTimer;
        /// <summary>
        /// Growth as currently drawn, lagging behind the synced growth for a smooth transition.
        /// </summary>
        private float shownGrowth;

        public string Strain => strain;
        public float Growth => growth;
        public float Water => water;
        public bool Ready => !string.IsNullOrEmpty(strain) && growth >= 1f;
        public bool Growing => !string.IsNullOrEmpty(strain) && growth < 1f;

        public string InteractPrompt
        {
            get
            {
                if (string.IsNullOrEmpty(strain)) return "[E] Plant a seed";
                if (Ready) return "[E] Harvest the " + strain;
                int percent = Mathf.FloorToInt(growth * 100f);
                if (water <= 0f) return $"[E] Water the {strain}  -  thirsty ({percent}% grown)";
                // Uses the same 290 threshold at which CmdWater refuses, so this prompt offers no
                // [E] action.
                if (water >= 290f) return $"{strain}  -  {percent}% grown, well watered";
                return $"[E] Water the {strain}  -  {percent}% grown";
            }
        }

        public bool CanInteract(PlayerInteractor interactor)
        {
            // Blocks interaction while either menu is open, so the menu pick and a new interaction
            // cannot overlap.
            return !ListMenuUI.IsOpen && !StoreUI.IsOpen;
        }

        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);

        private void Start()
        {
            visual = PlantVisual.Create(transform);
            visual.transform.localPosition = new Vector3(0f, 0.02f, 0f);
            // Snapping sets the drawn growth to the synced value, so a half-grown plant does not
            // grow visibly from zero when it first appears.
            RefreshVisual(snap: true);
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Restore growth across restarts.
            GrowSave.Entry saved = GrowSave.Get(name);
            // A saved strain no longer in the database is ignored, leaving the pot empty. Saved
            // numbers are clamped to their valid ranges.
            if (saved != null && !string.IsNullOrEmpty(saved.strain)
                && StrainDatabase.Exists(saved.strain))
            {
                strain = saved.strain;
                growth = Mathf.Clamp01(saved.growth);
                water = Mathf.Clamp(saved.water, 0f, MaxWater);
            }
        }

        private void Update()
        {
            if (isServer) ServerTick();

            if (visual != null)
            {
                // Visually ease the plant toward the synced growth value.
                shownGrowth = Mathf.MoveTowards(shownGrowth, growth, Time.deltaTime * 0.35f);
                // Redraws while still easing, and every 30th frame otherwise so strain or water
                // changes still show.
                if (!Mathf.Approximately(shownGrowth, growth) || Time.frameCount % 30 == 0)
                    visual.Set(strain, shownGrowth, water <= 0f && Growing);
            }
        }

        [Server]
        private void ServerTick()
        {
            if (string.IsNullOrEmpty(strain)) return;

            tick += Time.deltaTime;
            saveTimer += Time.deltaTime;

            if (tick >= 1f)
            {
                // Keeps the full elapsed time, including any overshoot past one second, so growth
                // follows real time.
                float seconds = tick;
                tick = 0f;
                // The tick is spent even when nothing grows, so time spent dry or fully grown is
                // not banked.
                if (growth < 1f && water > 0f)
                {
                    StrainEffect info = StrainDatabase.Get(strain);
                    // Example: highDuration 60 makes a full grow take 300 × 1.5 = 450 seconds.
                    // Because water drains one per second of growth, it needs 450 water, or three
                    // waterings.
                    float gain = (1f / (GrowSeconds * (1f + info.highDuration / 120f))) * seconds;
                    growth = Mathf.Min(1f, growth + gain);
                    water = Mathf.Max(0f, water - seconds);
                }
            }

            // Runs only while something is planted, because of the early return above.
            if (saveTimer >= 15f)
            {
                saveTimer = 0f;
                GrowSave.Set(name, strain, growth, water);
            }
        }

        // ---------------- interaction (client -> server commands) ----------------

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            if (string.IsNullOrEmpty(strain))
            {
                PlayerInventory inventory = interactor.GetComponent<PlayerInventory>();
                if (inventory == null || inventory.seeds.Count == 0)
                {
                    HudNotice.Show("You have no seeds. Buy some at the Smoke Shack (or order them on your phone).");
                    return;
                }

                // Pick the strain from a menu (lists each kind you own).
                List<string> kinds = new List<string>();
                // Removes duplicates, because the inventory lists one entry per seed.
                foreach (string kind in inventory.seeds)
                    if (!kinds.Contains(kind)) kinds.Add(kind);

                // With only one kind owned, it plants straight away without a menu.
                if (kinds.Count == 1)
                {
                    CmdPlant(kinds[0]);
                    return;
                }

                ListMenuUI.Row[] rows = new ListMenuUI.Row[kinds.Count];
                for (int i = 0; i < kinds.Count; i++)
                {
                    rows[i] = new ListMenuUI.Row
                    {
                        label = kinds[i],
                        hint = StrainDatabase.Get(kinds[i]).kind,
                        right = "x" + inventory.CountSeeds(kinds[i]),
                        enabled = true
                    };
                }
                ListMenuUI.Show("Plant which seed?", "Pick a strain", rows, pick =>
                {
                    ListMenuUI.Close();
                    // The menu index maps straight into kinds, because the rows were built in the
                    // same order.
                    CmdPlant(kinds[pick]);
                }, null);
            }
            else if (Ready) CmdHarvest();
            else CmdWater();
        }

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }

        private bool Near(NetworkConnectionToClient sender)
        {
            // Checks on the server that the sender's player is within 9 units of the pot.
            return ServerReach.Near(sender, transform.position, 9f);
        }

        /// <summary>
        /// No authority is required because any player may use any pot; Mirror fills sender with
        /// the calling connection.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdPlant(string strainId, NetworkConnectionToClient sender = null)
        {
            if (sender?.identity == null || !string.IsNullOrEmpty(strain)) return;
            if (!StrainDatabase.Exists(strainId)) return;
            if (!Near(sender)) return;
            PlayerInventory inventory = sender.identity.GetComponent<PlayerInventory>();
            // The seed is taken only after every other check passes, so a rejected plant costs
            // nothing.
            if (inventory == null || !inventory.ServerConsumeSeed(strainId)) return;

            strain = strainId;
            growth = 0f;
            // A new plant starts with one watering already in it.
            water = WaterPerDrink;
            tick = 0f;
            GrowSave.Set(name, strain, growth, water);
            TargetMessage(sender, $"Planted a {strainId} seed. Keep it watered!", "pickup");
        }

        [Command(requiresAuthority = false)]
        private void CmdWater(NetworkConnectionToClient sender = null)
        {
            if (sender?.identity == null || string.IsNullOrEmpty(strain) || growth >= 1f) return;
            if (!Near(sender)) return;
            if (water >= 290f)
            {
                TargetMessage(sender, "It is well watered already.", "click");
                return;
            }
            // Example: water 200 becomes min(300, 350) = 300.
            water = Mathf.Min(MaxWater, water + WaterPerDrink);
            GrowSave.Set(name, strain, growth, water);
            TargetMessage(sender, $"Watered the {strain}.", "pour");
        }

        [Command(requiresAuthority = false)]
        private void CmdHarvest(NetworkConnectionToClient sender = null)
        {
            if (sender?.identity == null || !Ready) return;
            if (!Near(sender)) return;
            PlayerInventory inventory = sender.identity.GetComponent<PlayerInventory>();
            if (inventory == null) return;

            string yielded = strain;
            // A random 3 to 8, rounded to the nearest half: 5.3 → 10.6 → 11 → 5.5 g.
            float amount = Mathf.Round(Random.Range(3f, 8f) * 2f) / 2f; // half g
            inventory.ServerAddWeed(yielded, amount);

            // Sometimes a harvest returns a spare seed - keeps growing going.
            bool donateSeed = Random.value < 0.35f;
            if (donateSeed) inventory.ServerAddSeed(yielded);

            strain = string.Empty;
            growth = 0f;
            water = 0f;
            // Saves the emptied state at once, so a restart cannot bring back a harvested plant.
            GrowSave.Set(name, strain, growth, water);

            PlayerStats stats = sender.identity.GetComponent<PlayerStats>();
            if (stats != null) stats.ServerAdd(StatKey.Harvests, 1);
            TargetMessage(sender, $"Harvested {amount:0.#} g of {yielded}!" + (donateSeed ? " And a spare seed." : ""), "cash");
        }

        /// <summary>
        /// Runs only on the target client, giving feedback to the acting player alone.
        /// </summary>
        [TargetRpc]
        private void TargetMessage(NetworkConnectionToClient target, string message, string sound)
        {
            HudNotice.Show(message);
            GameAudio.Play(sound, 0.6f, 1f);
        }
        private void OnVisualChanged(string oldValue, string newValue)
        {
            // Snaps only when the strain is cleared, so a harvested plant vanishes at once instead
            // of shrinking away.
            RefreshVisual(snap: newValue != oldValue && string.IsNullOrEmpty(newValue));
        }
        private void OnVisualChangedF(float oldValue, float newValue) { }

        private void RefreshVisual(bool snap)
        {
            // Sync hooks can fire before Start has created the visual.
            if (visual == null) return;
            if (snap) shownGrowth = growth;
            visual.Set(strain, shownGrowth, water <= 0f && Growing);
        }
    }
}

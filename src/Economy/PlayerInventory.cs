using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using ValviRo.Audio;
using ValviRo.Avatar;
using ValviRo.Player;
using ValviRo.UI;

namespace ValviRo.Economy
{
    /// <summary>
    /// What a player owns: weed by strain, rolled joints, seeds, owned gear and cosmetics, the
    /// equipped loadout and the worn look. The server owns it; the worn look and the lighter reach
    /// every copy (other players' avatars are built from them). It is kept under the player's
    /// claimed save key with InventorySaveSystem, loaded when the key is claimed and saved after
    /// each change.
    /// </summary>
    public class PlayerInventory : NetworkBehaviour
    {
        [SyncVar(hook = nameof(OnStateChanged))] private string wornOutfit = CosmeticDatabase.DefaultOutfit;
        [SyncVar(hook = nameof(OnStateChanged))] private string wornHair = CosmeticDatabase.DefaultHair;
        [SyncVar(hook = nameof(OnStateChanged))] private string wornHat = CosmeticDatabase.DefaultHat;
        [SyncVar(hook = nameof(OnStateChanged))] private string wornGlasses = CosmeticDatabase.DefaultGlasses;
        [SyncVar(hook = nameof(OnStateChanged))] private string wornNeck = CosmeticDatabase.DefaultNeck;

        [SyncVar(hook = nameof(OnStateChanged))] private string equippedLighter = GearDatabase.DefaultLighter;
        [SyncVar(hook = nameof(OnStateChanged))] private string equippedPapers = GearDatabase.DefaultPapers;
        [SyncVar(hook = nameof(OnStateChanged))] private string equippedPiece = GearDatabase.DefaultPiece;
        [SyncVar(hook = nameof(OnStateChanged))] private string equippedGrinder = GearDatabase.DefaultGrinder;
        [SyncVar(hook = nameof(OnStateChanged))] private string equippedMat = GearDatabase.DefaultMat;
        [SyncVar(hook = nameof(OnStateChanged))] private string equippedTray = GearDatabase.DefaultTray;

        private readonly SyncList<WeedStack> stacks = new SyncList<WeedStack>();
        private readonly SyncList<string> joints = new SyncList<string>();
        public readonly SyncList<string> seeds = new SyncList<string>();
        private readonly SyncList<string> ownedGear = new SyncList<string>();
        private readonly SyncList<string> ownedCosmetics = new SyncList<string>();

        /// <summary>The claimed save key; empty until claimed, and nothing is saved under an empty key.</summary>
        private string saveKey = string.Empty;

        /// <summary>Raised whenever anything here changes; may fire before the avatar is built.</summary>
        public event Action InventoryChanged;

        public string WornOutfit => wornOutfit;
        public string WornHair => wornHair;
        public string WornHat => wornHat;
        public string WornGlasses => wornGlasses;
        public string WornNeck => wornNeck;

        /// <summary>Changes whenever any worn id changes; compared for equality only.</summary>
        public string LookSignature => wornOutfit + "|" + wornHair + "|" + wornHat + "|" + wornGlasses + "|" + wornNeck;

        public GearItem EquippedLighter => GearDatabase.Get(equippedLighter);
        public GearItem EquippedPapers => GearDatabase.Get(equippedPapers);
        public GearItem EquippedPiece => GearDatabase.Get(equippedPiece);
        public GearItem EquippedGrinder => GearDatabase.Get(equippedGrinder);
        public GearItem EquippedMat => GearDatabase.Get(equippedMat);
        public GearItem EquippedTray => GearDatabase.Get(equippedTray);
        public string EquippedMatId => equippedMat;

        public bool HasBong => equippedPiece != GearDatabase.DefaultPiece;
        public int JointCount => joints.Count;

        /// <summary>Grams a joint takes: the papers' weight less what the tray saves.</summary>
        public float GramsPerJoint => EquippedPapers.value * (1f - EquippedTray.value);

        public bool OwnsGear(string gearId) => GearDatabase.IsDefault(gearId) || ownedGear.Contains(gearId);
        public bool OwnsCosmetic(string cosmeticId) => CosmeticDatabase.IsFree(cosmeticId) || ownedCosmetics.Contains(cosmeticId);
        public bool IsEquipped(string gearId) => Array.IndexOf(Loadout(), gearId) >= 0;
        public bool IsWorn(string cosmeticId) => Array.IndexOf(LookSignature.Split('|'), cosmeticId) >= 0;

        private string[] Loadout() => new[] { equippedGrinder, equippedPapers, equippedMat, equippedPiece, equippedTray, equippedLighter };

        private void Awake()
        {
            Action changed = () => InventoryChanged?.Invoke();
            stacks.Callback += (op, i, a, b) => changed();
            joints.Callback += (op, i, a, b) => changed();
            seeds.Callback += (op, i, a, b) => changed();
            ownedGear.Callback += (op, i, a, b) => changed();
            ownedCosmetics.Callback += (op, i, a, b) => changed();
        }

        private void OnStateChanged(string oldValue, string newValue) => InventoryChanged?.Invoke();

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            CmdIdentify(SystemInfo.deviceUniqueIdentifier);
        }

        /// <summary>I opens the inventory, on the local player only and not while another panel has focus.</summary>
        private void Update()
        {
            if (!isLocalPlayer || UiFocus.IsOpen) return;
            if (Keyboard.current != null && Keyboard.current.iKey.wasPressedThisFrame) ShowInventory();
        }

        /// <summary>
        /// What the player holds: weed by strain, the joints, seeds by strain and the equipped gear.
        /// The rows are information only; a pick closes the list.
        /// </summary>
        private void ShowInventory()
        {
            var rows = new List<ListMenuUI.Row>();
            foreach (string strain in Strains())
                rows.Add(new ListMenuUI.Row { label = strain, hint = "weed", right = $"{GramsOf(strain):0.#}g", enabled = true });
            rows.Add(new ListMenuUI.Row { label = "Joints", right = JointCount.ToString(), enabled = true });
            var seedStrains = new List<string>();
            foreach (string strain in seeds)
            {
                if (seedStrains.Contains(strain)) continue;
                seedStrains.Add(strain);
                rows.Add(new ListMenuUI.Row { label = strain, hint = "seeds", right = "x" + CountSeeds(strain), enabled = true });
            }
            foreach (GearItem gear in new[] { EquippedGrinder, EquippedPapers, EquippedMat, EquippedTray, EquippedPiece, EquippedLighter })
                rows.Add(new ListMenuUI.Row { label = gear.slot.ToString(), right = gear.name, enabled = true });
            ListMenuUI.Show("Inventory", "What you're holding", rows.ToArray(), pick => ListMenuUI.Close());
        }

        /// <summary>
        /// Loads under the connection's save key. The key is claimed per connection, so this is the
        /// same key the wallet uses, whichever claims it first.
        /// </summary>
        [Command]
        private void CmdIdentify(string clientDeviceId, NetworkConnectionToClient sender = null)
        {
            saveKey = SaveKeys.Claim(sender ?? connectionToClient, clientDeviceId);
            if (saveKey.Length == 0) return;
            Apply(InventorySaveSystem.Load(saveKey));
        }

        private void Apply(InventorySaveSystem.InventoryData d)
        {
            Replace(stacks, d.stacks);
            Replace(joints, d.joints);
            Replace(seeds, d.seeds);
            Replace(ownedGear, d.gear);
            Replace(ownedCosmetics, d.cosmetics);
            equippedGrinder = d.equippedGrinder;
            equippedPapers = d.equippedPapers;
            equippedMat = d.equippedMat;
            equippedPiece = d.equippedPiece;
            equippedTray = d.equippedTray;
            equippedLighter = d.equippedLighter;
            wornOutfit = d.wornOutfit;
            wornHair = d.wornHair;
            wornHat = d.wornHat;
            wornGlasses = d.wornGlasses;
            wornNeck = d.wornNeck;
        }

        private static void Replace<T>(SyncList<T> list, List<T> items)
        {
            list.Clear();
            if (items != null) list.AddRange(items);
        }

        [Server]
        private void Save()
        {
            if (saveKey.Length == 0) return;
            InventorySaveSystem.Save(saveKey, new InventorySaveSystem.InventoryData
            {
                equippedGrinder = equippedGrinder, equippedPapers = equippedPapers, equippedMat = equippedMat,
                equippedPiece = equippedPiece, equippedTray = equippedTray, equippedLighter = equippedLighter,
                wornOutfit = wornOutfit, wornHair = wornHair, wornHat = wornHat, wornGlasses = wornGlasses, wornNeck = wornNeck,
                stacks = new List<WeedStack>(stacks), joints = new List<string>(joints), gear = new List<string>(ownedGear),
                cosmetics = new List<string>(ownedCosmetics), seeds = new List<string>(seeds),
            });
        }

        // ---- queries ----

        public float GetTotalGrams()
        {
            float total = 0f;
            foreach (WeedStack s in stacks) total += s.grams;
            return total;
        }

        public float GramsOf(string strain)
        {
            foreach (WeedStack s in stacks) if (s.strainId == strain) return s.grams;
            return 0f;
        }

        /// <summary>The strains held, largest stash first.</summary>
        public List<string> Strains()
        {
            var list = new List<WeedStack>(stacks);
            list.Sort((x, y) => y.grams.CompareTo(x.grams));
            return list.ConvertAll(s => s.strainId);
        }

        public int CountSeeds(string strain)
        {
            int n = 0;
            foreach (string s in seeds) if (s == strain) n++;
            return n;
        }

        /// <summary>Whether some strain, or a 50/50 mix of two, covers a joint of these grams.</summary>
        public bool CanRoll(float grams)
        {
            if (PeekRollStrain(grams) != null) return true;
            int halves = 0;
            foreach (WeedStack s in stacks) if (s.grams >= grams * 0.5f) halves++;
            return halves >= 2;
        }

        /// <summary>The newest joint's strain (or blend), or null with none.</summary>
        public string PeekLastJointStrain() => joints.Count > 0 ? JointId.Blend(joints[joints.Count - 1]) : null;

        /// <summary>The newest joint of the given strain, else the newest of any, else null. Ids may carry @left.</summary>
        public string PeekJoint(string preferredStrain)
        {
            if (joints.Count == 0) return null;
            if (!string.IsNullOrEmpty(preferredStrain))
                for (int i = joints.Count - 1; i >= 0; i--)
                    if (JointId.Blend(joints[i]) == preferredStrain) return joints[i];
            return joints[joints.Count - 1];
        }

        /// <summary>A strain held in at least these grams (the largest stash), or null.</summary>
        public string PeekRollStrain(float grams)
        {
            foreach (string strain in Strains())
                if (GramsOf(strain) >= grams - 0.0001f) return strain;
            return null;
        }

        // ---- server ----

        [Server]
        public bool ServerConsumeJoint(string jointId)
        {
            int i = joints.FindLastIndex(jointId);
            if (i < 0) return false;
            joints.RemoveAt(i);
            Save();
            return true;
        }

        [Server]
        public void ServerAddJoint(string jointId)
        {
            if (string.IsNullOrEmpty(jointId)) return;
            joints.Add(jointId);
            Save();
        }

        [Server]
        public bool ServerConsumeWeed(string strain, float grams)
        {
            if (!Take(strain, grams)) return false;
            Save();
            return true;
        }

        [Server]
        public void ServerAddWeed(string strain, float grams)
        {
            if (string.IsNullOrEmpty(strain) || grams <= 0f) return;
            for (int i = 0; i < stacks.Count; i++)
            {
                if (stacks[i].strainId != strain) continue;
                stacks[i] = new WeedStack { strainId = strain, grams = stacks[i].grams + grams };
                Save();
                return;
            }
            stacks.Add(new WeedStack { strainId = strain, grams = grams });
            Save();
        }

        /// <summary>Takes grams of a strain without saving; a stash used up leaves the list.</summary>
        private bool Take(string strain, float grams)
        {
            for (int i = 0; i < stacks.Count; i++)
            {
                if (stacks[i].strainId != strain) continue;
                float left = stacks[i].grams - grams;
                if (left < -0.0001f) return false;
                if (left <= 0.0001f) stacks.RemoveAt(i);
                else stacks[i] = new WeedStack { strainId = strain, grams = left };
                return true;
            }
            return false;
        }

        [Server]
        public bool ServerConsumeSeed(string strain)
        {
            if (!seeds.Remove(strain)) return false;
            Save();
            return true;
        }

        [Server]
        public void ServerAddSeed(string strain)
        {
            if (string.IsNullOrEmpty(strain)) return;
            seeds.Add(strain);
            Save();
        }

        /// <summary>Rolls a joint of one strain, or of two with half the grams of each.</summary>
        [Server]
        public bool ServerRollJoint(string strainA, string strainBOrNull, float grams)
        {
            bool mix = !string.IsNullOrEmpty(strainBOrNull) && strainBOrNull != strainA;
            if (mix)
            {
                if (GramsOf(strainA) < grams * 0.5f - 0.0001f || GramsOf(strainBOrNull) < grams * 0.5f - 0.0001f) return false;
                Take(strainA, grams * 0.5f);
                Take(strainBOrNull, grams * 0.5f);
            }
            else if (!Take(strainA, grams)) return false;
            joints.Add(JointId.Make(strainA, mix ? strainBOrNull : null));
            Save();
            GetComponent<PlayerStats>()?.ServerAdd(StatKey.JointsRolled);
            return true;
        }

        /// <summary>Rolls from whatever covers the grams: the largest single stash first.</summary>
        [Server]
        public bool ServerRollAnyJoint(float grams)
        {
            string strain = PeekRollStrain(grams);
            if (strain != null) return ServerRollJoint(strain, null, grams);
            List<string> strains = Strains();
            return strains.Count >= 2 && ServerRollJoint(strains[0], strains[1], grams);
        }

        /// <summary>Empties the weed, joints and seeds.</summary>
        [Server]
        public void ServerAdminClearItems()
        {
            stacks.Clear();
            joints.Clear();
            seeds.Clear();
            Save();
        }

        /// <summary>Owns every piece of gear, or goes back to the starting kit.</summary>
        [Server]
        public void ServerAdminGear(bool unlockAll)
        {
            ownedGear.Clear();
            if (unlockAll)
            {
                foreach (GearItem g in GearDatabase.ForSale()) ownedGear.Add(g.id);
            }
            else
            {
                equippedGrinder = GearDatabase.DefaultGrinder;
                equippedPapers = GearDatabase.DefaultPapers;
                equippedMat = GearDatabase.DefaultMat;
                equippedPiece = GearDatabase.DefaultPiece;
                equippedTray = GearDatabase.DefaultTray;
                equippedLighter = GearDatabase.DefaultLighter;
            }
            Save();
        }

        // ---- purchases ----

        /// <summary>Buys (unless owned or free) and wears a cosmetic; delivery adds the delivery fee.</summary>
        public void RequestBuyCosmetic(string cosmeticId, bool delivery) => CmdBuyCosmetic(cosmeticId, delivery);

        /// <summary>Buys (unless owned) and equips gear; delivery adds the delivery fee.</summary>
        public void RequestBuyGear(string gearId, bool delivery) => CmdBuyGear(gearId, delivery);

        /// <summary>Buys one seed of an unlocked strain; delivery adds the gear delivery fee.</summary>
        public void RequestBuySeed(string strain, bool delivery) => CmdBuySeed(strain, delivery);

        [Command]
        private void CmdBuyCosmetic(string cosmeticId, bool delivery)
        {
            if (!CosmeticDatabase.Exists(cosmeticId)) return;
            CosmeticItem item = CosmeticDatabase.Get(cosmeticId);
            if (!OwnsCosmetic(cosmeticId))
            {
                if (!Pay(item.price + (delivery ? CosmeticDatabase.DeliveryFee : 0), item.name)) return;
                ownedCosmetics.Add(cosmeticId);
            }
            switch (item.slot)
            {
                case CosmeticSlot.Hair: wornHair = cosmeticId; break;
                case CosmeticSlot.Hat: wornHat = cosmeticId; break;
                case CosmeticSlot.Glasses: wornGlasses = cosmeticId; break;
                case CosmeticSlot.Neck: wornNeck = cosmeticId; break;
                default: wornOutfit = cosmeticId; break;
            }
            Save();
        }

        [Command]
        private void CmdBuyGear(string gearId, bool delivery)
        {
            if (!GearDatabase.Exists(gearId)) return;
            GearItem item = GearDatabase.Get(gearId);
            if (!OwnsGear(gearId))
            {
                if (!Pay(item.price + (delivery ? GearDatabase.DeliveryFee : 0), item.name)) return;
                ownedGear.Add(gearId);
            }
            switch (item.slot)
            {
                case GearSlot.Grinder: equippedGrinder = gearId; break;
                case GearSlot.Papers: equippedPapers = gearId; break;
                case GearSlot.Mat: equippedMat = gearId; break;
                case GearSlot.Piece: equippedPiece = gearId; break;
                case GearSlot.Tray: equippedTray = gearId; break;
                default: equippedLighter = gearId; break;
            }
            Save();
        }

        [Command]
        private void CmdBuySeed(string strain, bool delivery)
        {
            PlayerEconomy wallet = GetComponent<PlayerEconomy>();
            if (wallet == null || !StrainDatabase.IsUnlocked(strain, wallet.LifetimeEarned)) return;
            if (!Pay(StrainDatabase.SeedPrice(strain) + (delivery ? GearDatabase.DeliveryFee : 0), strain + " seed")) return;
            ServerAddSeed(strain);
        }

        /// <summary>Charges the wallet, counts the purchase and tells the buyer either way.</summary>
        [Server]
        private bool Pay(int price, string what)
        {
            PlayerEconomy wallet = GetComponent<PlayerEconomy>();
            if (wallet == null || !wallet.ServerTrySpend(price))
            {
                TargetPurchase("Not enough cash for " + what + " ($" + price + ").", false);
                return false;
            }
            GetComponent<PlayerStats>()?.ServerAdd(StatKey.ItemsBought);
            TargetPurchase("Bought " + what + " for $" + price + ".", true);
            return true;
        }

        [TargetRpc]
        private void TargetPurchase(string message, bool ok)
        {
            GameAudio.Play(ok ? "cash" : "error", 0.6f, 1f);
            HudNotice.Show(message);
        }
    }
}

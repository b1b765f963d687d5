/*
 * Runs the store as one lazily created singleton panel. Open builds the card once, binds the local
 * player's inventory and wallet, subscribes Refresh to InventoryChanged, builds the tab buttons
 * and shows the first tab. ShowTab fills the entry list from the catalogues and rebuilds one
 * button per entry. Select then runs Refresh for the labels and ShowPreview for the shared
 * PreviewStage. The action button calls Act, which only sends requests to the inventory, so the
 * rows change through Refresh when InventoryChanged fires. Close drops that subscription, hides
 * the preview stage and pops UiFocus.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ValviRo.Avatar;
using ValviRo.Economy;
using ValviRo.Interaction;
using ValviRo.Player;

namespace ValviRo.UI
{
    /// <summary>
    /// The store screen. Surf &amp; Threads sells clothes by slot; the Smoke Shack sells gear by
    /// slot and the seeds of the strains the player has unlocked. Each row shows the name, the
    /// price and whether it is owned, worn or equipped; the selected item turns on the preview
    /// stage, and the button buys it, or wears or equips an owned one for free. Opened away from a
    /// counter (standalone) every purchase is delivered for the delivery fee.
    /// </summary>
    public class StoreUI : MonoBehaviour
    {
        /// <summary>
        /// Chooses the catalogue and the title, which delivery fee applies, and whether Owned and
        /// InUse ask about cosmetics or gear.
        /// </summary>
        public enum Kind { Threads, SmokeShop }

        /// <summary>One line of the catalogue: a cosmetic, a piece of gear or a seed.</summary>
        private struct Entry
        {
            /// <summary>
            /// The catalogue id, passed to the databases for lookups and to the inventory for
            /// purchases.
            /// </summary>
            public string id;
            public string name;
            public string blurb;
            /// <summary>
            /// The base price; Price adds the delivery fee when the store is standalone.
            /// </summary>
            public int price;
            /// <summary>
            /// Marks a seed row. Owned and InUse are always false for seeds, and Price never shows
            /// "Free" for them.
            /// </summary>
            public bool seed;
        }

        static StoreUI instance;

        public static bool IsOpen => instance != null && instance.open;

        GameObject root;
        Text title, moneyText, detailText;
        Button actionButton;
        RectTransform tabBar, list;
        RawImage preview;
        /// <summary>
        /// Rebuilt by BuildTabs on each Open; a tab's position in this list is the index ShowTab
        /// receives.
        /// </summary>
        readonly List<Button> tabs = new List<Button>();
        /// <summary>
        /// One button per entry: rows[i] shows entries[i] and is rebuilt whenever ShowTab runs.
        /// </summary>
        readonly List<Button> rows = new List<Button>();
        readonly List<Entry> entries = new List<Entry>();
        Kind kind;
        bool standalone;
        int tab;
        /// <summary>
        /// Index into entries, kept inside its range by Select.
        /// </summary>
        int selected;
        bool open;
        /// <summary>
        /// Both are looked up from PlayerInteractor.Local on each Open and are null when there is
        /// no local player. Act then does nothing and the cash line stays empty.
        /// </summary>
        PlayerInventory inventory;
        PlayerEconomy wallet;

        /// <summary>standalone: ordered away from a counter, so each purchase costs the delivery fee too.</summary>
        public static void Show(Kind kind, bool standalone)
        {
            // Made on first Show; later calls reuse the same object and rebind it.
            if (instance == null) instance = new GameObject("StoreUI").AddComponent<StoreUI>();
            instance.Open(kind, standalone);
        }

        public static void Close()
        {
            if (instance == null || !instance.open) return;
            instance.open = false;
            instance.root.SetActive(false);
            // Unsubscribed here so inventory changes do not relabel a closed store; Open
            // subscribes again.
            if (instance.inventory != null) instance.inventory.InventoryChanged -= instance.Refresh;
            // The preview stage is shared with other screens, so the model shown here is taken
            // down on close.
            PreviewStage.Instance.Hide();
            UiFocus.Pop(instance);
        }

        void OnDestroy()
        {
            // If destroyed while open, the event subscription and the focus entry are released as
            // Close would have done.
            if (open)
            {
                if (inventory != null) inventory.InventoryChanged -= Refresh;
                UiFocus.Pop(this);
            }
            if (instance == this) instance = null;
        }

        void Open(Kind kind, bool standalone)
        {
            EnsureBuilt();
            // When the store is reopened while already open, the old subscription is dropped
            // first, so Refresh is never subscribed twice.
            if (open && inventory != null) inventory.InventoryChanged -= Refresh;
            this.kind = kind;
            this.standalone = standalone;
            PlayerInteractor me = PlayerInteractor.Local;
            inventory = me != null ? me.GetComponent<PlayerInventory>() : null;
            wallet = me != null ? me.GetComponent<PlayerEconomy>() : null;
            if (inventory != null) inventory.InventoryChanged += Refresh;
            // For example, a standalone Smoke Shack with a fee of 5 reads "Smoke Shack
            // <size=20>(delivered, +$5 an item)</size>".
            title.text = (kind == Kind.Threads ? "Surf & Threads" : "Smoke Shack")
                         + (standalone ? "   <size=20>(delivered, +$" + Fee + " an item)</size>" : string.Empty);
            // Tabs must exist before ShowTab, which colours them by index.
            BuildTabs();
            // Set before ShowTab because Refresh returns at once while open is false.
            open = true;
            root.SetActive(true);
            UiFocus.Push(this, Close);
            ShowTab(0);
        }

        int Fee => kind == Kind.Threads ? CosmeticDatabase.DeliveryFee : GearDatabase.DeliveryFee;

        /// <summary>
        /// The order of these arrays sets both the tab order and the slot each tab index maps to.
        /// The Smoke Shack adds Seeds at index GearSlots.Length, which is 6.
        /// </summary>
        static readonly CosmeticSlot[] ClothesSlots = { CosmeticSlot.Outfit, CosmeticSlot.Hair, CosmeticSlot.Hat, CosmeticSlot.Glasses, CosmeticSlot.Neck };
        static readonly GearSlot[] GearSlots = { GearSlot.Grinder, GearSlot.Papers, GearSlot.Mat, GearSlot.Piece, GearSlot.Tray, GearSlot.Lighter };

        void BuildTabs()
        {
            UiFactory.Remove(tabs);
            var labels = new List<string>();
            if (kind == Kind.Threads) foreach (CosmeticSlot s in ClothesSlots) labels.Add(CosmeticDatabase.SlotLabel(s));
            else
            {
                foreach (GearSlot s in GearSlots) labels.Add(GearDatabase.SlotLabel(s));
                labels.Add("Seeds");
            }
            for (int i = 0; i < labels.Count; i++)
            {
                // Copies the loop index so each tab's lambda keeps its own value.
                int index = i;
                Button b = UiFactory.MakeButton(tabBar, labels[i], () => ShowTab(index), new Vector2(0f, 44f));
                b.GetComponentInChildren<Text>(true).fontSize = 20;
                tabs.Add(b);
            }
        }

        /// <summary>A slot's catalogue: its free starting item first, so it can be put back on, then what is for sale.</summary>
        void ShowTab(int index)
        {
            tab = index;
            entries.Clear();
            if (kind == Kind.Threads)
            {
                // Clothes tab indices map straight into ClothesSlots.
                CosmeticSlot slot = ClothesSlots[index];
                entries.Add(Of(CosmeticDatabase.Get(CosmeticDatabase.DefaultFor(slot))));
                foreach (CosmeticItem c in CosmeticDatabase.ForSale(slot)) entries.Add(Of(c));
            }
            else if (index < GearSlots.Length)
            {
                GearSlot slot = GearSlots[index];
                entries.Add(Of(GearDatabase.Get(GearDatabase.DefaultFor(slot))));
                foreach (GearItem g in GearDatabase.ForSale(slot)) entries.Add(Of(g));
            }
            else
            {
                // Seeds unlock by lifetime earnings; with no wallet, earnings count as 0, so only
                // strains unlocked at zero appear.
                int earned = wallet != null ? wallet.LifetimeEarned : 0;
                foreach (StrainEffect s in StrainDatabase.All)
                    if (StrainDatabase.IsUnlocked(s.strainId, earned))
                        entries.Add(new Entry { id = s.strainId, name = s.strainId + " seed", blurb = "Plant it in a grow pot. " + s.description, price = StrainDatabase.SeedPrice(s.strainId), seed = true });
            }
            // The active tab gets the accent background and every other tab the plain one.
            for (int i = 0; i < tabs.Count; i++)
                tabs[i].GetComponent<Image>().color = UiFactory.RowColor(i == tab);

            // New buttons start with empty labels; Select(0) at the end fills them through
            // Refresh.
            UiFactory.Remove(rows);
            for (int i = 0; i < entries.Count; i++)
            {
                // Copies the loop index so each row's lambda selects its own entry.
                int row = i;
                Button b = UiFactory.MakeButton(list, string.Empty, () => Select(row), new Vector2(0f, 42f));
                Text label = b.GetComponentInChildren<Text>(true);
                label.alignment = TextAnchor.MiddleLeft;
                label.fontSize = 22;
                label.supportRichText = true;
                UiFactory.Fixed(b, 42f);
                rows.Add(b);
            }
            Select(0);
        }

        /// <summary>
        /// Converts a catalogue item to an Entry; seed stays false.
        /// </summary>
        static Entry Of(CosmeticItem c) => new Entry { id = c.id, name = c.name, blurb = c.blurb, price = c.price };
        static Entry Of(GearItem g) => new Entry { id = g.id, name = g.name, blurb = g.blurb, price = g.price };

        void Select(int index)
        {
            // With no entries, the selection, labels and preview are left as they were.
            if (entries.Count == 0) return;
            // For example, an index of 9 on a 4-entry list becomes 3.
            selected = Mathf.Clamp(index, 0, entries.Count - 1);
            Refresh();
            ShowPreview(entries[selected]);
        }

        /// <summary>Row states, the selection, the button and the cash line, after any change.</summary>
        void Refresh()
        {
            // Also guards the InventoryChanged handler, so an event that fires while the store is
            // closed does nothing.
            if (!open) return;
            // Bounded by both lists in case they differ in length.
            for (int i = 0; i < rows.Count && i < entries.Count; i++)
            {
                // For example: "<b>Cap</b>   <color=#BFE8B0>Owned</color>".
                rows[i].GetComponentInChildren<Text>(true).text = "<b>" + entries[i].name + "</b>   <color=#BFE8B0>" + State(entries[i]) + "</color>";
                rows[i].GetComponent<Image>().color = UiFactory.RowColor(i == selected);
            }
            if (entries.Count == 0) return;
            Entry e = entries[selected];
            detailText.text = "<b>" + e.name + "</b>\n" + e.blurb;
            actionButton.GetComponentInChildren<Text>(true).text = Action(e);
        }

        bool Owned(Entry e) => !e.seed && inventory != null
            && (kind == Kind.Threads ? inventory.OwnsCosmetic(e.id) : inventory.OwnsGear(e.id));

        bool InUse(Entry e) => !e.seed && inventory != null
            && (kind == Kind.Threads ? inventory.IsWorn(e.id) : inventory.IsEquipped(e.id));

        /// <summary>
        /// Starting items show "Free"; everything else shows price plus fee when standalone. For
        /// example, a price of 40 with a fee of 10 shows "$50". The &amp;&amp; binds before ?:, so
        /// seeds always take the priced branch.
        /// </summary>
        string Price(Entry e) => (kind == Kind.Threads ? CosmeticDatabase.IsFree(e.id) : GearDatabase.IsDefault(e.id)) && !e.seed
            ? "Free"
            : "$" + (e.price + (standalone ? Fee : 0));

        string State(Entry e)
        {
            // The price, plus the held count when above zero, for example "$20   (you have 3)".
            if (e.seed) return Price(e) + (inventory != null && inventory.CountSeeds(e.id) > 0 ? "   (you have " + inventory.CountSeeds(e.id) + ")" : string.Empty);
            // Checked before Owned, so an item in use reads Worn or Equipped rather than Owned.
            if (InUse(e)) return kind == Kind.Threads ? "Worn" : "Equipped";
            return Owned(e) ? "Owned" : Price(e);
        }

        string Action(Entry e)
        {
            // Checked in the same order as State, so the button text agrees with the row text.
            if (e.seed) return "Buy a seed  " + Price(e);
            if (InUse(e)) return kind == Kind.Threads ? "Wearing it" : "Equipped";
            if (Owned(e)) return kind == Kind.Threads ? "Wear" : "Equip";
            return "Buy  " + Price(e);
        }

        void Act()
        {
            // Sends the same RequestBuy call whether the button reads Buy, Wear or Equip. Owned is
            // not checked here, so how an owned item is handled is up to the inventory.
            if (inventory == null || entries.Count == 0) return;
            Entry e = entries[selected];
            if (e.seed) inventory.RequestBuySeed(e.id, standalone);
            else if (kind == Kind.Threads) inventory.RequestBuyCosmetic(e.id, standalone);
            else inventory.RequestBuyGear(e.id, standalone);
        }

        /// <summary>Clothes on the player's own avatar over what they wear now; gear and seeds as models.</summary>
        void ShowPreview(Entry e)
        {
            PreviewStage stage = PreviewStage.Instance;
            // Seeds and gear are shown as built display models; clothes are shown on an avatar.
            if (e.seed) stage.ShowModel(WeedModels.BuildDisplay(e.id));
            else if (kind == Kind.SmokeShop) stage.ShowModel(GearModels.BuildPreview(GearDatabase.Get(e.id)));
            else
            {
                CosmeticSlot slot = CosmeticDatabase.Get(e.id).slot;
                // Uses the local avatar's preset, or GameSettings.Preset when there is no local
                // avatar.
                AvatarPreset preset = AvatarPresets.Get(PlayerAvatar.Local != null ? PlayerAvatar.Local.PresetIndex : GameSettings.Preset);
                // Only the selected item's slot is swapped in; every other slot keeps what is worn
                // now.
                string outfit = slot == CosmeticSlot.Outfit ? e.id : inventory?.WornOutfit;
                string hair = slot == CosmeticSlot.Hair ? e.id : inventory?.WornHair;
                string hat = slot == CosmeticSlot.Hat ? e.id : inventory?.WornHat;
                string glasses = slot == CosmeticSlot.Glasses ? e.id : inventory?.WornGlasses;
                // ?: binds looser than ??, so DefaultNeck is used only when the inventory is null
                // or nothing is worn on the neck.
                string neck = slot == CosmeticSlot.Neck ? e.id : inventory?.WornNeck ?? CosmeticDatabase.DefaultNeck;
                stage.ShowAvatar(CosmeticDatabase.Apply(preset, outfit, hair, hat, glasses, neck), slot != CosmeticSlot.Outfit);
            }
            // Set after ShowModel or ShowAvatar has run.
            preview.texture = stage.Texture;
        }

        void Update()
        {
            // Redrawn every frame while open, so the cash line follows purchases without an event.
            if (open) moneyText.text = wallet != null ? "$" + wallet.Money : string.Empty;
        }

        void EnsureBuilt()
        {
            if (root != null) return;
            Image card = UiFactory.MakePanel(UiFactory.Overlay.transform, "Store", UiFactory.PanelColor);
            root = card.gameObject;
            // Centred 1400×900 card; the children below are placed from its corners rather than
            // stacked.
            UiFactory.Place(card.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(1400f, 900f));

            title = UiFactory.MakeLabel(card.transform, string.Empty, 40, TextAnchor.MiddleLeft, UiFactory.AccentColor);
            title.supportRichText = true;
            UiFactory.Place(title.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(30f, -16f), new Vector2(1000f, 52f));
            moneyText = UiFactory.MakeLabel(card.transform, string.Empty, 30, TextAnchor.MiddleRight, new Color(.7f, 1f, .7f));
            UiFactory.Place(moneyText.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-30f, -16f), new Vector2(300f, 52f));

            tabBar = UiFactory.NewRect("Tabs", card.transform);
            // A 1340-wide strip; the layout group widens all tabs equally to fill it.
            UiFactory.Place(tabBar, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0f, -80f), new Vector2(1340f, 44f));
            var tabLayout = tabBar.gameObject.AddComponent<HorizontalLayoutGroup>();
            tabLayout.spacing = 6f;
            tabLayout.childControlWidth = true;
            tabLayout.childControlHeight = true;
            tabLayout.childForceExpandWidth = true;

            list = UiFactory.NewRect("Items", card.transform);
            // The item list sits on the left, and the preview, detail text and buttons sit on the
            // right.
            UiFactory.Place(list, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(30f, -140f), new Vector2(700f, 680f));
            UiFactory.VerticalStack(list, 4f, 0);

            preview = UiFactory.NewRect("Preview", card.transform).gameObject.AddComponent<RawImage>();
            UiFactory.Place(preview.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-30f, -140f), new Vector2(560f, 480f));
            detailText = UiFactory.MakeLabel(card.transform, string.Empty, 22, TextAnchor.UpperLeft, Color.white);
            detailText.supportRichText = true;
            UiFactory.Place(detailText.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-30f, -630f), new Vector2(560f, 90f));
            // The same button buys, wears or equips; Refresh sets its text through Action.
            actionButton = UiFactory.MakeButton(card.transform, string.Empty, Act, new Vector2(560f, 60f));
            UiFactory.Place((RectTransform)actionButton.transform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-30f, 100f), new Vector2(560f, 60f));
            Button close = UiFactory.MakeButton(card.transform, "Close  [Esc]", Close, new Vector2(560f, 56f));
            UiFactory.Place((RectTransform)close.transform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-30f, 30f), new Vector2(560f, 56f));
            // Hidden until Open turns it on.
            root.SetActive(false);
        }
    }
}

/*
 * Shows a single shared list panel that is created on first use and then reused. Show builds the
 * card once, replaces the rows, stores the pick callback and optional cash source, turns the card
 * on and pushes it onto UiFocus with Close as its dismiss handler. Row clicks go through Pick,
 * which forwards the index only while the panel is open. Close clears both delegates, hides the
 * card and pops focus. Update redraws the cash line every frame while the panel is open.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ValviRo.Player;

namespace ValviRo.UI
{
    /// <summary>
    /// The shared list panel: a title, a subtitle, one row per choice (label, hint, a right-hand
    /// price or count) and an optional cash readout. Picking a row calls back with its index and
    /// leaves the menu open, so a shop can sell again; callers close it when they are done. It
    /// holds UiFocus while open, so Escape closes it.
    /// </summary>
    public class ListMenuUI : MonoBehaviour
    {
        /// <summary>
        /// Fill copies these strings into the button text once, so changing a Row after Show does
        /// not change the row on screen.
        /// </summary>
        public class Row
        {
            public string label;
            public string hint;
            public string right;
            /// <summary>False greys the row out and it can't be picked.</summary>
            public bool enabled;
        }

        /// <summary>
        /// Created by the Instance getter and set back to null in OnDestroy.
        /// </summary>
        static ListMenuUI instance;

        /// <summary>
        /// Reads the field directly rather than Instance, so asking whether the menu is open never
        /// creates it.
        /// </summary>
        public static bool IsOpen => instance != null && instance.open;

        GameObject root;
        Text title, subtitle, moneyText;
        RectTransform list;
        readonly List<Button> rows = new List<Button>();
        Action<int> onPick;
        Func<int> money;
        bool open;

        static ListMenuUI Instance
        {
            get
            {
                // Unity's overloaded null check also treats a destroyed instance as missing, so a
                // fresh object replaces it.
                if (instance == null) instance = new GameObject("ListMenuUI").AddComponent<ListMenuUI>();
                return instance;
            }
        }

        public static void Show(string title, string subtitle, Row[] rows, Action<int> onPick, Func<int> money = null)
        {
            ListMenuUI m = Instance;
            // The text fields stay null until the card is built, so this must run before they are
            // written.
            m.EnsureBuilt();
            m.title.text = title;
            m.subtitle.text = subtitle;
            m.onPick = onPick;
            m.money = money;
            m.moneyText.gameObject.SetActive(money != null);
            // Rows from any earlier Show are removed before the new ones are built.
            m.Fill(rows);
            m.root.SetActive(true);
            m.open = true;
            // Runs after open is set, so the cash line is filled before the first Update.
            m.RefreshMoney();
            UiFocus.Push(m, Close);
        }

        public static void Close()
        {
            // Returns early when the menu was never shown or is already closed, so a second call
            // does nothing, whether from the button or from Escape.
            if (instance == null || !instance.open) return;
            instance.open = false;
            instance.onPick = null;
            instance.money = null;
            instance.root.SetActive(false);
            UiFocus.Pop(instance);
        }

        void OnDestroy()
        {
            // Pops the focus entry if the object is destroyed while open, so UiFocus keeps no
            // handler for a dead component.
            if (open) UiFocus.Pop(this);
            if (instance == this) instance = null;
        }

        void Update()
        {
            if (open) RefreshMoney();
        }

        void RefreshMoney()
        {
            // The source is polled on each call. For example, a source returning 250 shows "$250".
            if (money != null) moneyText.text = "$" + money();
        }

        void EnsureBuilt()
        {
            if (root != null) return;
            Image card = UiFactory.MakePanel(UiFactory.Overlay.transform, "ListMenu", UiFactory.PanelColor);
            root = card.gameObject;
            UiFactory.Place(card.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(720f, 820f));
            UiFactory.VerticalStack(card.rectTransform, 8f, 24);

            title = UiFactory.MakeLabel(card.transform, string.Empty, 38, TextAnchor.MiddleCenter, UiFactory.AccentColor);
            UiFactory.Fixed(title, 48f);
            subtitle = UiFactory.MakeLabel(card.transform, string.Empty, 22, TextAnchor.MiddleCenter, new Color(1f, 1f, 1f, .75f));
            UiFactory.Fixed(subtitle, 30f);
            moneyText = UiFactory.MakeLabel(card.transform, string.Empty, 24, TextAnchor.MiddleRight, new Color(.7f, 1f, .7f));
            UiFactory.Fixed(moneyText, 30f);

            list = UiFactory.NewRect("Rows", card.transform);
            // With 56-pixel rows and 6-pixel spacing, nine rows fit (9×56 + 8×6 = 552); a tenth
            // needs 614 and overruns the 560 height.
            UiFactory.Fixed(list, 560f);
            UiFactory.VerticalStack(list, 6f, 0);

            UiFactory.Fixed(UiFactory.MakeButton(card.transform, "Close  [Esc]", Close, new Vector2(0f, 52f)), 52f);
            root.SetActive(false);
        }

        void Fill(Row[] items)
        {
            UiFactory.Remove(rows);
            for (int i = 0; i < items.Length; i++)
            {
                Row r = items[i];
                // The for-loop variable is shared across iterations, so each lambda captures its
                // own copy; without it every row would report items.Length.
                int index = i;
                Button b = UiFactory.MakeButton(list, string.Empty, () => Pick(index), new Vector2(0f, 56f));
                // A non-interactable button ignores clicks, so Pick never runs for a disabled row.
                b.interactable = r.enabled;
                Text label = b.GetComponentInChildren<Text>(true);
                label.alignment = TextAnchor.MiddleLeft;
                label.supportRichText = true;
                // For example, label "Grinder" with hint "steel" becomes "<b>Grinder</b>
                // <size=18>steel</size>". An empty hint adds nothing.
                label.text = "<b>" + r.label + "</b>" + (string.IsNullOrEmpty(r.hint) ? string.Empty : "   <size=18>" + r.hint + "</size>");
                if (!r.enabled) label.color = new Color(1f, 1f, 1f, .4f);
                // A second right-aligned label stretched over the button, 10 pixels in from its
                // edges, so the price sits opposite the left-aligned label.
                Text right = UiFactory.MakeLabel(b.transform, r.right ?? string.Empty, 24, TextAnchor.MiddleRight, new Color(.7f, 1f, .7f));
                UiFactory.Stretch(right.rectTransform, 10f);
                UiFactory.Fixed(b, 56f);
                rows.Add(b);
            }
        }

        /// <summary>
        /// The index is the row's position in the array last passed to Show.
        /// </summary>
        void Pick(int index)
        {
            // The callback may close this menu or open another list in its place.
            if (open) onPick?.Invoke(index);
        }
    }
}

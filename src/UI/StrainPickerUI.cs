/*
 * Lets the player choose a strain or a two-strain mix for a joint on a single reusable panel.
 * SoloOptions and MixOptions compute the choices from the inventory as static methods, so they can
 * be used without opening the panel. Open builds the card once and lists the solos followed by
 * every non-null mix. It then pushes UiFocus with Cancel and selects the first row. Select
 * highlights the row, writes its label and shows its model on the shared PreviewStage. Confirm
 * closes the panel and then passes the chosen two strain values to the stored callback, while
 * Cancel only closes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ValviRo.Avatar;
using ValviRo.Economy;
using ValviRo.Player;

namespace ValviRo.UI
{
    /// <summary>
    /// Picks what goes in a joint at the rolling tray: one strain, or a 50/50 mix of two. The
    /// chosen strain or mix turns on the preview stage; Roll confirms it, Escape cancels.
    /// </summary>
    public class StrainPickerUI : MonoBehaviour
    {
        /// <summary>
        /// Created by Show on first use and cleared by OnDestroy.
        /// </summary>
        static StrainPickerUI instance;

        public static bool IsOpen => instance != null && instance.open;

        /// <summary>The strains held in at least these grams.</summary>
        public static List<string> SoloOptions(PlayerInventory inventory, float grams)
        {
            var list = new List<string>();
            foreach (string strain in inventory.Strains())
                if (inventory.GramsOf(strain) >= grams - 0.0001f) list.Add(strain);
            return list;
        }

        /// <summary>
        /// The mixes on offer, each taking half the grams of two strains. The first entry is always
        /// null, rolling it straight with no mix, so a player with one strain and nothing to mix it
        /// with has one solo and one mix option and the tray needs no picker.
        /// </summary>
        public static List<string> MixOptions(PlayerInventory inventory, float grams)
        {
            // A null entry means rolling straight with no mix.
            var list = new List<string> { null };
            List<string> strains = inventory.Strains();
            // j starts at i + 1, so each unordered pair appears once; strains A, B and C give
            // (A,B), (A,C) and (B,C).
            for (int i = 0; i < strains.Count; i++)
                for (int j = i + 1; j < strains.Count; j++)
                    if (inventory.GramsOf(strains[i]) >= grams * 0.5f - 0.0001f && inventory.GramsOf(strains[j]) >= grams * 0.5f - 0.0001f)
                        list.Add(JointId.Make(strains[i], strains[j]));
            return list;
        }

        public static void Show(PlayerInventory inventory, float grams, Action<string, string> onPicked)
        {
            // Made on first use; later calls reuse and refill the same object.
            if (instance == null) instance = new GameObject("StrainPickerUI").AddComponent<StrainPickerUI>();
            instance.Open(inventory, grams, onPicked);
        }

        GameObject root;
        RectTransform list;
        Text chosenText;
        RawImage preview;
        readonly List<string> options = new List<string>();
        readonly List<Image> rows = new List<Image>();
        Action<string, string> onPicked;
        /// <summary>
        /// Index into options, kept inside its range by Select.
        /// </summary>
        int selected;
        bool open;

        void OnDestroy()
        {
            if (open) UiFocus.Pop(this);
            if (instance == this) instance = null;
        }

        void Open(PlayerInventory inventory, float grams, Action<string, string> picked)
        {
            EnsureBuilt();
            onPicked = picked;
            // The list is rebuilt on every Open: solos first, then mixes, in the order those
            // methods return them.
            options.Clear();
            options.AddRange(SoloOptions(inventory, grams));
            foreach (string mix in MixOptions(inventory, grams))
                if (mix != null) options.Add(mix);
            // Rows from the last opening are removed before new ones are built.
            UiFactory.Remove(rows);
            for (int i = 0; i < options.Count; i++)
            {
                // Copies the loop index so each row's lambda selects its own option.
                int index = i;
                // A mix gets a "Mix  " prefix and its JointId label; a solo shows its strain as it
                // is.
                string label = JointId.IsMix(options[i]) ? "Mix  " + JointId.Label(options[i], false) : options[i];
                Button b = UiFactory.MakeButton(list, label, () => Select(index), new Vector2(0f, 48f));
                UiFactory.Fixed(b, 48f);
                rows.Add(b.GetComponent<Image>());
            }
            open = true;
            // Close deactivates this object, so it is switched back on here.
            gameObject.SetActive(true);
            root.SetActive(true);
            // Escape runs Cancel, which closes without calling the callback.
            UiFocus.Push(this, Cancel);
            Select(0);
        }

        void Select(int index)
        {
            // With no options, nothing is highlighted and the preview is left unchanged.
            if (options.Count == 0) return;
            selected = Mathf.Clamp(index, 0, options.Count - 1);
            for (int i = 0; i < rows.Count; i++)
                rows[i].color = UiFactory.RowColor(i == selected);
            chosenText.text = JointId.Label(options[selected], false);
            PreviewStage stage = PreviewStage.Instance;
            // The same display builder takes a single strain or a mix id.
            stage.ShowModel(WeedModels.BuildDisplay(options[selected]));
            preview.texture = stage.Texture;
        }

        /// <summary>Rolls the selected strain or mix.</summary>
        void Confirm()
        {
            if (!open || options.Count == 0) return;
            // Splits the selected solo or mix id into the two values passed to the callback.
            JointId.Strains(options[selected], out string a, out string b);
            // Copied first because Close nulls onPicked.
            Action<string, string> picked = onPicked;
            // Closing before the callback runs means the callback sees IsOpen as false and can
            // open another screen.
            Close();
            picked?.Invoke(a, b);
        }

        void Cancel() => Close();

        void Close()
        {
            // Returns early when already closed, so a second Cancel or Confirm does nothing.
            if (!open) return;
            open = false;
            onPicked = null;
            root.SetActive(false);
            // The preview stage is shared, so the model shown here is taken down.
            PreviewStage.Instance.Hide();
            UiFocus.Pop(this);
            // Deactivating the object also hides the component until Open turns it back on.
            gameObject.SetActive(false);
        }

        void EnsureBuilt()
        {
            // Built once; later openings reuse the card and only rebuild rows.
            if (root != null) return;
            Image card = UiFactory.MakePanel(UiFactory.Overlay.transform, "StrainPicker", UiFactory.PanelColor);
            root = card.gameObject;
            UiFactory.Place(card.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(1100f, 720f));

            Text title = UiFactory.MakeLabel(card.transform, "What are you rolling?", 36, TextAnchor.MiddleCenter, UiFactory.AccentColor);
            UiFactory.Place(title.rectTransform, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0f, -16f), new Vector2(1000f, 48f));

            list = UiFactory.NewRect("Options", card.transform);
            // With 48-pixel rows and 6-pixel spacing, nine rows fit (9×48 + 8×6 = 480); a tenth
            // needs 534 and overruns the 520 height.
            UiFactory.Place(list, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(30f, -80f), new Vector2(460f, 520f));
            UiFactory.VerticalStack(list, 6f, 0);

            preview = UiFactory.NewRect("Preview", card.transform).gameObject.AddComponent<RawImage>();
            UiFactory.Place(preview.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-30f, -80f), new Vector2(480f, 520f));
            chosenText = UiFactory.MakeLabel(card.transform, string.Empty, 26, TextAnchor.MiddleCenter, Color.white);
            UiFactory.Place(chosenText.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-30f, 84f), new Vector2(480f, 36f));

            Button roll = UiFactory.MakeButton(card.transform, "Roll it", Confirm, new Vector2(300f, 56f));
            // The right edge is pinned 10 pixels left of bottom centre, and Cancel mirrors it on
            // the right, leaving a 20-pixel gap between them.
            UiFactory.Place((RectTransform)roll.transform, new Vector2(.5f, 0f), new Vector2(1f, 0f), new Vector2(-10f, 20f), new Vector2(300f, 56f));
            Button cancel = UiFactory.MakeButton(card.transform, "Cancel  [Esc]", Cancel, new Vector2(300f, 56f));
            UiFactory.Place((RectTransform)cancel.transform, new Vector2(.5f, 0f), new Vector2(0f, 0f), new Vector2(10f, 20f), new Vector2(300f, 56f));
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValviRo.UI
{
    /// <summary>
    /// Builds every script-made panel: one shared screen-space overlay canvas and the makers for
    /// labels, panels, buttons, sliders and fields on it. Positions are in reference pixels of a
    /// 1920x1080 screen.
    /// </summary>
    public static class UiFactory
    {
        /// <summary>Card background.</summary>
        public static readonly Color PanelColor = new Color(0.07f, 0.09f, 0.10f, 0.94f);
        /// <summary>Titles, progress and the selected row.</summary>
        public static readonly Color AccentColor = new Color(0.55f, 0.90f, 0.50f);
        static readonly Color ButtonColor = new Color(1f, 1f, 1f, 0.10f);

        static Canvas overlay;

        /// <summary>
        /// The HUD canvas, made on first use with its scaler, raycaster and an event system, so
        /// clicks reach the buttons.
        /// </summary>
        public static Canvas Overlay
        {
            get
            {
                if (overlay != null) return overlay;
                var go = new GameObject("UiOverlay");
                overlay = go.AddComponent<Canvas>();
                overlay.renderMode = RenderMode.ScreenSpaceOverlay;
                overlay.sortingOrder = 10;
                var scaler = go.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.matchWidthOrHeight = 0.5f;
                go.AddComponent<GraphicRaycaster>();
                if (UnityEngine.Object.FindAnyObjectByType<EventSystem>() == null)
                    new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
                return overlay;
            }
        }

        public static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        public static Text MakeLabel(Transform parent, string text, int fontSize, TextAnchor anchor, Color color)
        {
            Text label = NewRect("Label", parent).gameObject.AddComponent<Text>();
            label.text = text;
            label.fontSize = fontSize;
            label.alignment = anchor;
            label.color = color;
            // Labels never eat clicks meant for the buttons under them.
            label.raycastTarget = false;
            return label;
        }

        public static Image MakePanel(Transform parent, string name, Color color)
        {
            Image image = NewRect(name, parent).gameObject.AddComponent<Image>();
            image.color = color;
            return image;
        }

        /// <summary>One anchor point, a pivot, a position from the anchor and a fixed size.</summary>
        public static void Place(RectTransform rt, Vector2 anchor, Vector2 pivot, Vector2 anchoredPosition, Vector2 size)
        {
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = anchoredPosition;
            rt.sizeDelta = size;
        }

        /// <summary>Fills the parent, inset on all sides.</summary>
        public static void Stretch(RectTransform rt, float inset)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }

        /// <summary>Stacks the children down the card at their fixed heights, full width.</summary>
        public static void VerticalStack(RectTransform rt, float spacing, int padding)
        {
            var stack = rt.gameObject.AddComponent<VerticalLayoutGroup>();
            stack.spacing = spacing;
            stack.padding = new RectOffset(padding, padding, padding, padding);
            stack.childAlignment = TextAnchor.UpperCenter;
            stack.childControlWidth = true;
            stack.childControlHeight = true;
            stack.childForceExpandWidth = true;
            stack.childForceExpandHeight = false;
        }

        /// <summary>Gives a child of a stack its fixed height.</summary>
        public static LayoutElement Fixed(Component c, float height)
        {
            var element = c.gameObject.AddComponent<LayoutElement>();
            element.minHeight = height;
            element.preferredHeight = height;
            return element;
        }

        public static Button MakeButton(Transform parent, string label, Action onClick, Vector2 size)
        {
            Image background = MakePanel(parent, "Button", ButtonColor);
            background.rectTransform.sizeDelta = size;
            var button = background.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            if (onClick != null) button.onClick.AddListener(() => onClick());
            Text text = MakeLabel(background.transform, label, 26, TextAnchor.MiddleCenter, Color.white);
            Stretch(text.rectTransform, 4f);
            return button;
        }

        public static Slider MakeSlider(Transform parent, float min, float max, float value,
            UnityEngine.Events.UnityAction<float> onChanged, Vector2 size)
        {
            Image track = MakePanel(parent, "Slider", new Color(1f, 1f, 1f, 0.12f));
            track.rectTransform.sizeDelta = size;
            Image fill = MakePanel(track.transform, "Fill", AccentColor);
            Stretch(fill.rectTransform, 0f);
            var slider = track.gameObject.AddComponent<Slider>();
            slider.fillRect = fill.rectTransform;
            slider.minValue = min;
            slider.maxValue = max;
            // The start value is set before the listener, so building the menu changes nothing.
            slider.value = value;
            slider.onValueChanged.AddListener(onChanged);
            return slider;
        }

        /// <summary>The background of a row or tab button: the picked one in the accent colour.</summary>
        public static Color RowColor(bool picked) => picked ? new Color(AccentColor.r, AccentColor.g, AccentColor.b, 0.35f) : ButtonColor;

        /// <summary>Takes away rows built for an old list: hidden at once, destroyed at the end of the frame.</summary>
        public static void Remove<T>(List<T> made) where T : Component
        {
            foreach (T c in made)
            {
                c.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(c.gameObject);
            }
            made.Clear();
        }

        /// <summary>A one-line text field with a greyed placeholder; onEndEdit gets the text on Enter or leaving it.</summary>
        public static InputField MakeInputField(Transform parent, string text, string placeholder,
            Action<string> onEndEdit, Vector2 size)
        {
            Image background = MakePanel(parent, "Field", new Color(1f, 1f, 1f, 0.14f));
            background.rectTransform.sizeDelta = size;
            Text shown = MakeLabel(background.transform, string.Empty, 26, TextAnchor.MiddleLeft, Color.white);
            Stretch(shown.rectTransform, 10f);
            shown.supportRichText = false;
            Text hint = MakeLabel(background.transform, placeholder, 26, TextAnchor.MiddleLeft, new Color(1f, 1f, 1f, 0.35f));
            Stretch(hint.rectTransform, 10f);
            var field = background.gameObject.AddComponent<InputField>();
            field.textComponent = shown;
            field.placeholder = hint;
            field.text = text;
            if (onEndEdit != null) field.onEndEdit.AddListener(v => onEndEdit(v));
            return field;
        }
    }
}

// Stand-in for uGUI's controls: Selectable, Button, Slider and InputField (part of the UnityEngine
// stand-in, see README). Button.Click and InputField.Submit stand in for a user's click and Enter key.
using System;
using System.Text;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }

        /// <summary>interactable, and no enabled CanvasGroup above (up to one ignoring its parents) forbids it.</summary>
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform t = transform; t != null; t = t.m_Parent)
                foreach (Component c in t.m_GameObject.components)
                    if (c is CanvasGroup g && !g.destroyed && g.enabled)
                    {
                        if (!g.interactable) return false;
                        if (g.ignoreParentGroups) return true;
                    }
            return true;
        }

        /// <summary>Runs a user-triggered event the way the EventSystem does: an exception is logged, not thrown.</summary>
        private protected void RunUserEvent(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e, this); }
        }
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        /// <summary>Stand-in for a user's click: invokes onClick only if the button is active, enabled and interactable.</summary>
        public void Click()
        {
            if (!IsActive() || !IsInteractable()) return;
            RunUserEvent(m_OnClick.Invoke);
        }
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }

        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        [SerializeField] float m_MinValue;
        [SerializeField] float m_MaxValue = 1f;
        [SerializeField] bool m_WholeNumbers;
        [SerializeField] float m_Value;
        [SerializeField] Direction m_Direction = Direction.LeftToRight;
        [SerializeField] RectTransform m_FillRect, m_HandleRect;
        SliderEvent m_OnValueChanged = new SliderEvent();

        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public float minValue { get => m_MinValue; set { if (m_MinValue == value) return; m_MinValue = value; Set(m_Value, true); UpdateVisuals(); } }
        public float maxValue { get => m_MaxValue; set { if (m_MaxValue == value) return; m_MaxValue = value; Set(m_Value, true); UpdateVisuals(); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { if (m_WholeNumbers == value) return; m_WholeNumbers = value; Set(m_Value, true); UpdateVisuals(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public RectTransform fillRect { get => m_FillRect; set { m_FillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }

        /// <summary>Setting clamps (and rounds with wholeNumbers); onValueChanged runs when the value changed.</summary>
        public float value
        {
            get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value;
            set => Set(value, true);
        }

        public float normalizedValue
        {
            get => Mathf.Approximately(m_MinValue, m_MaxValue) ? 0f : Mathf.InverseLerp(m_MinValue, m_MaxValue, value);
            set => this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value);
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool sendCallback)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_WholeNumbers) v = Mathf.Round(v);
            if (m_Value == v) return;
            m_Value = v;
            UpdateVisuals();
            if (sendCallback) m_OnValueChanged.Invoke(v);
        }

        void OnEnable()
        {
            Set(m_Value, false);
            UpdateVisuals();
        }

        /// <summary>Moves the fill's max anchor (or an Image.Type.Filled fill amount) and the handle's anchors to the value.</summary>
        void UpdateVisuals()
        {
            int axis = m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;
            bool reverse = m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;
            float n = normalizedValue;
            if (m_FillRect != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                Image fillImage = m_FillRect.GetComponent<Image>();
                if (fillImage != null && fillImage.type == Image.Type.Filled) fillImage.fillAmount = n;
                else if (reverse) min[axis] = 1f - n;
                else max[axis] = n;
                m_FillRect.anchorMin = min;
                m_FillRect.anchorMax = max;
            }
            if (m_HandleRect != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                min[axis] = max[axis] = reverse ? 1f - n : n;
                m_HandleRect.anchorMin = min;
                m_HandleRect.anchorMax = max;
            }
        }
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }

        [SerializeField] string m_Text = string.Empty;
        [SerializeField] Text m_TextComponent;
        [SerializeField] Graphic m_Placeholder;
        OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        SubmitEvent m_OnEndEdit = new SubmitEvent();

        public int characterLimit { get; set; }
        public ContentType contentType { get; set; } = ContentType.Standard;
        public LineType lineType { get; set; } = LineType.SingleLine;
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }

        /// <summary>Setting filters by lineType, contentType and characterLimit, then notifies onValueChanged if it changed.</summary>
        public string text { get => m_Text; set => SetText(value, true); }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        /// <summary>Stand-in for pressing Enter in the focused field: onEndEdit gets the current text.</summary>
        public void Submit()
        {
            if (!IsActive() || !IsInteractable()) return;
            RunUserEvent(() => m_OnEndEdit.Invoke(m_Text));
        }

        void OnEnable() => UpdateLabel();

        void SetText(string value, bool sendCallback)
        {
            value = Filter(value ?? string.Empty);
            if (value == m_Text) return;
            m_Text = value;
            UpdateLabel();
            if (sendCallback) m_OnValueChanged.Invoke(m_Text);
        }

        string Filter(string value)
        {
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (characterLimit > 0 && sb.Length >= characterLimit) break;
                if (c == '\0' || (lineType == LineType.SingleLine && (c == '\n' || c == '\r' || c == '\t'))) continue;
                if (Accepts(sb, c)) sb.Append(c);
            }
            return sb.ToString();
        }

        bool Accepts(StringBuilder sb, char c)
        {
            switch (contentType)
            {
                case ContentType.IntegerNumber:
                case ContentType.Pin:
                    return (c >= '0' && c <= '9') || (c == '-' && sb.Length == 0);
                case ContentType.DecimalNumber:
                    return (c >= '0' && c <= '9') || (c == '-' && sb.Length == 0) || (c == '.' && sb.ToString().IndexOf('.') < 0);
                case ContentType.Alphanumeric:
                    return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
                default:
                    return true;
            }
        }

        void UpdateLabel()
        {
            // Only ContentType.Password is masked in this stub; in Unity, Pin also sets the
            // password input type, so a Pin field's label shows asterisks too.
            if (m_TextComponent != null)
                m_TextComponent.text = contentType == ContentType.Password ? new string('*', m_Text.Length) : m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = m_Text.Length == 0;
        }
    }
}

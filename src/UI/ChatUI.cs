using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ValviRo.Avatar;
using ValviRo.Player;

namespace ValviRo.UI
{
    /// <summary>
    /// The chat log in the lower left: the last lines said, each with its speaker, your own in the
    /// accent colour. It fades away a while after the last message. T opens a chat line under it.
    /// </summary>
    public class ChatUI : MonoBehaviour
    {
        const int MaxLines = 8;
        const float ShowSeconds = 12f;

        static ChatUI instance;

        readonly List<string> lines = new List<string>();
        Text log;
        CanvasGroup group;
        float hideAt;
        InputField line;

        static ChatUI Instance
        {
            get
            {
                if (instance == null) instance = new GameObject("ChatUI").AddComponent<ChatUI>();
                return instance;
            }
        }

        /// <summary>Adds a line; isLocal marks your own.</summary>
        public static void Post(string senderName, string text, bool isLocal)
        {
            Instance.Add(senderName, text, isLocal);
        }

        /// <summary>
        /// Opens the chat line. It holds UiFocus, so movement and Escape are its own; Enter says the
        /// line and closes it, Escape or an empty line closes it unsaid.
        /// </summary>
        public static void OpenLine()
        {
            ChatUI c = Instance;
            if (c.line == null)
            {
                c.line = UiFactory.MakeInputField(UiFactory.Overlay.transform, string.Empty, "Say something", c.Send, new Vector2(560f, 44f));
                UiFactory.Place((RectTransform)c.line.transform, Vector2.zero, Vector2.zero, new Vector2(22f, 66f), new Vector2(560f, 44f));
            }
            c.line.text = string.Empty;
            c.line.gameObject.SetActive(true);
            UiFocus.Push(c, c.CloseLine);
        }

        void Send(string text)
        {
            CloseLine();
            if (!string.IsNullOrWhiteSpace(text)) PlayerAvatar.Local?.Say(text);
        }

        void CloseLine()
        {
            line.gameObject.SetActive(false);
            UiFocus.Pop(this);
        }

        void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        void Add(string senderName, string text, bool isLocal)
        {
            if (log == null) Build();
            string color = isLocal ? ColorUtility.ToHtmlStringRGB(UiFactory.AccentColor) : "FFE9A8";
            lines.Add("<color=#" + color + "><b>" + senderName + (isLocal ? " (you)" : string.Empty) + ":</b></color> " + text);
            if (lines.Count > MaxLines) lines.RemoveAt(0);
            log.text = string.Join("\n", lines);
            hideAt = Time.unscaledTime + ShowSeconds;
            group.alpha = 1f;
            log.transform.parent.gameObject.SetActive(true);
        }

        void Update()
        {
            if (group == null || group.alpha <= 0f) return;
            // The last two seconds fade it out.
            group.alpha = Mathf.Clamp01((hideAt - Time.unscaledTime) / 2f);
            if (group.alpha <= 0f) log.transform.parent.gameObject.SetActive(false);
        }

        void Build()
        {
            Image panel = UiFactory.MakePanel(UiFactory.Overlay.transform, "Chat", new Color(0f, 0f, 0f, 0.35f));
            UiFactory.Place(panel.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(22f, 120f), new Vector2(560f, 230f));
            panel.raycastTarget = false;
            group = panel.gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            log = UiFactory.MakeLabel(panel.transform, string.Empty, 20, TextAnchor.LowerLeft, Color.white);
            log.supportRichText = true;
            UiFactory.Stretch(log.rectTransform, 10f);
        }
    }
}

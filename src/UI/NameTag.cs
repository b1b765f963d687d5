using UnityEngine;

namespace ValviRo.UI
{
    /// <summary>
    /// The name over a player's head: a TextMesh that turns to face the camera, green while the
    /// player is speaking, with a speech bubble above it for a few seconds after they chat. It
    /// hangs from the player root, so it survives rig rebuilds.
    /// </summary>
    public class NameTag : MonoBehaviour
    {
        static readonly Color NameColor = new Color(1f, 1f, 1f, 0.92f);
        static readonly Color SpeakingColor = new Color(0.55f, 1f, 0.5f, 1f);
        const int BubbleWidth = 28;

        TextMesh nameText;
        TextMesh bubbleText;
        float bubbleHideAt;

        public static NameTag Create(Transform parent, float height)
        {
            var go = new GameObject("NameTag");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, height, 0f);
            var tag = go.AddComponent<NameTag>();
            tag.nameText = MakeText(go.transform, "Name", Vector3.zero, 0.045f);
            tag.bubbleText = MakeText(go.transform, "Bubble", new Vector3(0f, 0.22f, 0f), 0.035f);
            tag.bubbleText.gameObject.SetActive(false);
            return tag;
        }

        static TextMesh MakeText(Transform parent, string name, Vector3 pos, float size)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            var text = go.AddComponent<TextMesh>();
            // Unity's built-in font; its material draws with the GUI/Text shader.
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.GetComponent<MeshRenderer>().sharedMaterial = text.font != null ? text.font.material : null;
            text.fontSize = 48;
            text.characterSize = size;
            text.anchor = TextAnchor.LowerCenter;
            text.alignment = TextAlignment.Center;
            text.color = NameColor;
            return text;
        }

        public void SetName(string name) => nameText.text = name;

        /// <summary>Hidden for the local player, who would only see it from inside.</summary>
        public void SetVisible(bool visible) => gameObject.SetActive(visible);

        public void SetSpeaking(bool speaking) => nameText.color = speaking ? SpeakingColor : NameColor;

        public void ShowBubble(string text, float seconds)
        {
            bubbleText.text = Wrap(text);
            bubbleText.gameObject.SetActive(true);
            bubbleHideAt = Time.time + seconds;
        }

        /// <summary>Breaks the text into lines of about BubbleWidth characters at spaces.</summary>
        static string Wrap(string text)
        {
            var sb = new System.Text.StringBuilder();
            int lineLength = 0;
            foreach (string word in text.Split(' '))
            {
                if (lineLength > 0 && lineLength + word.Length + 1 > BubbleWidth)
                {
                    sb.Append('\n');
                    lineLength = 0;
                }
                else if (lineLength > 0)
                {
                    sb.Append(' ');
                    lineLength++;
                }
                sb.Append(word);
                lineLength += word.Length;
            }
            return sb.ToString();
        }

        void LateUpdate()
        {
            if (bubbleText.gameObject.activeSelf && Time.time >= bubbleHideAt) bubbleText.gameObject.SetActive(false);
            Camera cam = Camera.main;
            if (cam == null) return;
            // Faces the same way as the camera, so the text reads left to right from its view.
            transform.rotation = Quaternion.LookRotation(cam.transform.forward, Vector3.up);
        }
    }
}

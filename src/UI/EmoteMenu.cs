/*
 * Creates one emote component after each scene load if none exists, and opens a list menu of
 * emotes when N is pressed while the local player exists and no UI has focus. One row is built per
 * table entry, and the picked row index maps straight back into the same table to play that emote
 * on the local avatar.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using ValviRo.Avatar;
using ValviRo.Interaction;
using ValviRo.Player;

namespace ValviRo.UI
{
    /// <summary>N opens the body-language emote wheel.</summary>
    public class EmoteMenu : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (FindAnyObjectByType<EmoteMenu>() != null) return;
            new GameObject("EmoteMenu").AddComponent<EmoteMenu>();
        }

        /// <summary>
        /// Each entry is a label, a hotkey letter used only as the row hint (empty means no hint)
        /// and the id handed unchanged to DoEmote.
        /// </summary>
        private static readonly (string, string, int)[] Emotes =
        {
            ("Wave","Z",1), ("Dance","X",2), ("Cheer","C",3),
            ("Point","",4), ("Shrug","",5), ("Facepalm","",6),
            ("Clap","",7), ("Bow","",8), ("Flex","",10)
        };

        private void Update()
        {
            if (PlayerInteractor.Local == null || UiFocus.IsOpen) return;
            var k = Keyboard.current;
            if (k != null && k.nKey.wasPressedThisFrame) Open();
        }

        public static void Open()
        {
            var rows = new ListMenuUI.Row[Emotes.Length];
            for (int i = 0; i < Emotes.Length; i++)
                rows[i] = new ListMenuUI.Row { label = Emotes[i].Item1, hint = Emotes[i].Item2.Length > 0 ? "hotkey [" + Emotes[i].Item2 + "]" : "", right = "", enabled = true };
            ListMenuUI.Show("Emotes", "Show the island how you feel", rows, pick =>
            {
                // The menu closes before the emote plays; pick indexes Emotes directly because the
                // rows were built in table order.
                ListMenuUI.Close();
                PlayerAvatar.Local?.DoEmote(Emotes[pick].Item3);
            });
        }
    }
}

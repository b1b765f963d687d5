using System;
using System.Collections.Generic;
using UnityEngine;
using ValviRo.Interaction;

namespace ValviRo.Player
{
    /// <summary>
    /// Mouse-centric UI: whichever panel is open owns the cursor and ESC. Panels push on open and
    /// pop on close; the stack picks the top panel as the Escape target.
    /// </summary>
    public static class UiFocus
    {
        private struct Entry
        {
            public object owner;
            public Action onEscape;      // null = ESC is consumed without action
        }

        private static readonly List<Entry> stack = new List<Entry>();
        private static readonly object LockKey = new object();

        public static bool IsOpen => stack.Count > 0;

        /// <summary>Diagnostic: owner type names bottom-to-top.</summary>
        public static string Describe()
        {
            var names = new List<string>();
            foreach (Entry e in stack)
                names.Add(e.owner != null ? e.owner.GetType().Name : "null");
            return string.Join(", ", names);
        }

        public static void Push(object owner, Action onEscape)
        {
            // Re-pushing an owner moves it to the top instead of adding a duplicate.
            Remove(owner);
            stack.Add(new Entry { owner = owner, onEscape = onEscape });
            Apply();
        }

        public static void Pop(object owner)
        {
            // Lock and cursor state are reapplied only when something was actually removed.
            if (Remove(owner)) Apply();
        }

        /// <summary>ESC: returns true when a panel handled it (top of stack claims escape).</summary>
        public static bool HandleEscape()
        {
            if (stack.Count == 0) return false;
            // The top panel always consumes ESC, even with a null callback, so ESC never reaches
            // the game while a panel is open.
            stack[stack.Count - 1].onEscape?.Invoke();
            return true;
        }

        public static void Clear()
        {
            stack.Clear();
            Apply();
        }

        private static bool Remove(object owner)
        {
            for (int i = stack.Count - 1; i >= 0; i--)
            {
                if (stack[i].owner == owner)
                {
                    stack.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        private static void Apply()
        {
            PlayerInteractor local = PlayerInteractor.Local;
            PlayerController pc = local != null ? local.GetComponent<PlayerController>() : null;
            // With no local player yet, nothing is applied; the next Push or Pop applies the
            // state.
            if (pc == null) return;
            bool open = stack.Count > 0;
            // One shared key for the whole stack: the locks release only when the last panel
            // closes.
            pc.LockLook(LockKey, open);
            pc.LockMovement(LockKey, open);
            Cursor.lockState = open ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = open;
        }
    }
}

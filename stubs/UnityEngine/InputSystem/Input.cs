// Stand-in for the Input System package's Keyboard and Mouse (part of the UnityEngine stand-in, see
// README). A test or a try presses, holds and releases keys with Press/Release and moves the mouse
// with MoveBy; the change lands at the start of the next frame, so wasPressedThisFrame is true for
// exactly that one frame and every script sees the same value.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class InputControl<TValue> where TValue : struct
    {
        internal TValue value;
        public TValue ReadValue() => value;
    }

    public class ButtonControl : InputControl<float>
    {
        bool pressed, pendingDown, pendingUp;
        int downFrame = -1, upFrame = -1;

        public bool isPressed => pressed;
        public bool wasPressedThisFrame => downFrame == Time.frameCount && EngineLoop.InFrame;
        public bool wasReleasedThisFrame => upFrame == Time.frameCount && EngineLoop.InFrame;

        /// <summary>Presses the button from the next frame on (stand-in API).</summary>
        public void Press() { pendingDown = true; pendingUp = false; InputState.Touch(this); }

        /// <summary>Releases the button from the next frame on (stand-in API).</summary>
        public void Release() { pendingUp = true; InputState.Touch(this); }

        /// <summary>Applies the queued change; a press and release queued together take two frames. True while more is queued.</summary>
        internal bool Apply()
        {
            if (pendingDown)
            {
                pendingDown = false;
                if (!pressed) { pressed = true; downFrame = Time.frameCount; value = 1f; return pendingUp; }
            }
            if (pendingUp && pressed) { pressed = false; upFrame = Time.frameCount; value = 0f; }
            pendingUp = false;
            return false;
        }

        internal void Clear()
        {
            pressed = pendingDown = pendingUp = false;
            downFrame = upFrame = -1;
            value = 0f;
        }
    }

    public sealed class KeyControl : ButtonControl { }

    public sealed class Vector2Control : InputControl<Vector2>
    {
        Vector2 pending;

        /// <summary>Adds movement that the next frame reads (stand-in API).</summary>
        public void MoveBy(Vector2 delta) { pending += delta; InputState.Touch(null); }

        internal void Apply() { value = pending; pending = Vector2.zero; }
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        public readonly KeyControl aKey = new KeyControl(), bKey = new KeyControl(), cKey = new KeyControl(),
            dKey = new KeyControl(), eKey = new KeyControl(), fKey = new KeyControl(), gKey = new KeyControl(),
            hKey = new KeyControl(), iKey = new KeyControl(), jKey = new KeyControl(), mKey = new KeyControl(),
            nKey = new KeyControl(), pKey = new KeyControl(), qKey = new KeyControl(), rKey = new KeyControl(),
            sKey = new KeyControl(), tKey = new KeyControl(), vKey = new KeyControl(), wKey = new KeyControl(),
            xKey = new KeyControl(), zKey = new KeyControl(), spaceKey = new KeyControl(),
            escapeKey = new KeyControl(), leftShiftKey = new KeyControl(), leftCtrlKey = new KeyControl(),
            tabKey = new KeyControl(), f9Key = new KeyControl(), f12Key = new KeyControl();

        internal IEnumerable<KeyControl> All => new[] { aKey, bKey, cKey, dKey, eKey, fKey, gKey, hKey, iKey, jKey,
            mKey, nKey, pKey, qKey, rKey, sKey, tKey, vKey, wKey, xKey, zKey, spaceKey, escapeKey, leftShiftKey,
            leftCtrlKey, tabKey, f9Key, f12Key };
    }

    public sealed class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        public readonly Vector2Control delta = new Vector2Control();
        public readonly ButtonControl leftButton = new ButtonControl();
        public readonly ButtonControl rightButton = new ButtonControl();
    }

    /// <summary>Applies queued input at the start of each frame (called by EngineLoop.Frame).</summary>
    public static class InputState
    {
        static readonly HashSet<ButtonControl> touched = new HashSet<ButtonControl>();

        internal static void Touch(ButtonControl b) { if (b != null) touched.Add(b); }

        internal static void BeginFrame()
        {
            foreach (ButtonControl b in new List<ButtonControl>(touched))
                if (!b.Apply()) touched.Remove(b);
            Mouse.current.delta.Apply();
        }

        internal static void Reset()
        {
            touched.Clear();
            foreach (KeyControl k in Keyboard.current.All) k.Clear();
            Mouse.current.leftButton.Clear();
            Mouse.current.rightButton.Clear();
            Mouse.current.delta.value = Vector2.zero;
        }
    }
}

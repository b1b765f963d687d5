using System;

namespace ValviRo.Player
{
    /// <summary>
    /// Short on-screen notices for the local player. Anything may call Show at any time (input,
    /// TargetRpcs, SyncVar hooks); PlayerHud shows the latest one.
    /// </summary>
    public static class HudNotice
    {
        public static event Action<string> Notified;

        public static void Show(string message) => Notified?.Invoke(message);
    }
}

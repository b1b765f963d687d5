// Host-granted, server-authoritative per-player powers (networked SyncVars). The owning
// client is told when flight or freezing changes:
//   - canFly     -> free flight (Space up / Ctrl down / Shift fast)
//   - speedScale -> walk speed multiplier
//   - jumpScale  -> jump height multiplier
//   - frozen     -> player is frozen in place
using Mirror;
using UnityEngine;

namespace ValviRo.Admin
{
    /// <summary>
    /// Holds four per-player values that only the server-side setters change, and Mirror replicates
    /// them to each client's copy of the player. Speed and jump are clamped both when set and when
    /// read, so readers always get a bounded multiplier. ServerReset restores all four defaults,
    /// after which HasAny is false. Only the two boolean changes trigger a notice.
    /// </summary>
    public class PlayerGrants : NetworkBehaviour
    {
        [SyncVar(hook = nameof(OnFlyChanged))] private bool canFly;
        [SyncVar] private float speedScale = 1f;
        [SyncVar] private float jumpScale = 1f;
        [SyncVar(hook = nameof(OnFrozenChanged))] private bool frozen;

        public bool CanFly => canFly;
        public float SpeedScale => Mathf.Clamp(speedScale, 0.25f, 12f);
        public float JumpScale => Mathf.Clamp(jumpScale, 0.25f, 8f);
        public bool Frozen => frozen;

        /// <summary>
        /// Compares the raw fields, and Approximately tolerates float noise, so a speed of
        /// 1.0000001 still counts as no grant.
        /// </summary>
        public bool HasAny => canFly || frozen || !Mathf.Approximately(speedScale, 1f)
                              || !Mathf.Approximately(jumpScale, 1f);

        [Server]
        public void ServerSetFly(bool value)
        {
            canFly = value;
        }

        [Server]
        public void ServerSetSpeed(float scale)
        {
            // A request of 0 is stored as 0.25 and 50 as 12, the same range that SpeedScale reads
            // back.
            speedScale = Mathf.Clamp(scale, 0.25f, 12f);
        }

        [Server]
        public void ServerSetJump(float scale)
        {
            jumpScale = Mathf.Clamp(scale, 0.25f, 8f);
        }

        [Server]
        public void ServerSetFrozen(bool value)
        {
            frozen = value;
        }

        [Server]
        public void ServerReset()
        {
            canFly = false;
            frozen = false;
            speedScale = 1f;
            jumpScale = 1f;
        }

        void OnFlyChanged(bool oldValue, bool newValue)
        {
            // Skips other players' copies and unchanged values, so only the owning client sees a
            // notice, once per real change.
            if (!isLocalPlayer || oldValue == newValue) return;
            ValviRo.Player.HudNotice.Show(newValue ? "You can fly now - press [F] (Space up, Ctrl down, Shift = fast)" : "Flying was taken away.");
        }

        void OnFrozenChanged(bool oldValue, bool newValue)
        {
            if (!isLocalPlayer || oldValue == newValue) return;
            ValviRo.Player.HudNotice.Show(newValue ? "You have been frozen by the host." : "You can move again.");
        }
    }
}

using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using ValviRo.Admin;
using ValviRo.Audio;
using ValviRo.Avatar;
using ValviRo.Player;

namespace ValviRo.Bikes
{
    /// <summary>
    /// Lets a player ride a Bike: the rider syncs only its bike id. While riding, the local
    /// PlayerController is switched to the bike's speed with the camera dropped, and the
    /// avatar's rig animates off the bike's crank. The bell is a plain ClientRpc.
    /// </summary>
    public class PlayerBikeRider : NetworkBehaviour
    {
        /// <summary>
        /// Forward speed handed to the local controller while mounted; on getting off the
        /// controller is set back to 0.
        /// </summary>
        public const float TopSpeed = 7f;
        /// <summary>
        /// Static, so the controls hint shows once per session, not once per mount or per avatar.
        /// </summary>
        private static bool hintShown;
        /// <summary>
        /// Zero means not riding; any other value is the netId of the bike under the rider. The
        /// hook runs on clients, which is where the local controller is switched.
        /// </summary>
        [SyncVar(hook = nameof(OnBikeChanged))] private uint bikeNetId;
        private PlayerController controller;
        private PlayerAvatar avatar;
        private float nextBell;

        public static PlayerBikeRider Local { get; private set; }
        public static bool LocalRiding => Local != null && Local.IsRiding;
        public bool IsRiding => bikeNetId != 0;
        /// <summary>Frame the local player spent its E press on mounting or getting off,
        /// so one tap doesn't also fire another E handler this frame.</summary>
        private static int eHandledFrame = -1;
        /// <summary>
        /// True only in the same frame a mount or dismount took the E press; -1 at start never
        /// matches a frame.
        /// </summary>
        public static bool EHandledThisFrame => eHandledFrame == Time.frameCount;
        /// <summary>
        /// Looked up on every read, so this is null once the bike is gone even though the id is
        /// still set.
        /// </summary>
        public Bike CurrentBike => Bike.Find(bikeNetId);

        void Awake()
        {
            controller = GetComponent<PlayerController>();
            avatar = GetComponent<PlayerAvatar>();
        }

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            // Only the local player's rider becomes Local; remote riders never do.
            Local = this;
        }

        private void OnDestroy()
        {
            // Cleared only when it is this instance, so a later local rider that has already taken
            // over is left in place.
            if (Local == this)
            {
                Local = null;
            }
        }

        /// <summary>A rider leaving the level while seated must not take a real bike with
        /// it: free it where they were standing so it stays in the world.</summary>
        public override void OnStopServer()
        {
            base.OnStopServer();
            Bike bike = CurrentBike;
            if (bike != null)
            {
                // 0.8 units to the player's right, snapped to the ground, keeping the player's
                // heading for the bike.
                bike.ServerDismount(Bike.SnapToGround(transform.position + transform.right * 0.8f), transform.eulerAngles.y);
            }
        }

        /// <summary>Local input asking to get on a bike the player stands next to.</summary>
        public void RequestMount(Bike bike)
        {
            if (bike == null || IsRiding)
            {
                return;
            }
            if (controller != null && (controller.IsFlying || controller.IsMovementLocked))
            {
                HudNotice.Show("You can't hop on a bike right now.");
                return;
            }
            // a seated player has to get up first
            PlayerAvatar self = avatar != null ? avatar : GetComponent<PlayerAvatar>();
            if (self != null && self.IsSitting)
            {
                return;
            }
            // holding something means reaching onto the handlebars, not wanting to mount
            PlayerCarry carry = GetComponent<PlayerCarry>();
            if (carry != null && carry.IsHolding)
            {
                HudNotice.Show("Put down what you're carrying first (G).");
                return;
            }
            // Mark the frame before the command is sent so other E handlers this frame skip, even
            // if the server then refuses the mount.
            eHandledFrame = Time.frameCount;
            CmdMount(bike.netId);
        }

        [Command]
        private void CmdMount(uint bikeId)
        {
            // The client checks are repeated here because the server cannot rely on them.
            if (IsRiding)
            {
                return;
            }
            Bike bike = Bike.Find(bikeId);
            if (bike == null || bike.Occupied)
            {
                return;
            }
            // trust the server's own reading of the distance, not the client's
            if ((bike.transform.position - transform.position).sqrMagnitude > 7f * 7f)
            {
                return;
            }
            PlayerGrants grants = GetComponent<PlayerGrants>();
            // A frozen player cannot mount, even when every other check passes.
            if (grants != null && grants.Frozen)
            {
                return;
            }
            ServerMountBike(bike);
        }

        /// <summary>SERVER: mount a rider directly.</summary>
        [Server]
        public bool ServerMountBike(Bike bike)
        {
            // The bike's own ServerMount has the final say, so two riders racing for one bike
            // cannot both get it.
            if (IsRiding || bike == null || !bike.ServerMount(this))
            {
                return false;
            }
            bikeNetId = bike.netId;   // hook mounts the local controller
            return true;
        }

        [Command]
        private void CmdDismount()
        {
            DoDismount();
        }

        /// <summary>SERVER: let the rider down and hand the bike back to the world.</summary>
        [Server]
        private void DoDismount()
        {
            Bike bike = CurrentBike;
            // Cleared before the bike lookup returns, so a rider whose bike is gone is still let
            // down.
            bikeNetId = 0;                         // hook releases the local controller its side
            if (bike == null)
            {
                return;
            }
            // step off to the right of the bike, settled on the ground
            Vector3 standAt = Bike.SnapToGround(transform.position + transform.right * 0.85f);
            bike.ServerDismount(standAt, transform.eulerAngles.y);
        }

        /// <summary>SERVER: drop the rider if they are riding.</summary>
        [Server]
        public void ServerForceDismount()
        {
            // Calling this on a rider who is not riding does nothing.
            if (!IsRiding)
            {
                return;
            }
            DoDismount();
        }

        [Command]
        private void CmdBell()
        {
            if (!IsRiding)
            {
                return;
            }
            // Every client but the sender rings; the sender already rang locally in Update.
            RpcBell();
        }

        /// <summary>
        /// includeOwner = false keeps the owner from hearing the bell twice.
        /// </summary>
        [ClientRpc(includeOwner = false)]
        private void RpcBell()
        {
            CurrentBike?.RingBell();
        }

        private void OnBikeChanged(uint oldValue, uint newValue)
        {
            // Remote copies only animate from the synced id in Update; the controller, camera,
            // sound and hint belong to the local player alone.
            if (!isLocalPlayer)
            {
                return;
            }
            bool mounted = newValue != 0;
            if (controller != null)
            {
                // face the bike's own way so the avatar climbs in with the frame between
                // their feet instead of hopping on at whatever heading they arrived with
                Bike bike = mounted ? Bike.Find(newValue) : null;
                if (bike != null)
                {
                    float heading = bike.transform.eulerAngles.y;
                    // the bike doesn't care which end the rider comes aboard: use the heading
                    // that turns them the least, so nobody is spun around to save two degrees
                    float face = Mathf.Abs(Mathf.DeltaAngle(transform.eulerAngles.y, heading)) <= 90f
                        ? heading : heading + 180f;
                    // Lifted 0.05 so the teleport does not land in the ground.
                    controller.Teleport(bike.transform.position + Vector3.up * 0.05f, face);
                }
                controller.SetBike(mounted ? TopSpeed : 0f);
                controller.SetCameraDrop(mounted ? 0.05f : 0f);
            }
            GameAudio.Play(mounted ? "sit" : "step", 0.5f, 1f);
            if (mounted && !hintShown)
            {
                hintShown = true;
                HudNotice.Show("On the bike: W pedal, S brake, mouse steers, Shift pedal hard, click = bell, E get off.");
            }
        }

        void Update()
        {
            // local and remote riders alike animate their own legs and arms off the bike
            AvatarRig rig = avatar != null ? avatar.Rig : null;
            if (rig != null)
            {
                // Set every frame for all riders, so a late joiner picks up the pose straight from
                // the synced id.
                rig.Riding = IsRiding;
                if (IsRiding)
                {
                    Bike bike = CurrentBike;
                    if (bike != null)
                    {
                        rig.RidePhase = bike.CrankPhase;
                    }
                }
            }
            // Input is ignored while a UI has focus, so typing E in a panel does not dismount.
            if (!isLocalPlayer || !IsRiding || UiFocus.IsOpen)
            {
                return;
            }
            Keyboard keyboard = Keyboard.current;
            // Skipped if the E press was already spent this frame, so the tap that mounted cannot
            // also dismount.
            if (keyboard != null && keyboard.eKey.wasPressedThisFrame && !EHandledThisFrame)
            {
                eHandledFrame = Time.frameCount;
                CmdDismount();
                return;
            }
            Mouse mouse = Mouse.current;
            if (mouse != null && mouse.leftButton.wasPressedThisFrame && Time.time >= nextBell)
            {
                // At most one ring every 0.55 seconds; the limit is only on this client and
                // CmdBell has none of its own.
                nextBell = Time.time + 0.55f;
                CurrentBike?.RingBell();
                CmdBell();
            }
        }
    }
}

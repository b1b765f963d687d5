using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using ValviRo.Admin;
using ValviRo.Audio;
using ValviRo.Economy;

namespace ValviRo.Player
{
    /// <summary>
    /// Local-player controller; remote copies only switch their camera off, and every per-frame
    /// step returns early unless this is the local player.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public class PlayerController : NetworkBehaviour
    {
        [Header("Look")]
        [SerializeField] private Camera playerCamera;

        [Header("Movement")]
        [SerializeField] private float walkSpeed = 4f;
        [SerializeField] private float gravity = -18f;
        [SerializeField] private float jumpHeight = 1.2f;
        [SerializeField] private float strideLength = 1.9f;
        [SerializeField] private float sprintMultiplier = 1.8f;
        [SerializeField] private float flySpeed = 16f;
        [SerializeField] private float flyBoostMultiplier = 4f;
        [SerializeField] private float mouseSensitivity = 0.15f;
        [SerializeField] private float lookPitchClamp = 85f;

        private float speedMultiplier = 1f;
        private float speedBoost = 1f;
        /// <summary>
        /// Keyed sets: the same key locks only once, and one system's release never clears
        /// another's lock.
        /// </summary>
        private readonly HashSet<object> movementLocks = new HashSet<object>();
        private readonly HashSet<object> lookLocks = new HashSet<object>();

        private float pitch;
        private float cameraRoll;

        /// <summary>
        /// Camera height captured in Awake; the drop is lowered from this, so the rest height is
        /// whatever the prefab had.
        /// </summary>
        private float cameraBaseY;
        private float cameraDrop;
        private CharacterController controller;
        private Vector3 verticalVelocity;
        private float stepAccumulator;
        /// <summary>Meters walked on foot not yet handed to PlayerStats (under one).</summary>
        private float metersWalked;
        private bool frozen;
        private bool flying;
        private bool hasFocus;
        private Vector3 focusPoint;
        private float fovBoost;
        private Vector2 lookSway;
        private float savedPitch;
        private bool restorePitch;
        private PlayerGrants grants;

        /// <summary>
        /// Riding is signalled only by a positive top speed; zero or negative means on foot.
        /// </summary>
        private float bikeTopSpeed;   // > 0 while riding
        private float bikeSpeed;

        /// <summary>Local player's camera.</summary>
        public Camera PlayerCamera => playerCamera;

        /// <summary>True while any system wants to block movement (dialogue, rolling, busted...).</summary>
        public bool IsMovementLocked => movementLocks.Count > 0;
        /// <summary>Request/release a movement lock. Keyed so independent systems never fight.</summary>
        public void LockMovement(object key, bool locked)
        {
            if (locked) movementLocks.Add(key); else movementLocks.Remove(key);
        }
        /// <summary>Request/release a look lock (e.g. while talking to NPCs).</summary>
        public void LockLook(object key, bool locked)
        {
            if (locked) lookLocks.Add(key); else lookLocks.Remove(key);
        }
        /// <summary>A single movement lock keyed by this controller.</summary>
        public void SetMovementLocked(bool locked) => LockMovement(this, locked);
        /// <summary>A single look lock keyed by this controller.</summary>
        public void SetLookLocked(bool locked) => LockLook(this, locked);

        /// <summary>Camera roll in degrees. Not a lock: mouse still steers.</summary>
        public void SetCameraRoll(float degrees)
        {
            cameraRoll = degrees;
        }

        /// <summary>Extra camera sway (degrees pitch, yaw), applied over the base rotation every frame. Not a lock: mouse still steers.</summary>
        public void SetLookSway(Vector2 pitchYawDegrees)
        {
            lookSway = pitchYawDegrees;
        }

        /// <summary>Movement speed multiplier; 1 restores normal speed.</summary>
        public void SetSpeedMultiplier(float multiplier)
        {
            speedMultiplier = multiplier;
        }

        /// <summary>Additional movement speed multiplier, applied together with SetSpeedMultiplier. 1 = normal speed.</summary>
        public void SetSpeedBoost(float multiplier)
        {
            speedBoost = multiplier;
        }

        /// <summary>Lowers the camera by the given meters. Caller restores 0.</summary>
        public void SetCameraDrop(float meters)
        {
            cameraDrop = meters;
        }

        /// <summary>Yaw AND pitch tracking a world point. Cleared by ClearFocus.</summary>
        public void FocusOn(Vector3 worldPoint)
        {
            if (!hasFocus)
            {
                // Only the first focus target saves pitch, so chained FocusOn calls still restore
                // the view from before focusing began.
                savedPitch = pitch;       // first target only: remember where you were looking
                restorePitch = false;
            }
            hasFocus = true;
            focusPoint = worldPoint;
        }

        /// <summary>Stop tracking and then ease the pitch back to where you were looking.</summary>
        public void ClearFocus()
        {
            if (hasFocus) restorePitch = true;
            hasFocus = false;
            // Resets the rate so a custom rate set for one focus never carries into the next.
            FocusRate = 9f;
        }

        /// <summary>Extra camera FOV, added on top of the zoom. 0 = none.</summary>
        public void SetFovBoost(float degrees) => fovBoost = degrees;

        /// <summary>Zoom multiplier applied to the camera FOV (1 = normal).</summary>
        private float zoomTarget = 1f;
        private float zoomCurrent = 1f;
        /// <summary>How fast the view turns toward the focus point.</summary>
        public float FocusRate { get; set; } = 9f;

        /// <summary>Sets the camera FOV multiplier (1 = normal).</summary>
        public void SetZoom(float multiplier)
        {
            zoomTarget = multiplier;
        }

        private float baseFov = 60f;

        /// <summary>
        /// Roots the player: disables the CharacterController and zeroes vertical velocity.
        /// </summary>
        public void SetFrozen(bool value)
        {
            frozen = value;
            // Disabling the CharacterController also stops Move and isGrounded from acting while
            // frozen. Unfreezing mid-flight leaves it off, as flight has no collisions.
            if (controller != null) controller.enabled = !value && !flying;
            // Cleared so a fall in progress does not resume with stale speed after unfreezing.
            verticalVelocity = Vector3.zero;
        }

        /// <summary>Teleport with yaw; the local player also pushes it through the network transform.</summary>
        public void Teleport(Vector3 position, float yaw)
        {
            bool wasEnabled = controller.enabled;
            // The CharacterController overwrites direct transform writes, so it is switched off
            // around the move and then restored to its prior state.
            controller.enabled = false;                 // CC ignores post-move transform writes
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            transform.SetPositionAndRotation(position, rot);
            controller.enabled = wasEnabled;

            verticalVelocity = Vector3.zero;
            // The move is also sent through the network transform so other clients see a jump, not
            // an interpolated slide.
            if (isLocalPlayer && NetworkClient.active)
            {
                var sync = GetComponent<NetworkTransformBase>();
                if (sync != null) sync.CmdTeleport(position, rot);
            }
        }

        // ---- bike ------------------------
        public bool IsRidingBike => bikeTopSpeed > 0f;
        public float BikeSpeed => bikeTopSpeed > 0f ? bikeSpeed : 0f;

        /// <summary>Called on mount/dismount; top speed from the bike type, 0 to dismount.</summary>
        public void SetBike(float topSpeed)
        {
            bikeTopSpeed = topSpeed;
            // Dismounting zeroes speed, so the next mount starts from rest.
            if (topSpeed <= 0f) bikeSpeed = 0f;
        }

        private bool MayFly => AdminAccess.IsOwnerMachine || (grants != null && grants.CanFly);

        private void Awake()
        {
            grants = GetComponent<PlayerGrants>();
            controller = GetComponent<CharacterController>();
            if (playerCamera == null) playerCamera = GetComponentInChildren<Camera>(true);
            if (playerCamera != null)
            {
                cameraBaseY = playerCamera.transform.localPosition.y;
                baseFov = playerCamera.fieldOfView;
            }
        }

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            if (playerCamera != null)
            {
                playerCamera.gameObject.SetActive(true);
                // Tagged so Camera.main finds this camera on the local client.
                playerCamera.tag = "MainCamera";
            }
            GameSettings.ApplyVolume();
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            if (!isLocalPlayer && playerCamera != null)
                playerCamera.gameObject.SetActive(false);
        }

        private void Update()
        {
            if (!isLocalPlayer) return;

            // Focus replaces mouse look entirely for the frame, while movement still runs.
            if (hasFocus) HandleFocus();
            else HandleLook();
            HandleMove();

            if (playerCamera != null)
            {
                Transform camTransform = playerCamera.transform;
                Vector3 pos = camTransform.localPosition;
                // Frame-rate independent easing: 1 - e^(-8 dt) covers about 12.5% of the gap at 60
                // fps.
                pos.y = Mathf.Lerp(pos.y, cameraBaseY - cameraDrop, 1f - Mathf.Exp(-8f * Time.deltaTime));
                camTransform.localPosition = pos;
                // Sway and roll are added on top of pitch each frame, so they never change the
                // stored pitch that the mouse steers.
                camTransform.localEulerAngles = new Vector3(pitch + lookSway.x, lookSway.y, cameraRoll);
                zoomCurrent = Mathf.Lerp(zoomCurrent, zoomTarget, 1f - Mathf.Exp(-6f * Time.deltaTime));
                // Boost is added before zooming, so with base 60, boost 10 and zoom 0.5 the FOV is
                // 35.
                playerCamera.fieldOfView = (baseFov + fovBoost) * zoomCurrent;
            }
        }

        /// <summary>
        /// Turn the body toward the focus point and tilt the camera to look at it. Smooth and
        /// frame-rate independent.
        /// </summary>
        private void HandleFocus()
        {
            if (playerCamera == null) return;
            Vector3 toTarget = focusPoint - playerCamera.transform.position;
            Vector3 flat = new Vector3(toTarget.x, 0f, toTarget.z);
            // With the target straight above or below, yaw is undefined, so the frame is skipped.
            if (flat.sqrMagnitude < 0.0001f) return;

            float targetYaw = Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg;
            // Negative y because a positive camera pitch (x rotation) looks downward.
            float targetPitch = Mathf.Atan2(-toTarget.y, flat.magnitude) * Mathf.Rad2Deg;
            float f = 1f - Mathf.Exp(-FocusRate * Time.deltaTime);

            float yaw = Mathf.LerpAngle(transform.eulerAngles.y, targetYaw, f);
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            pitch = Mathf.Lerp(pitch, Mathf.Clamp(targetPitch, -lookPitchClamp, lookPitchClamp), f);
        }

        private void HandleLook()
        {
            if (lookLocks.Count > 0 || Mouse.current == null) return;
            Vector2 delta = Mouse.current.delta.ReadValue() * mouseSensitivity * GameSettings.MouseSensitivity;
            if (restorePitch)
            {
                // Moving the mouse cancels the restore and hands control back.
                pitch = Mathf.MoveTowards(pitch, savedPitch, 140f * Time.deltaTime);
                // A squared delta above 4 (over 2 units of scaled mouse movement) counts as the
                // player taking over.
                if (Mathf.Approximately(pitch, savedPitch) || delta.sqrMagnitude > 4f)
                    restorePitch = false;
            }
            transform.Rotate(Vector3.up * delta.x);
            pitch = Mathf.Clamp(pitch - delta.y, -lookPitchClamp, lookPitchClamp);
        }

        private void HandleMove()
        {
            if (Keyboard.current == null || frozen) return;

            // A server-side frozen grant blocks input like a lock but still lets gravity apply.
            bool locks = movementLocks.Count > 0 || (grants != null && grants.Frozen);

            // Fly mode toggles with F when allowed and nothing blocks input.
            if (flying && !MayFly) SetFlying(false);   // admin revoked mid-flight
            // Not while riding or with a UI panel open, so F does not toggle fly while typing or
            // mounted.
            if (!locks && !UiFocus.IsOpen && bikeTopSpeed <= 0f && MayFly && Keyboard.current.fKey.wasPressedThisFrame)
                SetFlying(!flying);

            if (flying) { HandleFly(locks); return; }

            Vector2 input = Vector2.zero;
            if (!locks)
            {
                if (Keyboard.current.wKey.isPressed) input.y += 1;
                if (Keyboard.current.sKey.isPressed) input.y -= 1;
                if (Keyboard.current.aKey.isPressed) input.x -= 1;
                if (Keyboard.current.dKey.isPressed) input.x += 1;
                // Clamped so diagonal walking is no faster than straight walking.
                input = Vector2.ClampMagnitude(input, 1f);
            }

            bool sprint = !locks && Keyboard.current.leftShiftKey.isPressed;
            float admin = grants != null ? grants.SpeedScale : 1f;
            bool wasBiking = bikeTopSpeed > 0f;
            Vector3 horizontal;
            if (wasBiking)
            {
                // bike drive: throttle with W (hold = ramp to top), soft coast, brake with S
                float target = bikeTopSpeed * speedMultiplier * speedBoost * admin;
                // Both the brake and coasting aim at 0; only the rate below differs.
                float targetSpeed = input.y > 0.1f ? target * (sprint ? 1.45f : 1f)   // Shift = boost
                    : input.y < -0.1f ? 0f
                    : 0f;
                // Per-second rates: at 4.5 m/s², reaching 9 m/s takes about 2 s; the 14 brake
                // stops it in under 1 s.
                float rate = input.y > 0.1f ? (bikeSpeed < targetSpeed ? 4.5f : 7f)   // accelerate gently, off gently
                    : input.y < -0.1f ? 14f                                           // braking
                    : 1.4f;                                                           // coasting
                bikeSpeed = Mathf.MoveTowards(bikeSpeed, targetSpeed, rate * Time.deltaTime);
                horizontal = transform.forward * bikeSpeed;
            }
            else
            {
                horizontal = (transform.right * input.x + transform.forward * input.y) * walkSpeed * speedMultiplier * speedBoost * admin * (sprint ? sprintMultiplier : 1f);
            }

            if (controller.isGrounded)
            {
                // A small downward pull keeps isGrounded true on slopes and steps.
                verticalVelocity.y = -1f;
                if (!locks && !wasBiking && Keyboard.current.spaceKey.wasPressedThisFrame)
                {
                    float jh = jumpHeight * (grants != null ? grants.JumpScale : 1f);
                    // Launch speed for height h is v = sqrt(2·g·h): 1.2 m at -18 gives about 6.57
                    // m/s.
                    verticalVelocity.y = Mathf.Sqrt(jh * -2f * gravity);
                    GameAudio.Play("step", 0.3f, 0.8f);
                }
            }
            else
            {
                verticalVelocity.y += gravity * Time.deltaTime;
            }

            Vector3 motionVector = horizontal + verticalVelocity;
            Vector3 posBeforeMove = transform.position;
            controller.Move(motionVector * Time.deltaTime);

            if (wasBiking)
            {
                // When the bike actually moved much slower than requested (blocked by something),
                // adopt the measured speed. Measurement only, never writes position.
                if (bikeSpeed > 1.5f)
                {
                    Vector3 moved = transform.position - posBeforeMove;
                    moved.y = 0f;
                    // The delta time floor keeps the division finite on zero-length frames.
                    float measured = moved.magnitude / Mathf.Max(Time.deltaTime, 1e-4f);
                    if (measured < bikeSpeed * 0.35f)          // correction only, never forces throttle up
                        bikeSpeed = Mathf.Max(measured, 0.5f);
                }
            }
            else
            {
                CountWalked(transform.position - posBeforeMove);
                UpdateFootsteps();
            }
        }

        /// <summary>Adds the step's horizontal distance and hands whole meters to the server.</summary>
        private void CountWalked(Vector3 moved)
        {
            moved.y = 0f;
            metersWalked += moved.magnitude;
            if (metersWalked < 1f) return;
            int whole = (int)metersWalked;
            metersWalked -= whole;
            GetComponent<PlayerStats>()?.RequestMetersWalked(whole);
        }

        public bool IsFlying => flying;

        /// <summary>Set fly mode (also driven by the F key).</summary>
        public void SetFlying(bool value)
        {
            if (flying == value) return;
            flying = value;
            verticalVelocity = Vector3.zero;
            // Skipped while frozen, so unfreezing still controls when the controller comes back.
            if (controller != null && !frozen) controller.enabled = !value;   // no collisions while flying
            HudNotice.Show(value ? "Fly mode ON  (WASD + Space/Ctrl, Shift = fast, F = land)" : "Fly mode off");
        }

        private void HandleFly(bool locked)
        {
            Vector3 move = Vector3.zero;
            if (!locked)
            {
                Transform basis = playerCamera != null ? playerCamera.transform : transform;
                if (Keyboard.current.wKey.isPressed) move += basis.forward;
                if (Keyboard.current.sKey.isPressed) move -= basis.forward;
                if (Keyboard.current.dKey.isPressed) move += basis.right;
                if (Keyboard.current.aKey.isPressed) move -= basis.right;
                if (Keyboard.current.spaceKey.isPressed) move += Vector3.up;
                if (Keyboard.current.leftCtrlKey.isPressed) move += Vector3.down;
                // Normalised only above length 1, so diagonals are no faster but single axes stay
                // full speed.
                if (move.sqrMagnitude > 1f) move.Normalize();
            }

            float speed = flySpeed * (Keyboard.current.leftShiftKey.isPressed ? flyBoostMultiplier : 1f);
            // Writes the transform directly, with no collision, because the controller is disabled
            // in flight.
            transform.position += move * speed * Time.deltaTime;
        }

        private void UpdateFootsteps()
        {
            if (!controller.isGrounded) return;

            Vector3 horizontal = controller.velocity;
            horizontal.y = 0f;
            float speed = horizontal.magnitude;
            if (speed < 0.5f) return;

            stepAccumulator += speed * Time.deltaTime;
            // One step sound per stride length walked; 1.9 m at 4 m/s is about two steps per
            // second.
            if (stepAccumulator >= strideLength)
            {
                // The remainder carries over, so step timing stays even from frame to frame.
                stepAccumulator -= strideLength;
                GameAudio.Play("step", 0.28f, UnityEngine.Random.Range(0.9f, 1.1f));
            }
        }
    }
}

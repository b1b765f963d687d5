using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using ValviRo.Audio;
using ValviRo.Avatar;
using ValviRo.Economy;
using ValviRo.Effects;
using ValviRo.Player;
using ValviRo.UI;

namespace ValviRo.Interaction.Tray
{
    /// <summary>
    /// A tray you walk up to and roll a joint by hand. Pick a strain (or a two-strain mix) from your bags, then:
    /// grind it, sprinkle it into the paper crease, roll the cone, tuck the edge, lick the gum line and twist the tip -
    /// all by keyboard and mouse, watching the paper fill in. The server then rolls the joint from your inventory.
    /// </summary>
    public class RollingTray : NetworkBehaviour, IInteractable
    {
        /// <summary>
        /// The effective grams per joint is this value times the inventory's GramsPerJoint (see
        /// GramsFor), so 1 × 1.5 gives 1.5g.
        /// </summary>
        [SerializeField] private float gramsPerJoint = 1f;
        /// <summary>
        /// Sprinkling and licking add weighted mouse travel times this rate to progress, so at 0.01
        /// a stage needs about 100 weighted pixels to go from 0 to 1.
        /// </summary>
        [SerializeField] private float mouseProgressRate = 0.01f;  // progress per pixel of mouse travel
        /// <summary>
        /// BeginSession multiplies this by the equipped mat's value; with a mat value of 1, each
        /// hold-to-roll stage takes about 1 / 0.6 ≈ 1.67 seconds of holding.
        /// </summary>
        [SerializeField] private float rollProgressRate = 0.6f;    // progress per second while holding

        /// <summary>
        /// Update finds the step index as stage minus Grinding, so Grinding through Finishing map
        /// to 0..5 and must stay in the same order as StepTitles and StepHints.
        /// </summary>
        private enum Stage { Idle, Grinding, Sprinkling, Rolling1, Rolling2, Licking, Finishing }

        /// <summary>
        /// Both arrays are indexed by that step index, and StepTitles.Length is shown as the total
        /// step count.
        /// </summary>
        private static readonly string[] StepTitles = { "Grind", "Sprinkle", "Shape the cone", "Tuck and roll", "Lick the gum line", "Twist the tip" };
        private static readonly string[] StepHints =
        {
            "Alternate  <b>[A]</b>  and  <b>[D]</b>  to twist the grinder",
            "Hold  <b>[Left Mouse]</b>  and sweep the mouse to sprinkle it along the crease",
            "Hold  <b>[W]</b>  or  <b>[S]</b>  to pinch and roll it into a cone",
            "Hold  <b>[W]</b>  or  <b>[S]</b>  to tuck the edge in and roll it up",
            "Hold  <b>[Left Mouse]</b>  and drag  <b>right</b>  along the gum line",
            "Hold  <b>[W]</b>  or  <b>[S]</b>  to twist the tip shut",
        };

        /// <summary>
        /// Idle means no input session is running, though the finished-joint outro can still be
        /// easing the camera.
        /// </summary>
        private Stage stage = Stage.Idle;
        /// <summary>
        /// Progress runs from 0 to 1 within the current stage, and AdvanceIfDone resets it to 0 on
        /// each stage change.
        /// </summary>
        private float progress;
        /// <summary>
        /// This records which key last counted, so that only alternating presses add progress.
        /// </summary>
        private bool lastGrindWasA;
        /// <summary>
        /// This stays set through the outro so that Update can keep steering the camera; EndSession
        /// clears it.
        /// </summary>
        private PlayerController activeController;
        private Carryable carryable;
        private RollingVisuals visuals;
        /// <summary>
        /// The sprinkle, lick and roll sounds share this one throttle time.
        /// </summary>
        private float nextSoundAt;

        // Per-session tools, snapshotted when a roll starts so changing gear mid-roll never blends
        // two sets of values.
        private float sessionGrindStep;
        /// <summary>
        /// This already includes the mat multiplier.
        /// </summary>
        private float sessionRollRate;
        /// <summary>
        /// strainB is null for a single-strain roll.
        /// </summary>
        private string strainA;
        private string strainB;

        // the finished joint stays in view briefly before the camera eases back out
        private RollingVisuals outro;
        /// <summary>
        /// This is the Time.time deadline for the outro, set to 1.1 seconds after the final step.
        /// </summary>
        private float outroUntil;

        /// <summary>
        /// With no inventory the multiplier falls back to 1, so the prompt shows the base amount.
        /// </summary>
        private float GramsFor(PlayerInventory inventory) => gramsPerJoint * (inventory != null ? inventory.GramsPerJoint : 1f);

        /// <summary>
        /// The gram figure comes from the local player's inventory, since the prompt is built on
        /// the client that is looking at the tray.
        /// </summary>
        public string InteractPrompt => stage != Stage.Idle
            ? "[E] Cancel rolling"
            : $"[E] Roll a joint (uses {GramsFor(PlayerInteractor.Local != null ? PlayerInteractor.Local.GetComponent<PlayerInventory>() : null):0.##}g)  |  [G] Pick up";

        private void Awake()
        {
            carryable = GetComponent<Carryable>();
        }

        /// <summary>
        /// New interactions are refused while the picker is open or the outro is still showing, so
        /// a new session cannot take the camera mid-outro.
        /// </summary>
        public bool CanInteract(PlayerInteractor interactor)
        {
            return !StrainPickerUI.IsOpen && outro == null;
        }

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            // Pressing E again during a session cancels it instead of starting another.
            if (stage != Stage.Idle)
            {
                CancelSession();
                return;
            }

            PlayerInventory inventory = interactor.GetComponent<PlayerInventory>();
            float grams = GramsFor(inventory);

            if (inventory == null || !inventory.CanRoll(grams))
            {
                GameAudio.Play("error", 0.6f, 1f);
                HudNotice.Show("You need weed first - text the dealer with [Tab] or [P].");
                return;
            }

            List<string> solo = StrainPickerUI.SoloOptions(inventory, grams);
            List<string> mix = StrainPickerUI.MixOptions(inventory, grams);

            // only one choice: skip the picker and roll the single strain
            if (solo.Count == 1 && mix.Count == 1)
            {
                BeginSession(interactor, inventory, solo[0], null);
                return;
            }

            StrainPickerUI.Show(inventory, grams, (a, b) =>
            {
                // The callback may fire later, so it is dropped if the tray has been destroyed
                // (Unity's null check), a session already began, or the local interactor changed.
                if (this != null && stage == Stage.Idle && PlayerInteractor.Local == interactor)
                    BeginSession(interactor, inventory, a, b);
            });
        }

        private void BeginSession(PlayerInteractor interactor, PlayerInventory inventory, string a, string b)
        {
            Debug.Log($"[Tray] rolling session started ({JointId.Label(JointId.Make(a, b), true)})");

            // nothing you can hold while you roll - and a lit joint would leave smoke floating over the tray
            PlayerSmoking smoking = interactor.GetComponent<PlayerSmoking>();
            if (smoking != null && smoking.Holding) smoking.RequestPutOut();

            strainA = a;
            strainB = b;
            stage = Stage.Grinding;
            progress = 0f;
            lastGrindWasA = false;
            // Gear is snapshotted here; the grinder value is the progress per counted press, so
            // 0.1 needs ten alternating presses.
            sessionGrindStep = inventory.EquippedGrinder.value;
            // For example, 0.6 × a mat value of 1.5 gives 0.9 progress per second.
            sessionRollRate = rollProgressRate * inventory.EquippedMat.value;

            activeController = interactor.GetComponent<PlayerController>();
            if (activeController != null)
            {
                activeController.LockMovement(this, true);
                // The focus point is the top-centre of the tray collider's bounds, or the
                // transform position when there is no collider.
                Collider trayCollider = GetComponentInChildren<Collider>();
                Vector3 focus = trayCollider != null
                    ? new Vector3(trayCollider.bounds.center.x, trayCollider.bounds.max.y, trayCollider.bounds.center.z)
                    : transform.position;

                // Square the tray face-on with wherever you're standing - a visual nicety.
                float faceOn = transform.eulerAngles.y;
                Vector3 toTray = new Vector3(focus.x - activeController.transform.position.x, 0f,
                    focus.z - activeController.transform.position.z);
                float towardTray = toTray.sqrMagnitude > 0.01f ? Mathf.Atan2(toTray.x, toTray.z) * Mathf.Rad2Deg : activeController.transform.eulerAngles.y;
                // The tray's yaw is snapped in 90° steps toward the player: tray yaw 0 with the
                // player at 100° gives DeltaAngle 100, 100/90 rounds to 1, so faceOn becomes 90.
                faceOn += 90f * Mathf.Round(Mathf.DeltaAngle(faceOn, towardTray) / 90f);

                PlayerAvatar avatar = interactor.GetComponent<PlayerAvatar>();
                // Without an avatar component, preset 0 supplies the skin and sleeve colours.
                AvatarLook look = avatar != null ? avatar.CurrentLook() : AvatarPresets.ToLook(AvatarPresets.Get(0));
                // a blank mat reads as no mat - the dressing never invents a colour you didn't choose
                visuals = RollingVisuals.Create(focus + Vector3.up * 0.002f, faceOn, a, b,
                    inventory.EquippedGrinder,
                    inventory.EquippedPapers.color,
                    inventory.EquippedMatId == "mat_none" ? (Color?)null : inventory.EquippedMat.color,
                    inventory.EquippedTray,
                    look.skin,
                    look.SleeveColor);
                // The focus rate is set before FocusOn so the first camera move already uses it.
                activeController.FocusRate = 3.5f;
                activeController.FocusOn(visuals.FocusPoint);
                activeController.SetZoom(visuals.Zoom(activeController.PlayerCamera.transform.position, 60f));
            }

            GameAudio.Play("pickup", 0.5f, 1f);
        }

        /// <summary>
        /// Cancel also throws away the visuals; EndSession alone is used when finishing leaves no
        /// visuals, or after the outro has ended.
        /// </summary>
        private void CancelSession()
        {
            EndSession();
            if (visuals != null) visuals.Cancel();
            visuals = null;
        }

        /// <summary>
        /// This returns the stage to Idle and gives back movement, focus and normal zoom to whoever
        /// was rolling.
        /// </summary>
        private void EndSession()
        {
            stage = Stage.Idle;
            progress = 0f;
            RollingUI.Hide();
            if (activeController != null)
            {
                activeController.LockMovement(this, false);
                activeController.ClearFocus();
                activeController.SetZoom(1f);
            }
            activeController = null;
        }

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }

        // a dropped, thrown or leveled tray must never carry the player's screen grab and roll controls with it
        private void OnDisable()
        {
            // Disabling the tray mid-session runs the full cancel, so the player's movement lock
            // and camera grab are released.
            if (stage != Stage.Idle) CancelSession();
        }

        private void Update()
        {
            // when idle just keep the camera easing back out; otherwise run the current stage
            if (stage == Stage.Idle)
            {
                // When idle with no controller there is nothing to ease, which is the normal
                // resting state.
                if (activeController == null) return;
                // While the outro lasts, the camera keeps tracking the finished joint; once it
                // expires, EndSession releases the player.
                if (outro != null && Time.time < outroUntil)
                {
                    activeController.FocusOn(outro.FocusPoint);
                    activeController.SetZoom(outro.Zoom(activeController.PlayerCamera.transform.position, 60f));
                }
                else
                {
                    outro = null;
                    EndSession();
                }
                return;
            }

            // picking the tray up mid-roll ends the session quietly
            if ((carryable != null && carryable.IsCarried) || UiFocus.IsOpen)
            {
                if (carryable != null && carryable.IsCarried) CancelSession();
                return;
            }

            // Without a keyboard or mouse device, the frame is skipped and progress is kept.
            if (Keyboard.current == null || Mouse.current == null) return;

            switch (stage)
            {
                case Stage.Grinding:    TickGrinding(); break;
                // Sprinkling counts travel on both axes at full weight, while licking counts only
                // rightward x travel.
                case Stage.Sprinkling:  TickMouseStage("sprinkle", 0.3f, 1f, 1f, false); break;
                case Stage.Rolling1:
                case Stage.Rolling2:
                case Stage.Finishing:   TickRollStage(); break;
                case Stage.Licking:     TickMouseStage("lick", 0.28f, 1f, 0f, true); break;
            }

            // Returning here matters because Idle would give a step index of -1.
            if (stage == Stage.Idle) return; // the session was finished or cancelled this frame

            int step = (int)stage - (int)Stage.Grinding;
            RollingUI.ShowStep(step, StepTitles.Length, StepTitles[step], StepHints[step], progress,
                $"{JointId.Label(JointId.Make(strainA, strainB), true)}   -   [E] cancel");

            if (visuals != null)
            {
                // The visuals are driven by the same step index and progress as the UI.
                visuals.Apply(step, progress);
                if (activeController != null)
                {
                    activeController.FocusOn(visuals.FocusPoint);
                    activeController.SetZoom(visuals.Zoom(activeController.PlayerCamera.transform.position, 60f));
                }
            }
        }

        private void TickGrinding()
        {
            // alternate A then D to wiggle the grinder back and forth; a repeat key press doesn't count
            if (Keyboard.current.aKey.wasPressedThisFrame && !lastGrindWasA)
            {
                progress += sessionGrindStep;
                lastGrindWasA = true;
                GameAudio.Play("grind", 0.6f, Random.Range(0.9f, 1.1f));
            }
            else if (Keyboard.current.dKey.wasPressedThisFrame && lastGrindWasA)
            {
                progress += sessionGrindStep;
                lastGrindWasA = false;
                GameAudio.Play("grind", 0.6f, Random.Range(0.9f, 1.1f));
            }

            AdvanceIfDone(Stage.Sprinkling);
        }

        private void TickMouseStage(string sound, float soundInterval, float xWeight, float yWeight, bool rightOnly)
        {
            if (Mouse.current.leftButton.isPressed)
            {
                Vector2 delta = Mouse.current.delta.ReadValue();
                // For example, a delta of (10, -4) gives 14 in sprinkling (0.14 progress at 0.01),
                // while (-10, 4) gives 0 when licking.
                float movement = rightOnly ? Mathf.Max(0f, delta.x) * xWeight : Mathf.Abs(delta.x) * xWeight + Mathf.Abs(delta.y) * yWeight;
                progress += movement * mouseProgressRate;

                // A sound plays only when the frame moved more than 2 weighted pixels and the
                // per-stage interval has passed.
                if (movement > 2f && Time.time >= nextSoundAt)
                {
                    nextSoundAt = Time.time + soundInterval;
                    GameAudio.Play(sound, 0.55f, Random.Range(0.92f, 1.08f));
                }
            }

            // Sprinkling leads to Rolling1 and Licking to Finishing.
            AdvanceIfDone(stage == Stage.Sprinkling ? Stage.Rolling1 : Stage.Finishing);
        }

        private void TickRollStage()
        {
            if (Keyboard.current.wKey.isPressed || Keyboard.current.sKey.isPressed)
            {
                progress += Time.deltaTime * sessionRollRate;

                if (Time.time >= nextSoundAt)
                {
                    nextSoundAt = Time.time + 0.45f;
                    GameAudio.Play("roll", 0.5f, Random.Range(0.95f, 1.05f));
                }
            }

            // Rolling1 leads to Rolling2 and then Licking; Idle is passed for Finishing, but
            // AdvanceIfDone handles Finishing on its own path.
            AdvanceIfDone(stage == Stage.Rolling1 ? Stage.Rolling2 : stage == Stage.Rolling2 ? Stage.Licking : Stage.Idle);
        }

        private void AdvanceIfDone(Stage next)
        {
            // Any overshoot past 1 is discarded rather than carried into the next stage.
            if (progress < 1f) return;

            progress = 0f;

            if (stage == Stage.Finishing)
            {
                Debug.Log("[Tray] rolling finished, requesting joint");
                // Null strains travel as empty strings; the server turns an empty b back into
                // null.
                CmdRoll(strainA ?? string.Empty, strainB ?? string.Empty);
                GameAudio.Play("success", 0.8f, 1f);

                if (visuals != null)
                {
                    visuals.Apply(RollingVisuals.StageTwist, 1f); // a finished joint sits at the tip step
                    visuals.Finish();
                    // The visuals are handed to the outro while activeController is kept, so
                    // Update's idle branch holds the camera and CanInteract blocks new rolls until
                    // it ends.
                    outro = visuals;
                    outroUntil = Time.time + 1.1f;
                    visuals = null;
                    stage = Stage.Idle;
                    RollingUI.Hide();
                }
                else
                {
                    EndSession();
                }
            }
            else
            {
                stage = next;
                GameAudio.Play("pop", 0.4f, 1.2f);
            }
        }

        /// <summary>
        /// Any client may call this; the server checks the sender is near the tray through
        /// ServerReach before touching inventory.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRoll(string a, string b, NetworkConnectionToClient sender = null)
        {
            if (!ServerReach.Near(sender, transform.position, ServerReach.Default)) return;

            PlayerInventory inventory = sender.identity.GetComponent<PlayerInventory>();
            if (inventory == null) return;

            float grams = GramsFor(inventory);
            if (string.IsNullOrEmpty(b)) b = null;

            // If a is not a known strain (for example an empty string), any available weed is
            // rolled instead.
            bool ok = StrainDatabase.Exists(a)
                ? inventory.ServerRollJoint(a, b, grams)
                : inventory.ServerRollAnyJoint(grams);

            if (!ok)
            {
                // The mix message quotes half the grams, that being the amount needed of each
                // strain.
                TargetNotify(sender, b == null
                    ? $"Not enough {a} to roll (need {grams:0.##}g)."
                    : $"Not enough weed for that mix (need {grams * 0.5f:0.##}g of each).");
            }
        }

        [TargetRpc]
        private void TargetNotify(NetworkConnectionToClient target, string message)
        {
            // As a TargetRpc, this shows only on the sender's client.
            HudNotice.Show(message);
        }
    }
}

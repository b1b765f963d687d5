/*
 * Runs a work station that pays cash through the server in one of two modes. In hold mode the
 * client counts how long E is held and asks the server for one payout each time the interval
 * passes. In timing mode the local client runs the whole mini-game: E starts a shift, and each
 * round a marker sweeps a bar and the player presses to stop it in a green zone. After the last
 * round the client sends its point total to be paid. On the server, Pay clamps claims, checks
 * distance and applies a per-connection cooldown before crediting the wallet and stats.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using ValviRo.Audio;
using ValviRo.Interaction;
using ValviRo.Player;
using ValviRo.UI;

namespace ValviRo.Economy
{
    /// <summary>
    /// Two ways in for cash: in hold mode the player stands and gets paid over
    /// time; in timing mode they play a timing game a few rounds in a row and
    /// get paid per point at the end of the shift.
    /// </summary>
    public class JobSite : NetworkBehaviour, IInteractable
    {
        [SerializeField] private JobMode mode;
        [SerializeField] private string jobName = "Odd Jobs";

        [Header("Hold mode")]
        [SerializeField] private int payPerInterval = 5;
        [SerializeField] private float payoutInterval = 2f;

        [Header("Timing mode")]
        [SerializeField] private int rounds = 5;
        [SerializeField] private int payPerPoint = 2;
        [SerializeField] private float baseSpeed = 0.75f;

        /// <summary>
        /// Score for a perfect press; it also caps the server-side claim at rounds times this
        /// value.
        /// </summary>
        private const int MaxPointsPerRound = 3;
        /// <summary>
        /// Server cooldown after a timing payout.
        /// </summary>
        private const float MinShiftSeconds = 4f;

        /// <summary>
        /// Server-only: maps a connection id to the earliest Time.time at which that connection may
        /// be paid again.
        /// </summary>
        private readonly Dictionary<int, float> nextPayAllowed = new Dictionary<int, float>();
        /// <summary>
        /// The fields from here down are local, unsynced state for the interacting client;
        /// heldSeconds feeds hold mode and the rest drive the timing game.
        /// </summary>
        private float heldSeconds;
        private bool shiftActive;
        private int round;
        private int points;
        private float roundStart;
        private float zoneCenter;
        private float zoneWidth;
        private float speed;
        private float roundEndsAt;
        private bool waitingForNextRound;
        private PlayerController activeController;

        /// <summary>
        /// During a timing shift the prompt is empty, leaving the bar UI as the only guidance.
        /// </summary>
        public string InteractPrompt =>
            mode == JobMode.Hold ? $"Hold [E] to work ({jobName})"
            : !shiftActive ? $"[E] Start a shift ({jobName}) - timing game"
            : string.Empty;

        public bool CanInteract(PlayerInteractor interactor)
        {
            return true;
        }

        /// <summary>
        /// In timing mode E both starts a shift and, while one runs, counts as a press, alongside
        /// Space and the left mouse button read in Update.
        /// </summary>
        public void OnInteractEnter(PlayerInteractor interactor)
        {
            if (mode == JobMode.Hold)
            {
                heldSeconds = 0f;
            }
            else if (!shiftActive)
            {
                BeginShift(interactor);
            }
            else
            {
                RegisterHit();
            }
        }

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime)
        {
            if (mode != JobMode.Hold)
            {
                return;
            }

            // Leftover time is kept by subtracting the interval, e.g. with a 2 s interval, 2.3 s
            // held pays once and starts the next count at 0.3 s.
            heldSeconds += deltaTime;
            if (heldSeconds >= payoutInterval)
            {
                heldSeconds -= payoutInterval;
                CmdPayHold();
            }
        }

        public void OnInteractExit(PlayerInteractor interactor)
        {
            heldSeconds = 0f;
        }

        /// <summary>
        /// Callable from any client; Mirror fills sender with the caller's connection, which Pay
        /// checks and pays.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdPayHold(NetworkConnectionToClient sender = null)
        {
            if (mode != JobMode.Hold)
            {
                return;
            }

            // Cooldown is 80% of the interval, e.g. 1.6 s for a 2 s interval, so normal frame
            // jitter still gets paid while faster requests are dropped.
            Pay(sender, payPerInterval, payoutInterval * 0.8f);
        }

        [Command(requiresAuthority = false)]
        private void CmdFinishShift(int claimedPoints, NetworkConnectionToClient sender = null)
        {
            if (mode != JobMode.Timing)
            {
                return;
            }

            // The client's total is clamped to what the rounds allow: with 5 rounds the maximum is
            // 15 points, paying 15 × 2 = $30 by default.
            int safePoints = Mathf.Clamp(claimedPoints, 0, rounds * MaxPointsPerRound);
            if (safePoints <= 0)
            {
                return;
            }

            Pay(sender, safePoints * payPerPoint, MinShiftSeconds);
        }

        [Server]
        private void Pay(NetworkConnectionToClient sender, int amount, float cooldown)
        {
            // Rejects a sender with no player object, an amount that is not positive, or a sender
            // that ServerReach.Near does not place within 10 units of the station.
            if (sender?.identity == null || amount <= 0 || !ServerReach.Near(sender, transform.position, 10f))
            {
                return;
            }

            int id = sender.connectionId;
            if (nextPayAllowed.TryGetValue(id, out float allowedAt) && Time.time < allowedAt)
            {
                return;
            }

            // The cooldown is stamped before the wallet lookup, so it applies even if no
            // PlayerEconomy is found.
            nextPayAllowed[id] = Time.time + cooldown;

            PlayerEconomy economy = sender.identity.GetComponent<PlayerEconomy>();
            if (economy != null)
            {
                economy.ServerAddMoney(amount, true);
                sender.identity.GetComponent<PlayerStats>()?.ServerAdd(StatKey.JobsDone, 1);
                // Only timing shifts get the paid notice; hold payouts are credited here without
                // one.
                if (mode == JobMode.Timing)
                {
                    TargetShiftPaid(sender, amount);
                }
            }
        }

        [TargetRpc]
        private void TargetShiftPaid(NetworkConnectionToClient target, int amount)
        {
            GameAudio.Play("cash", 0.8f, 1f);
            HudNotice.Show($"Shift done - you earned ${amount}.");
        }

        private void BeginShift(PlayerInteractor interactor)
        {
            shiftActive = true;
            round = 0;
            points = 0;

            // EndShift undoes the movement lock, camera focus and zoom set here.
            activeController = interactor.GetComponent<PlayerController>();
            if (activeController != null)
            {
                activeController.LockMovement(this, true);
                activeController.FocusOn(transform.position + Vector3.up * 0.8f);
                activeController.SetZoom(0.85f);
            }

            TimingBarUI.Instance.Show(jobName, "[E]/[Space]/[LMB] when the marker is in the green   |   [Q] quit");
            GameAudio.Play("click", 0.6f, 1f);
            StartRound();
        }

        private void StartRound()
        {
            round++;
            waitingForNextRound = false;
            roundStart = Time.time;

            // Difficulty falls linearly from 1 on the first round to 0.6 on the last, and the Max
            // keeps a single-round job from dividing by zero. With 5 rounds, round 5 gets a zone
            // 0.24 × 0.6 = 0.144 wide and a speed of 0.75 + 4 × 0.16 = 1.39.
            float difficulty = Mathf.Lerp(1f, 0.6f, (round - 1) / Mathf.Max(1f, rounds - 1));
            zoneWidth = 0.24f * difficulty;
            zoneCenter = Random.Range(0.2f, 0.8f);
            speed = baseSpeed + (round - 1) * 0.16f;

            TimingBarUI.Instance.SetZone(zoneCenter, zoneWidth);
            TimingBarUI.Instance.SetInfo($"Round {round}/{rounds}   |   points {points}   |   [Q] quit");
        }

        /// <summary>
        /// Speed is in bar lengths per second, so at 0.75 the marker crosses the bar in about 1.33
        /// s.
        /// </summary>
        private float MarkerPosition()
        {
            // Ping-pongs between the two ends of the bar.
            return Mathf.PingPong((Time.time - roundStart) * speed, 1f);
        }

        private void RegisterHit()
        {
            if (!shiftActive || waitingForNextRound)
            {
                return;
            }

            // A press is scored by its distance from the zone centre as a share of the zone width.
            // With a width of 0.24, within 0.0432 scores 3 and within 0.12 (anywhere inside the
            // zone) scores 2; anything farther scores 0.
            float distance = Mathf.Abs(MarkerPosition() - zoneCenter);
            int earned;
            string text;
            Color color;
            if (distance <= zoneWidth * 0.18f)
            {
                earned = MaxPointsPerRound;
                text = "Perfect!";
                color = new Color(0.6f, 1f, 0.5f);
                GameAudio.Play("success", 0.5f, 1.2f);
            }
            else if (distance <= zoneWidth * 0.5f)
            {
                earned = 2;
                text = "Good";
                color = new Color(1f, 0.95f, 0.5f);
                GameAudio.Play("chime", 0.5f, 1f);
            }
            else
            {
                earned = 0;
                text = "Miss";
                color = new Color(1f, 0.5f, 0.45f);
                GameAudio.Play("error", 0.4f, 1f);
            }

            points += earned;
            TimingBarUI.Instance.Flash(text, color);
            TimingBarUI.Instance.SetInfo($"Round {round}/{rounds}   |   points {points}   |   [Q] quit");

            // One press per round: further presses are ignored until Update starts the next round
            // 0.7 s later or ends the shift.
            waitingForNextRound = true;
            roundEndsAt = Time.time + 0.7f;
        }

        private void EndShift(bool completed)
        {
            shiftActive = false;
            waitingForNextRound = false;
            TimingBarUI.Instance.Hide();

            if (activeController != null)
            {
                activeController.LockMovement(this, false);
                activeController.ClearFocus();
                activeController.SetZoom(1f);
            }

            activeController = null;

            // Only a full run asks the server to pay; quitting discards the points.
            if (completed)
            {
                CmdFinishShift(points);
            }
            else
            {
                HudNotice.Show("You clocked out early - no pay.");
            }
        }

        private void Update()
        {
            if (!shiftActive)
            {
                return;
            }

            if (UiFocus.IsOpen)
            {
                // A window stole the cursor - don't count those clicks as hits.
                return;
            }

            Keyboard keyboard = Keyboard.current;
            Mouse mouse = Mouse.current;
            // Q quits before anything else is checked, even during the pause between rounds.
            if (keyboard != null && keyboard.qKey.wasPressedThisFrame)
            {
                EndShift(false);
                return;
            }

            // During the pause the marker is frozen and presses are ignored; after the last
            // round's pause the shift completes.
            if (waitingForNextRound)
            {
                if (Time.time >= roundEndsAt)
                {
                    if (round >= rounds)
                    {
                        EndShift(true);
                    }
                    else
                    {
                        StartRound();
                    }
                }

                return;
            }

            TimingBarUI.Instance.SetMarker(MarkerPosition());

            bool keyboardHit = keyboard != null && keyboard.spaceKey.wasPressedThisFrame;
            bool mouseHit = mouse != null && mouse.leftButton.wasPressedThisFrame;
            if (keyboardHit || mouseHit)
            {
                RegisterHit();
            }
        }

        /// <summary>
        /// Disabling the station mid-shift quits without pay, which restores the player's movement
        /// and camera.
        /// </summary>
        private void OnDisable()
        {
            if (shiftActive)
            {
                EndShift(false);
            }
        }
    }
}

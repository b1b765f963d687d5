/*
 * Networked bike that one player at a time can ride, with occupancy and parked pose held in synced
 * fields that only the server writes. Each frame, every instance first runs the server tick, which
 * is a no-op off the server. It then either follows the rider's transform or holds the parked
 * pose. The server tick dismounts riders whose identity has vanished, and sends long-idle bikes
 * home when no player is nearby. Mounting starts from the interaction callbacks, which ask the
 * local PlayerBikeRider to request it.
 */
using Mirror;
using UnityEngine;
using ValviRo.Audio;
using ValviRo.Interaction;

namespace ValviRo.Bikes
{
    /// <summary>
    /// A bike that one player at a time can ride. Synced state is whose bike
    /// it is and its parked pose. While ridden, the model follows the rider's
    /// transform every frame, turning the wheels and crank and leaning into
    /// turns; otherwise it sits at the parked pose.
    /// </summary>
    public class Bike : NetworkBehaviour, IInteractable
    {
        /// <summary>
        /// Registry of every enabled bike; OnEnable and OnDisable keep it current, so disabled
        /// bikes drop out.
        /// </summary>
        public static readonly System.Collections.Generic.List<Bike> All = new System.Collections.Generic.List<Bike>();
        private void OnEnable()
        {
            All.Add(this);
        }

        private void OnDisable()
        {
            All.Remove(this);
        }


        /// <summary>
        /// A negative value makes Awake derive the frame colour from the world position.
        /// </summary>
        [SerializeField] private int styleIndex = -1;

        /// <summary>
        /// Holds 0 while unoccupied. The hook runs on each change so cached per-rider state is
        /// reset.
        /// </summary>
        [SyncVar(hook = nameof(OnRiderChanged))] private uint riderNetId;

        /// <summary>Where the bike sits while unoccupied; set by the server.</summary>
        [SyncVar] private Vector3 parkedPos;
        [SyncVar] private float parkedYaw;

        BikeParts parts;
        Transform model;

        Transform riderTransform;
        Vector3 homePos;
        float homeYaw;
        /// <summary>
        /// Written only on the server; the four-minute recovery check measures from it.
        /// </summary>
        double parkedSince;
        Vector3 lastRiderPos;
        float wheelDegrees;
        float crank;
        Vector3 lastPos;
        float lastYaw;
        bool hasLast;
        float lean;              // degrees, model-local
        float steer;             // degrees
        float speed;             // m/s
        /// <summary>
        /// Horizontal metres travelled since the last tick sound; it is reset once it passes 0.8.
        /// </summary>
        float tickDistance;

        public uint RiderNetId => riderNetId;
        public bool Occupied => riderNetId != 0;
        /// <summary>Drive-chain phase for the crank, so pedaling animates
        /// in step with the wheels.</summary>
        public float CrankPhase => crank;
        public float Speed => speed;

        /// <summary>Where the bike actually is: the rider's last position while
        /// ridden, otherwise its own position.</summary>
        public Vector3 Position =>
            riderNetId != 0 ? lastRiderPos : transform.position;

        public string InteractPrompt => "[E] Ride bike";

        void Awake()
        {
            // For example, x = 1 and z = 2 give 1·3 + 2·7 = 17. Abs makes negative sums positive,
            // and the modulo below wraps the result into the palette.
            int idx = styleIndex >= 0
                ? styleIndex
                : Mathf.Abs(Mathf.RoundToInt(transform.position.x * 3f + transform.position.z * 7f));
            Color color = BikeModel.FramePalette[idx % BikeModel.FramePalette.Length];
            parts = BikeModel.Build(transform, color);
            model = parts.root;

            // A trigger collider gives a volume the bike can be detected through without
            // physically blocking anything.
            var col = GetComponent<BoxCollider>();
            if (col == null) col = gameObject.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.center = new Vector3(0f, 0.55f, 0f);
            col.size = new Vector3(0.9f, 1.1f, 1.9f);
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // The spawn pose becomes home; ServerSendHome returns the bike here.
            homePos = transform.position;
            homeYaw = transform.eulerAngles.y;
            parkedPos = homePos;
            parkedYaw = homeYaw;
            parkedSince = NetworkTime.time;
        }

        // --- occupancy ----------------------------------------------------------

        /// <summary>Find a bike by netId on client or server (spawned table only).</summary>
        public static Bike Find(uint netId)
        {
            if (netId == 0) return null;
            // The server table is checked first, so on a host the server-side identity is used.
            if (NetworkServer.active && NetworkServer.spawned.TryGetValue(netId, out var id) && id != null)
                return id.GetComponent<Bike>();
            if (NetworkClient.active && NetworkClient.spawned.TryGetValue(netId, out var cid) && cid != null)
                return cid.GetComponent<Bike>();
            return null;
        }

        void OnRiderChanged(uint old, uint now)
        {
            // Clearing riderTransform makes Update look the new rider up again. Clearing hasLast
            // stops FollowRider from measuring movement across the change of rider.
            riderTransform = null;
            hasLast = false;
            if (now != 0)
                GameAudio.PlayAt("bike_tick", transform.position + Vector3.up * 0.4f, 0.4f, 0.8f);
        }

        [Server]
        public bool ServerMount(PlayerBikeRider rider)
        {
            // Refuses while someone is riding, so the first mount to arrive wins.
            if (riderNetId != 0) return false;
            riderNetId = rider.netId;
            return true;
        }

        [Server]
        public void ServerDismount(Vector3 position, float yaw)
        {
            riderNetId = 0;
            parkedPos = position;
            parkedYaw = yaw;
            parkedSince = NetworkTime.time;
        }

        // --- loose-bike recovery --------------------------------------------------

        /// <summary>A loose bike nobody can reach is otherwise stranded forever.
        /// After four minutes parked away from home, with no player anywhere near, it
        /// returns home. Checked on the server only.</summary>
        [Server]
        public void ServerSendHome()
        {
            riderNetId = 0;
            parkedPos = homePos;
            parkedYaw = homeYaw;
            parkedSince = NetworkTime.time;
        }

        /// <summary>Server: notice if the rider has left the game without sending
        /// their dismount.</summary>
        [ServerCallback]
        void ServerTick()
        {
            // While the bike is occupied, the only check is whether the rider still exists.
            if (riderNetId != 0)
            {
                if (!NetworkServer.spawned.ContainsKey(riderNetId))
                {
                    // The rider's identity has left the spawned table, so the bike is parked at
                    // the rider's last position dropped to the ground, facing the model's yaw.
                    ServerDismount(SnapToGround(lastRiderPos), model != null ? model.eulerAngles.y : 0f);
                }
                return;
            }

            // 240 s is the four minutes.
            if (NetworkTime.time - parkedSince < 240.0) return;
            // 16 is 4 m squared, so anything within 4 m of home counts as home.
            if ((parkedPos - homePos).sqrMagnitude < 16f) return; // already home

            foreach (var conn in NetworkServer.connections.Values)
            {
                if (conn == null || conn.identity == null) continue;
                // Any connected player within 30 m keeps the bike where it is. Connections without
                // an identity are skipped.
                if ((conn.identity.transform.position - parkedPos).sqrMagnitude < 30f * 30f) return;
            }
            ServerSendHome();
        }

        /// <summary>The ground point below p, or p itself if nothing is hit.</summary>
        public static Vector3 SnapToGround(Vector3 p)
        {
            // The ray starts 1.5 m above p and reaches 4 m down, so it finds ground from 1.5 m
            // above to 2.5 m below p, ignoring triggers.
            if (Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down,
                                out RaycastHit hit, 4f, ~0, QueryTriggerInteraction.Ignore))
                return hit.point;
            return p;
        }

        // --- client -------------------------------------------------------------

        void Update()
        {
            ServerTick();

            if (riderNetId != 0)
            {
                // The rider may not be spawned on this peer yet. In that case the bike parks for
                // this frame and tries the lookup again next frame.
                if (riderTransform == null)
                {
                    if (NetworkClient.active && NetworkClient.spawned.TryGetValue(riderNetId, out var id) && id != null)
                    {
                        riderTransform = id.transform;
                    }
                    else if (NetworkServer.active && NetworkServer.spawned.TryGetValue(riderNetId, out id) && id != null)
                    {
                        riderTransform = id.transform;
                    }
                }
                if (riderTransform != null) { FollowRider(); return; }
            }
            Park();
        }

        void Park()
        {
            // A zero parked position leaves the root where it is.
            if (parkedPos != Vector3.zero)
            {
                Quaternion parkedRot = Quaternion.Euler(0f, parkedYaw, 0f);
                // The root is rewritten only when it is more than 1 cm (0.0001 squared) or 0.1°
                // off the parked pose.
                if ((transform.position - parkedPos).sqrMagnitude > 0.0001f ||
                    Quaternion.Angle(transform.rotation, parkedRot) > 0.1f)
                    transform.SetPositionAndRotation(parkedPos, parkedRot);
            }
            model.localPosition = Vector3.zero;
            // Eases the model toward a 9° roll. The factor 1 − e^(−8·dt) makes this frame-rate
            // independent; at 60 fps it is about 0.125 per frame.
            model.localRotation = Quaternion.Slerp(model.localRotation,
                Quaternion.Euler(0f, 0f, 9f), 1f - Mathf.Exp(-8f * Time.deltaTime));
            steer = Mathf.Lerp(steer, 0f, 1f - Mathf.Exp(-8f * Time.deltaTime));
            BikeModel.Animate(parts, wheelDegrees, crank, steer);
            // Without this reset, the next ride would count the gap since the bike was parked as
            // movement.
            hasLast = false; speed = 0f;
            parts.lampGlow.gameObject.SetActive(false);
        }


        void FollowRider()
        {
            // The floor keeps the speed and yaw-rate divisions away from zero.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 p = riderTransform.position;
            float yaw = riderTransform.eulerAngles.y;
            lastRiderPos = p;

            if (hasLast)
            {
                Vector3 d = p - lastPos;
                d.y = 0f;
                float horiz = d.magnitude;

                // Jumps of 3 m or more, such as teleports, leave the wheels, crank, tick distance
                // and speed unchanged; lean and steer still update.
                if (horiz < 3f)
                {
                    // Movement against the rider's facing turns the wheels and crank backwards.
                    float dir = Vector3.Dot(d, riderTransform.forward) < 0f ? -1f : 1f;
                    // Distance divided by the wheel radius gives the turn in radians, which is
                    // then converted to degrees.
                    wheelDegrees += dir * horiz / BikeModel.WheelRadius * Mathf.Rad2Deg;
                    crank += dir * horiz * 1.6f;
                    tickDistance += horiz;
                    speed = Mathf.Lerp(speed, horiz / dt, 1f - Mathf.Exp(-10f * dt));
                }

                // Yaw rate in degrees per second. DeltaAngle handles wrap-around, so going from
                // 359° to 1° counts as +2°.
                float dYaw = Mathf.DeltaAngle(lastYaw, yaw) / dt;
                // Lean grows with speed and reaches full strength at 6 m/s.
                float steerFactor = Mathf.Clamp01(speed / 6f);
                // Turning at 90°/s at 6 m/s gives a target lean of −4.5° and a steer of 5.4°. Lean
                // clamps at 320°/s and steer at about 533°/s.
                float targetLean = Mathf.Clamp(-dYaw * 0.05f * steerFactor, -16f, 16f);
                lean = Mathf.Lerp(lean, targetLean, 1f - Mathf.Exp(-6f * dt));
                steer = Mathf.Lerp(steer, Mathf.Clamp(dYaw * 0.06f, -32f, 32f),
                           1f - Mathf.Exp(-8f * dt));
            }
            lastPos = p; lastYaw = yaw; hasLast = true;

            // Only the model moves to the rider's pose; the root stays at the parked pose, which
            // is why Position reports lastRiderPos.
            model.SetPositionAndRotation(p, Quaternion.Euler(0f, yaw, lean));
            BikeModel.Animate(parts, wheelDegrees, crank, steer);
            parts.lampGlow.gameObject.SetActive(true);

            // Each 0.8 m of travel consumes the tick distance, but the sound plays only above 1.2
            // m/s.
            if (tickDistance > 0.8f)
            {
                tickDistance = 0f;
                if (speed > 1.2f)
                    GameAudio.PlayAt("bike_tick", p + Vector3.up * 0.3f, 0.13f, UnityEngine.Random.Range(0.92f, 1.08f));
            }
        }

        public void RingBell()
        {
            // Uses the model position because the root stays at the parked pose while the bike is
            // ridden.
            GameAudio.PlayAt("bell", model != null
                ? model.position + Vector3.up * 1.0f
                : transform.position, 0.6f, UnityEngine.Random.Range(0.97f, 1.04f));
        }

        public bool CanInteract(PlayerInteractor interactor)
        {
            // Eligibility depends on the local player's rider component, not on the interactor
            // passed in.
            PlayerBikeRider rider = PlayerBikeRider.Local;
            return riderNetId == 0 && rider != null && !rider.IsRiding;
        }

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            // Does nothing when there is no local rider.
            PlayerBikeRider.Local?.RequestMount(this);
        }

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }

        public void OnInteractExit(PlayerInteractor interactor) { }
    }
}

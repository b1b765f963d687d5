using System.Collections.Generic;
using Mirror;
using UnityEngine;
using ValviRo.Audio;
using ValviRo.Avatar;
using ValviRo.Economy;
using ValviRo.Interaction;
using ValviRo.Player;
using ValviRo.UI;

namespace ValviRo.Dealer
{
    /// <summary>
    /// The dealer. The server makes him on the first text and, for each meeting, puts him a few
    /// metres in front of whoever asked and tells them where. While he is out (IsAvailable) the
    /// HUD and the map point at him, and E on him lists the strains the buyer has unlocked, the one
    /// asked for first, an eighth at each strain's price. He leaves after a deal, after a while,
    /// or when dismissed.
    /// </summary>
    public class DealerNpc : NetworkBehaviour, IInteractable
    {
        /// <summary>An eighth.</summary>
        public const float GramsPerPurchase = 3.5f;
        /// <summary>How long he waits for a meeting, in seconds.</summary>
        public const double WaitSeconds = 180d;

        public static DealerNpc Instance { get; private set; }

        [SyncVar(hook = nameof(OnAvailableChanged))] private bool available;
        [SyncVar] private string askedStrain = string.Empty;

        private double leaveAt;
        private AvatarRig rig;

        public bool IsAvailable => available;

        public string InteractPrompt => "[E] Buy from the dealer";

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            rig = AvatarRig.Build(transform, AvatarPresets.Dealer);
            ApplyAvailable();
        }

        private void OnAvailableChanged(bool oldValue, bool newValue) => ApplyAvailable();

        /// <summary>He is only seen, and only in the way, while he is out.</summary>
        private void ApplyAvailable()
        {
            if (rig != null) rig.gameObject.SetActive(available);
            Collider body = GetComponent<Collider>();
            if (body != null) body.enabled = available;
        }

        /// <summary>
        /// Arranges a meeting for the requester; a null strain means whatever he has. A player's
        /// text is refused while he is out meeting someone else; an admin summon always brings him.
        /// </summary>
        [Server]
        public static void ServerRequestMeet(NetworkConnectionToClient requester, string strainIdOrNull, bool byAdmin)
        {
            if (requester == null || requester.identity == null) return;
            DealerNpc dealer = Instance != null ? Instance : Create();
            if (dealer.available && !byAdmin)
            {
                dealer.TargetNotice(requester, "Your dealer is busy with someone else. Try again in a bit.");
                return;
            }
            PlayerEconomy wallet = requester.identity.GetComponent<PlayerEconomy>();
            int earned = wallet != null ? wallet.LifetimeEarned : 0;
            dealer.askedStrain = strainIdOrNull != null && StrainDatabase.IsUnlocked(strainIdOrNull, earned)
                ? strainIdOrNull
                : StrainDatabase.RandomStrainId(earned);
            dealer.Place(requester.identity.transform);
            dealer.leaveAt = NetworkTime.time + WaitSeconds;
            dealer.available = true;
            float distance = Vector3.Distance(dealer.transform.position, requester.identity.transform.position);
            dealer.TargetNotice(requester, byAdmin
                ? "Dealer summoned."
                : $"Your dealer is waiting {distance:0}m ahead with some {dealer.askedStrain}. Follow the dealer line or the map [M].");
        }

        [Server]
        public static void ServerDismiss()
        {
            if (Instance != null) Instance.Leave();
        }

        private static DealerNpc Create()
        {
            var go = new GameObject("Dealer");
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<NetworkTransformReliable>();
            var body = go.AddComponent<BoxCollider>();
            body.center = new Vector3(0f, 0.9f, 0f);
            body.size = new Vector3(0.6f, 1.8f, 0.6f);
            DealerNpc dealer = go.AddComponent<DealerNpc>();
            NetworkServer.Spawn(go);
            return dealer;
        }

        /// <summary>Six metres in front of the player, on the ground when there is some, facing them.</summary>
        private void Place(Transform player)
        {
            Vector3 spot = player.position + player.forward * 6f;
            if (Physics.Raycast(spot + Vector3.up * 3f, Vector3.down, out RaycastHit ground, 8f, ~0, QueryTriggerInteraction.Ignore))
                spot = ground.point;
            Vector3 toPlayer = player.position - spot;
            toPlayer.y = 0f;
            transform.SetPositionAndRotation(spot, toPlayer.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toPlayer, Vector3.up) : Quaternion.identity);
        }

        [ServerCallback]
        private void Update()
        {
            if (available && NetworkTime.time >= leaveAt) Leave();
        }

        [Server]
        private void Leave() => available = false;

        // ---- buying ----

        public bool CanInteract(PlayerInteractor interactor) => available && !ListMenuUI.IsOpen;

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            PlayerEconomy wallet = interactor.GetComponent<PlayerEconomy>();
            List<string> stock = Stock(wallet != null ? wallet.LifetimeEarned : 0);
            var rows = new ListMenuUI.Row[stock.Count];
            for (int i = 0; i < stock.Count; i++)
            {
                StrainEffect s = StrainDatabase.Get(stock[i]);
                rows[i] = new ListMenuUI.Row
                {
                    label = s.strainId + "  (" + GramsPerPurchase + "g)",
                    hint = s.kind + ". " + s.description,
                    right = "$" + s.pricePerPurchase,
                    enabled = true
                };
            }
            ListMenuUI.Show("Dealer", "What are you after?", rows, pick =>
            {
                ListMenuUI.Close();
                CmdBuy(stock[pick]);
            }, () => wallet != null ? wallet.Money : 0);
        }

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }

        /// <summary>The strains unlocked at these lifetime earnings, the one asked for first.</summary>
        private List<string> Stock(int lifetimeEarned)
        {
            var stock = new List<string>();
            if (StrainDatabase.IsUnlocked(askedStrain, lifetimeEarned)) stock.Add(askedStrain);
            foreach (StrainEffect s in StrainDatabase.All)
                if (s.strainId != askedStrain && StrainDatabase.IsUnlocked(s.strainId, lifetimeEarned)) stock.Add(s.strainId);
            return stock;
        }

        [Command(requiresAuthority = false)]
        private void CmdBuy(string strain, NetworkConnectionToClient sender = null)
        {
            if (!available || !ServerReach.Near(sender, transform.position)) return;
            PlayerEconomy wallet = sender.identity.GetComponent<PlayerEconomy>();
            PlayerInventory inventory = sender.identity.GetComponent<PlayerInventory>();
            if (wallet == null || inventory == null || !StrainDatabase.IsUnlocked(strain, wallet.LifetimeEarned)) return;
            int price = StrainDatabase.Get(strain).pricePerPurchase;
            if (!wallet.ServerTrySpend(price))
            {
                TargetNotice(sender, $"Not enough cash for {strain} (${price}).");
                return;
            }
            inventory.ServerAddWeed(strain, GramsPerPurchase);
            sender.identity.GetComponent<PlayerStats>()?.ServerAdd(StatKey.ItemsBought);
            TargetNotice(sender, $"Got {GramsPerPurchase}g of {strain} for ${price}. Pleasure doing business.");
            Leave();
        }

        [TargetRpc]
        private void TargetNotice(NetworkConnectionToClient target, string message)
        {
            GameAudio.Play("pickup", 0.6f, 1f);
            HudNotice.Show(message);
        }
    }
}

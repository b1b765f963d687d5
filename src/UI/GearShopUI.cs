namespace ValviRo.UI
{
    /// <summary>
    /// Kept for back-compat: the gear catalog used to be its own panel here, but it is now
    /// the shelf inside the smoke shop. Open the shop as the gear half so E-talk still works.
    /// </summary>
    public static class GearShopUI
    {
        /// <summary>
        /// The delivery flag is passed through to the store unchanged.
        /// </summary>
        public static void Show(bool delivery) => StoreUI.Show(StoreUI.Kind.SmokeShop, delivery);
    }
}

/*
 * Holds the fixed shop menus. Each shop id maps to an array of ShopItem values, and Get is the
 * only public way to read them. A caller passes a shop id and gets back that shop's items in table
 * order. Each item carries a name, an integer price, a ConsumableKind and a short description. The
 * code here never changes the table after it is built.
 */
using UnityEngine;

namespace ValviRo.Economy
{
    // One thing a shop sells. The menu table below is the single source of truth for prices.
    public struct ShopItem
    {
        /// <summary>
        /// Display name. It need not be unique across shops: "Cold Soda" appears in both the pizza
        /// and quick menus as separate entries.
        /// </summary>
        public string name;
        /// <summary>
        /// Whole-number price. Each entry carries its own, so the two "Cold Soda" entries can be
        /// repriced independently of each other.
        /// </summary>
        public int price;
        /// <summary>
        /// The category of consumable this item counts as. Several items share a kind, and the
        /// Energy Drink, for example, is filed under Coffee.
        /// </summary>
        public ConsumableKind kind;
        /// <summary>
        /// Flavour text carried with the item; nothing in these files reads it for any decision.
        /// </summary>
        public string blurb;
        /// <summary>
        /// Positional constructor used by every table entry below, taking name, price, kind and
        /// blurb in that order.
        /// </summary>
        public ShopItem(string name, int price, ConsumableKind kind, string blurb)
        { this.name = name; this.price = price; this.kind = kind; this.blurb = blurb; }
    }

    // Shop menus by id. Adding a shop is adding one entry below; an unknown id gets an empty menu.
    public static class ShopMenus
    {
        /// <summary>
        /// Returns the stored array itself, not a copy, so writing into it alters that menu for
        /// every later caller. An unknown id gets a fresh zero-length array on each call.
        /// </summary>
        public static ShopItem[] Get(string id)
        {
            // The null check comes first because Dictionary.TryGetValue throws on a null key. The
            // lookup uses the default case-sensitive string comparer, so "Cafe" misses and yields
            // an empty menu.
            return id != null && Menus.TryGetValue(id, out var items) ? items : new ShopItem[0];
        }

        /// <summary>
        /// Keys are the shop ids that callers pass to Get, and item order within each array is the
        /// order Get returns. Static initialization completes before Get can read this field, even
        /// though it is declared after Get.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, ShopItem[]> Menus =
            new System.Collections.Generic.Dictionary<string, ShopItem[]>
        {
            ["cafe"] = new[]
            {
                new ShopItem("Coffee", 4, ConsumableKind.Coffee, "Hot and strong. A little zip in your step."),
                new ShopItem("Vanilla Latte", 5, ConsumableKind.Coffee, "Sweet, foamy, fast."),
                new ShopItem("Butter Croissant", 3, ConsumableKind.Food, "Flaky. Buttery. Gone in two bites."),
                new ShopItem("Blueberry Muffin", 3, ConsumableKind.Food, "Big as your fist."),
            },
            ["diner"] = new[]
            {
                new ShopItem("Meatloaf Plate", 9, ConsumableKind.Food, "Comes with mashed potatoes and gravy."),
                new ShopItem("Apple Pie", 5, ConsumableKind.Food, "Warm, with a scoop of vanilla."),
                new ShopItem("Chocolate Milkshake", 5, ConsumableKind.Treat, "Extra thick."),
                new ShopItem("Bottomless Coffee", 2, ConsumableKind.Coffee, "Refills forever (not really)."),
            },
            ["burger"] = new[]
            {
                new ShopItem("Cheeseburger", 6, ConsumableKind.Food, "The house special."),
                new ShopItem("Double Barn Burger", 9, ConsumableKind.Food, "Two patties. No regrets."),
                new ShopItem("Fries", 3, ConsumableKind.Food, "Salty and hot."),
                new ShopItem("Strawberry Shake", 4, ConsumableKind.Treat, "Pink and frosty."),
            },
            ["pizza"] = new[]
            {
                new ShopItem("Pepperoni Slice", 4, ConsumableKind.Food, "Foldable. Greasy. Perfect."),
                new ShopItem("Whole Margherita", 12, ConsumableKind.Food, "You'll finish it. Trust."),
                new ShopItem("Cold Soda", 2, ConsumableKind.Drink, "Fizzy."),
            },
            ["taco"] = new[]
            {
                new ShopItem("Street Taco", 3, ConsumableKind.Food, "Lime, cilantro, done."),
                new ShopItem("Big Burrito", 6, ConsumableKind.Food, "Wrapped like a gift."),
                new ShopItem("Loaded Nachos", 5, ConsumableKind.Food, "Cheese everywhere."),
                new ShopItem("Horchata", 3, ConsumableKind.Drink, "Cinnamon and cool."),
            },
            ["quick"] = new[]
            {
                new ShopItem("Bag of Chips", 2, ConsumableKind.Food, "Family size. Just for you."),
                new ShopItem("Candy Bar", 2, ConsumableKind.Treat, "Chocolate, caramel, crunch."),
                new ShopItem("Hot Dog", 3, ConsumableKind.Food, "Been rolling since noon."),
                new ShopItem("Cold Soda", 2, ConsumableKind.Drink, "Fizzy."),
                new ShopItem("Energy Drink", 4, ConsumableKind.Coffee, "Tastes like blue."),
            },
            ["icecream"] = new[]
            {
                new ShopItem("Ice Cream Cone", 3, ConsumableKind.Treat, "Two scoops."),
                new ShopItem("Fruit Popsicle", 2, ConsumableKind.Treat, "Melts fast in the sun."),
                new ShopItem("Hot Fudge Sundae", 5, ConsumableKind.Treat, "Cherry on top."),
            },
            ["tiki"] = new[]
            {
                new ShopItem("Virgin Piña Colada", 6, ConsumableKind.Drink, "Tiny umbrella included."),
                new ShopItem("Fresh Coconut", 4, ConsumableKind.Drink, "Straight from the palm."),
            },
        };
    }
}

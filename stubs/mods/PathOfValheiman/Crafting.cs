// Stand-in for Path of Valheiman's crafting bonus: the tree's crafting stats, chain rolls and the bonus drop.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class Crafting
    {
        // The local player's stat totals from the passive tree.
        public static readonly Dictionary<Stat, float> Totals = new Dictionary<Stat, float>();

        public static float Get(Stat stat)
        {
            float value;
            return Totals.TryGetValue(stat, out value) ? value : 0f;
        }

        // One unequipped piece of what the open crafting panel makes.
        public static ItemDrop.ItemData CraftedCopy(InventoryGui gui, Player player)
        {
            // The panel's recipe is private to the game.
            Recipe recipe = gui == null ? null : AccessTools.Field(typeof(InventoryGui), "m_craftRecipe").GetValue(gui) as Recipe;
            if (recipe == null || recipe.m_item == null || player == null) return null;
            ItemDrop.ItemData copy = recipe.m_item.m_itemData.Clone();
            copy.m_stack = 1;
            copy.m_equipped = false;
            return copy;
        }

        // The extra-ammo chance, rolled once for a craft of ammo, however many batches it made.
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class ExtraAmmo
        {
            private static void Prefix(Player player, Recipe ___m_craftRecipe, out int __state)
            {
                __state = Made(player, ___m_craftRecipe);
            }

            private static void Postfix(InventoryGui __instance, Player player, Recipe ___m_craftRecipe, int __state)
            {
                if (__state < 0 || Made(player, ___m_craftRecipe) <= __state) return;
                int extra = ChainRolls.Roll(Get(Stat.ExtraAmmoChance)) * Mathf.Max(1, ___m_craftRecipe.m_amount);
                if (extra > 0)
                    Gathering.BonusDrop(player, ___m_craftRecipe.m_item.gameObject, null, extra, null, true, CraftedCopy(__instance, player));
            }

            // How many of the recipe's ammo the player holds; -1 when the recipe makes no ammo.
            private static int Made(Player player, Recipe recipe)
            {
                if (player == null || recipe == null || recipe.m_item == null || !CraftAttributes.IsAmmo(recipe.m_item.m_itemData.m_shared)) return -1;
                return player.GetInventory().CountItems(recipe.m_item.m_itemData.m_shared.m_name);
            }
        }
    }

    public static class ChainRolls
    {
        public static System.Random Dice = new System.Random();

        // Each whole 100% of the chance gives one for sure; the rest is rolled, and every hit rolls again.
        public static int Roll(float chance)
        {
            if (chance <= 0f) return 0;
            int got = (int)chance;
            float rest = chance - got;
            while (rest > 0f && got < 100 && Dice.NextDouble() < rest)
                got++;
            return got;
        }
    }

    public static class Gathering
    {
        // Gives amount more of prefab: into the inventory when asked and it fits, else dropped at the spot.
        public static bool BonusDrop(Player player, GameObject prefab, Transform at, int amount, string note,
            bool toInventory, ItemDrop.ItemData template)
        {
            if (player == null || prefab == null || amount <= 0) return false;
            ItemDrop.ItemData item = (template ?? prefab.GetComponent<ItemDrop>().m_itemData).Clone();
            item.m_stack = amount;
            item.m_equipped = false;
            if (!toInventory || !player.GetInventory().AddItem(item))
            {
                Vector3 spot = (at != null ? at : player.transform).position;
                GameObject drop = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.identity);
                drop.GetComponent<ItemDrop>().m_itemData = item;
            }
            if (!string.IsNullOrEmpty(note))
                player.Message(MessageHud.MessageType.TopLeft, note);
            return true;
        }
    }
}

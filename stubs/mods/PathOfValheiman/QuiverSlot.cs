// Stand-in for Path of Valheiman's QuiverSlot: the doll's quiver slot, holding one of the mod's quivers per wearer.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace PassiveTree
{
    public static class QuiverSlot
    {
        private static readonly Dictionary<Humanoid, ItemDrop.ItemData> Held = new Dictionary<Humanoid, ItemDrop.ItemData>();

        public static ItemDrop.ItemData Get(Humanoid wearer)
        {
            ItemDrop.ItemData item;
            return wearer != null && Held.TryGetValue(wearer, out item) ? item : null;
        }

        // A quiver already in the slot comes out first.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Put(Humanoid wearer, ItemDrop.ItemData item)
        {
            if (wearer == null || item == null) return false;
            var old = Get(wearer);
            if (old == item) return true;
            if (old != null) Take(wearer, old, true);
            Held[wearer] = item;
            item.m_equipped = true;
            return true;
        }

        // quiet: no message to the wearer.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Take(Humanoid wearer, ItemDrop.ItemData item, bool quiet)
        {
            if (item == null || Get(wearer) != item) return false;
            Held.Remove(wearer);
            item.m_equipped = false;
            var player = wearer as Player;
            if (!quiet && player != null) player.Message(MessageHud.MessageType.TopLeft, "Quiver taken off");
            return true;
        }

        // Equipping one of the mod's quivers puts it in the slot instead of the game's equipment.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem), typeof(ItemDrop.ItemData), typeof(bool))]
        public static class Equip
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!Quivers.Is(item)) return true;
                __result = Put(__instance, item);
                return false;
            }
        }

        // The quiver in the slot counts as equipped.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped), typeof(ItemDrop.ItemData))]
        public static class Check
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Humanoid __instance, ItemDrop.ItemData __0, ref bool __result)
            {
                if (!__result && __0 != null && Get(__instance) == __0 && Quivers.Is(__0)) __result = true;
            }
        }
    }
}

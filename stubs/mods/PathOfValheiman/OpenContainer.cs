// Stand-in helper shared by the Runic Anvil and Runic Chest: the container the inventory window shows.
using System.Reflection;
using HarmonyLib;

namespace PassiveTree
{
    internal static class OpenContainer
    {
        private static readonly FieldInfo Current = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");

        internal static bool Is(Container c)
        {
            var gui = InventoryGui.instance;
            return c != null && gui != null && Current != null
                && Current.GetValue(gui) as Container == c;
        }
    }
}

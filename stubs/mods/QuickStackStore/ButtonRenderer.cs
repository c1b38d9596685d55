// Stand-in for Quick Stack Store's inventory buttons, made on the inventory window and shown each time it shows.
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace QuickStackStore
{
    public static class ButtonRenderer
    {
        public static Button favoritingTogglingButton;
        public static Button quickStackAreaButton;
        public static Button sortInventoryButton;
        public static Button restockAreaButton;
        public static Button quickStackToContainerButton;
        public static Button storeAllButton;
        public static Button sortContainerButton;
        public static Button restockFromContainerButton;

        // A button of the mod, on the inventory window.
        internal static Button Make(string name, InventoryGui gui)
        {
            // The stub's buttons get no click listener, label or placement, so pressing one does
            // nothing, unlike Quick Stack Store, whose buttons run its favoriting, sorting, quick
            // stacking, store all and restocking.
            Button button = new GameObject(name).AddComponent<Button>();
            button.transform.SetParent(gui.transform, false);
            return button;
        }

        [HarmonyPatch(typeof(InventoryGui), "Show")]
        public static class MainButtonUpdate
        {
            [HarmonyPostfix]
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void UpdateInventoryGuiButtons(InventoryGui __instance)
            {
                Show(ref favoritingTogglingButton, "favoritingTogglingButton", __instance);
                Show(ref quickStackAreaButton, "quickStackAreaButton", __instance);
                Show(ref sortInventoryButton, "sortInventoryButton", __instance);
                Show(ref restockAreaButton, "restockAreaButton", __instance);
                Show(ref quickStackToContainerButton, "quickStackToContainerButton", __instance);
                Show(ref storeAllButton, "storeAllButton", __instance);
                Show(ref sortContainerButton, "sortContainerButton", __instance);
                Show(ref restockFromContainerButton, "restockFromContainerButton", __instance);
            }

            // Made the first time, or again once its window is gone; then shown.
            private static void Show(ref Button button, string name, InventoryGui gui)
            {
                if (button == null)
                {
                    button = Make(name, gui);
                }
                button.gameObject.SetActive(true);
            }
        }
    }
}

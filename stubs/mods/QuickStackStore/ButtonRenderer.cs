// Stand-in for Quick Stack Store's inventory buttons, made and shown each time the inventory updates them.
using System.Runtime.CompilerServices;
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

        public static class MainButtonUpdate
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void UpdateInventoryGuiButtons(InventoryGui __instance)
            {
                Show(ref favoritingTogglingButton, "favoritingTogglingButton");
                Show(ref quickStackAreaButton, "quickStackAreaButton");
                Show(ref sortInventoryButton, "sortInventoryButton");
                Show(ref restockAreaButton, "restockAreaButton");
                Show(ref quickStackToContainerButton, "quickStackToContainerButton");
                Show(ref storeAllButton, "storeAllButton");
                Show(ref sortContainerButton, "sortContainerButton");
                Show(ref restockFromContainerButton, "restockFromContainerButton");
            }

            private static void Show(ref Button button, string name)
            {
                if (button == null)
                {
                    button = new GameObject(name).AddComponent<Button>();
                }
                button.gameObject.SetActive(true);
            }
        }
    }
}

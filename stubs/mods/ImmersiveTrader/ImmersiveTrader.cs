// Stand-in for ImmersiveTrader's plug-in class: its armour pieces join ObjectDB when it wakes.
using BepInEx;
using HarmonyLib;
using ImmersiveTrader.Armor;
using UnityEngine;

namespace ImmersiveTrader
{
    [BepInPlugin("p0kahontazz.immersivetrader", "ImmersiveTrader", "1.0.0")]
    public class ImmersiveTraderPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("p0kahontazz.immersivetrader").PatchAll(typeof(ImmersiveTraderPlugin).Assembly);
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class AddToObjectDB
        {
            private static void Postfix(ObjectDB __instance)
            {
                foreach (GameObject piece in ArmorSets.built.Values)
                    if (piece != null && !__instance.m_items.Contains(piece))
                        __instance.m_items.Add(piece);
                __instance.UpdateRegisters();
            }
        }
    }
}

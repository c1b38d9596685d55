// Stand-in for Craft From Containers: its settings and the chests near a crafting player.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace CraftFromContainers
{
    [BepInPlugin("aedenthorn.CraftFromContainers", "Craft From Containers", "1.0.0")]
    public class BepInExPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> modEnabled;
        public static ConfigEntry<bool> leaveOne;
        public static ConfigEntry<string> resourceString;
        public static ConfigEntry<float> m_range;
        public static ConfigEntry<KeyCode> preventModKey;

        private void Awake()
        {
            modEnabled = Config.Bind("General", "Enabled", true, "Enable this mod");
            leaveOne = Config.Bind("General", "LeaveOne", false, "Leave one of each item in every chest.");
            resourceString = Config.Bind("General", "ResourceString", "{0}/{1}", "How a requirement's figure is written: {0} held, {1} needed.");
            m_range = Config.Bind("General", "ContainerRange", 10f, "How far, in metres, chests are used.");
            preventModKey = Config.Bind("General", "PreventModKey", KeyCode.None, "While held, chests are not used.");
        }

        // Every chest in the world within range of the centre.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<Container> GetNearbyContainers(Vector3 center)
        {
            List<Container> near = new List<Container>();
            foreach (Container c in Resources.FindObjectsOfTypeAll<Container>())
            {
                if (c.gameObject.activeInHierarchy && c.gameObject.scene.IsValid()
                    && Vector3.Distance(c.transform.position, center) <= m_range.Value)
                {
                    near.Add(c);
                }
            }
            return near;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool AllowByKey()
        {
            return preventModKey.Value == KeyCode.None || !Input.GetKey(preventModKey.Value);
        }
    }
}

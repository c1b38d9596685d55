// Stand-in for Valheim's ItemDrop: an item lying in the world, with the item data and shared data every copy of it carries.
using System;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        // Utility is 18 as in the game; mods compare the number.
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo = 9,
            Legs = 11,
            Hands,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Misc,
            Shoulder,
            Utility,
            Tool,
            TwoHandedWeaponLeft = 22,
            Trinket = 24
        }

        // CrossbowPose compares the name "Crossbow".
        public enum AnimationState
        {
            Unarmed,
            Crossbow
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
            public bool m_questItem;
            public Skills.SkillType m_skillType;
            public AnimationState m_animationState;
            public HitData.DamageTypes m_damages;
            public float m_armor;
            public float m_blockPower;
            public float m_movementModifier;
            public float m_eitrRegenModifier;
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        // A copy shares the item's SharedData, as every copy of one item does.
        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }
    }

    public bool m_autoPickup = true;
    public ItemData m_itemData = new ItemData();

    // Each drop gets its own item data, and knows the prefab it was made from.
    private void Awake()
    {
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }
}

// Stand-in for Valheim's Humanoid: a character with an inventory that picks items up and equips them into its slots.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_utilityItem;

    protected Inventory m_inventory;
    protected VisEquipment m_visEquipment;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    // Takes the drop's item into the inventory and removes the drop from the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = false, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData == null) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        if (!m_inventory.AddItem(item)) return false;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        else Object.Destroy(go);
        if (autoequip && m_inventory.ContainsItem(item)) EquipItem(item);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // triggerEquipEffects is ignored in this stub, unlike the game, which plays the item's
        // equip effects when it is true.
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) return true;
        // Armor types (chest, legs, helmet, shoulder) get no slot in this stub, though the game
        // equips them, and a two-handed weapon replaces only its own hand here, while the game
        // frees both hands for it.
        ItemDrop.ItemData worn = Slot(item.m_shared.m_itemType);
        if (!SetSlot(item.m_shared.m_itemType, item)) return false;
        if (worn != null) worn.m_equipped = false;
        item.m_equipped = true;
        SetupVisEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || Slot(item.m_shared.m_itemType) != item) return;
        SetSlot(item.m_shared.m_itemType, null);
        item.m_equipped = false;
        SetupVisEquipment();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && Slot(item.m_shared.m_itemType) == item;
    }

    private ItemDrop.ItemData Slot(ItemDrop.ItemData.ItemType type)
    {
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                return m_rightItem;
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                return m_leftItem;
            case ItemDrop.ItemData.ItemType.Utility: return m_utilityItem;
            default: return null;
        }
    }

    // False for items that have no slot (materials, food ...).
    private bool SetSlot(ItemDrop.ItemData.ItemType type, ItemDrop.ItemData item)
    {
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                m_rightItem = item; return true;
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                m_leftItem = item; return true;
            case ItemDrop.ItemData.ItemType.Utility: m_utilityItem = item; return true;
            default: return false;
        }
    }

    // The hands show what is held in them.
    private void SetupVisEquipment()
    {
        if (m_visEquipment == null) return;
        m_visEquipment.SetRightItem(PrefabName(m_rightItem));
        m_visEquipment.SetLeftItem(PrefabName(m_leftItem));
    }

    private static string PrefabName(ItemDrop.ItemData item)
    {
        return item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
    }
}

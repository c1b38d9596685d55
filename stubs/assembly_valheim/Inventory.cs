// Stand-in for Valheim's Inventory: a grid of items that adds, stacks, finds room and removes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    private readonly string m_name;
    private int m_width;
    private int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// The background sprite is ignored in this stub, unlike the game's Inventory, which keeps it
    /// for the inventory window to draw.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName()
    {
        return m_name;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    // Items outside a smaller grid stay in the list, as the game leaves them.
    internal void Resize(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        }
        return null;
    }

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name) count += item.m_stack;
        }
        return count;
    }

    public bool HaveEmptySlot()
    {
        return m_inventory.Count < m_width * m_height;
    }

    // Room in the free stacks plus whole empty slots.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        if (stack <= 0) stack = item.m_stack;
        int room = (m_width * m_height - m_inventory.Count) * Math.Max(1, item.m_shared.m_maxStackSize);
        if (item.m_shared.m_maxStackSize > 1) room += FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel);
        return room >= stack;
    }

    // Fills free stacks of the same item first, then puts the rest in the first empty slot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        if (item.m_shared.m_maxStackSize > 1)
        {
            while (item.m_stack > 0)
            {
                ItemDrop.ItemData free = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (free == null || free == item) break;
                int n = Math.Min(free.m_shared.m_maxStackSize - free.m_stack, item.m_stack);
                free.m_stack += n;
                item.m_stack -= n;
            }
            if (item.m_stack <= 0) return true;
        }
        Vector2i slot = FindEmptySlot(TopFirst(item));
        if (slot.x < 0) return false;
        item.m_gridPos = slot;
        // Unlike the game's Inventory, which runs its change callback after an item is added or
        // removed, this stub tells no listener, so code that waits for that notice never hears of
        // changes made here.
        m_inventory.Add(item);
        return true;
    }

    // Into a given slot: an empty one, or a stack of the same item with room for all of it.
    public bool AddItem(ItemDrop.ItemData item, int x, int y)
    {
        if (item == null || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            item.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(item);
        }
        else if (there != item && there.m_shared.m_name == item.m_shared.m_name && there.m_quality == item.m_quality
            && there.m_stack + item.m_stack <= there.m_shared.m_maxStackSize)
        {
            there.m_stack += item.m_stack;
        }
        else
        {
            return false;
        }
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        return m_inventory.Remove(item);
    }

    // Takes amount of the named item from its stacks; emptied stacks leave the inventory.
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory))
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name) continue;
            int n = Math.Min(item.m_stack, amount);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
    }

    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_worldLevel == worldLevel
                && item.m_stack < item.m_shared.m_maxStackSize)
                return item;
        }
        return null;
    }

    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int space = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_worldLevel == worldLevel && item.m_stack < item.m_shared.m_maxStackSize)
                space += item.m_shared.m_maxStackSize - item.m_stack;
        }
        return space;
    }

    // Rows are scanned from the top; without topFirst the top row (the hotbar) comes last. (-1, -1) when full.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
        {
            int y = topFirst ? row : (row + 1) % m_height;
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
            }
        }
        return new Vector2i(-1, -1);
    }

    // Hand-held gear goes to the top rows, near the hotbar.
    private bool TopFirst(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                return true;
            default:
                return false;
        }
    }
}

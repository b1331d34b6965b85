// Stand-in for the game's Inventory: stacks of items in a width x height grid, one stack a slot.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    public string m_name;

    /// <summary>The grid's size; changing either resizes the grid (stacks beyond a smaller grid are kept
    /// and leave no empty slot).</summary>
    public int m_width;
    public int m_height;

    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>Called after items are added or removed (a container saves itself with it).</summary>
    public Action m_onChanged;

    public Inventory(string name, int width, int height)
    {
        m_name = name;
        m_width = width;
        m_height = height;
    }

    /// <summary>Adds that many of the item prefab, filling stacks of the same item first; returns the
    /// last stack it went into, or null when none fitted.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0)
        {
            return null;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_durability = item.GetMaxDurability();
        item.m_equipped = false;
        return Put(item);
    }

    /// <summary>Adds the item: onto stacks of the same item (name and quality), then into empty
    /// slots, the item itself taking the last new slot. What does not fit stays in the item's
    /// m_stack. False when nothing fitted.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        return item != null && Put(item) != null;
    }

    private ItemDrop.ItemData Put(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        int max = MaxStack(item);
        ItemDrop.ItemData last = null;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (left <= 0)
            {
                break;
            }
            if (stack != item && SameItem(stack, item) && stack.m_stack < max)
            {
                int moved = Math.Min(left, max - stack.m_stack);
                stack.m_stack += moved;
                left -= moved;
                last = stack;
            }
        }
        bool placedItself = false;
        while (left > 0 && GetEmptySlots() > 0)
        {
            int moved = Math.Min(left, max);
            ItemDrop.ItemData stack;
            if (moved == left)
            {
                // The item itself takes the last new slot, as the game keeps the object it is given.
                stack = item;
                placedItself = true;
            }
            else
            {
                stack = item.Clone();
            }
            stack.m_stack = moved;
            stack.m_equipped = false;
            m_inventory.Add(stack);
            left -= moved;
            last = stack;
        }
        if (!placedItself)
        {
            item.m_stack = left;
        }
        if (last != null)
        {
            m_onChanged?.Invoke();
        }
        return last;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null)
        {
            return false;
        }
        int amount = stack < 0 ? item.m_stack : stack;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * MaxStack(item) >= amount;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        m_onChanged?.Invoke();
        return true;
    }

    /// <summary>Takes that many off the item's own stack (the stack goes when it reaches 0).</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        m_onChanged?.Invoke();
        return true;
    }

    public int CountItems(string name, int quality = -1)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality))
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public int GetEmptySlots()
    {
        return Math.Max(0, m_width * m_height - m_inventory.Count);
    }

    /// <summary>Room left on the stacks of that item already held.</summary>
    public int FindFreeStackSpace(string name, int worldLevel)
    {
        int free = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_worldLevel == worldLevel)
            {
                free += Math.Max(0, MaxStack(item) - item.m_stack);
            }
        }
        return free;
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    public int NrOfItems()
    {
        return m_inventory.Count;
    }

    private static int MaxStack(ItemDrop.ItemData item)
    {
        return Math.Max(1, item.m_shared.m_maxStackSize);
    }

    private static bool SameItem(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;
    }
}

// Stand-in for the game's Inventory (a grid of item stacks): only what the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A grid of width × height slots; each slot holds one stack of one item.</summary>
public partial class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>Raised after every change of the contents.</summary>
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetHeight() => m_height;

    public string GetName() => m_name;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int NrOfItems() => m_inventory.Count;

    public int GetEmptySlots() => Mathf.Max(0, m_width * m_height - m_inventory.Count);

    public bool HaveEmptySlot() => GetEmptySlots() > 0;

    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name) > 0;

    public bool ContainsItem(ItemDrop.ItemData item) => item != null && m_inventory.Contains(item);

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y)
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>The first free slot, row by row; (-1, -1) when the grid is full.</summary>
    public Vector2i FindEmptySlot(bool topFirst = true)
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    return new Vector2i(x, y);
                }
            }
        }
        return new Vector2i(-1, -1);
    }

    private static bool SameKind(ItemDrop.ItemData a, string name, int quality)
    {
        return a.m_shared.m_name == name && (quality < 0 || a.m_quality == quality);
    }

    /// <summary>Free room in the stacks of this item that are not full yet.</summary>
    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int room = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_stack < item.m_shared.m_maxStackSize)
            {
                room += item.m_shared.m_maxStackSize - item.m_stack;
            }
        }
        return room;
    }

    private ItemDrop.ItemData FindFreeStackItem(string name, int quality)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (SameKind(item, name, quality) && item.m_stack < item.m_shared.m_maxStackSize)
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>Whether the whole stack fits: into free room of stacks of the same kind and quality, then into empty slots.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null)
        {
            return false;
        }
        if (stack <= 0)
        {
            stack = item.m_stack;
        }
        int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = 0;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (SameKind(other, item.m_shared.m_name, item.m_quality) && other.m_stack < maxStack)
            {
                room += maxStack - other.m_stack;
            }
        }
        room += GetEmptySlots() * maxStack;
        return room >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    /// <summary>Adds a stack: it fills stacks of the same kind and quality first, the rest goes into empty slots.
    /// False (and nothing added) when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item, item.m_stack))
        {
            return false;
        }
        int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int left = item.m_stack;
        while (left > 0)
        {
            ItemDrop.ItemData stack = FindFreeStackItem(item.m_shared.m_name, item.m_quality);
            if (stack == null || stack == item)
            {
                break;
            }
            int put = Mathf.Min(left, maxStack - stack.m_stack);
            stack.m_stack += put;
            left -= put;
        }
        while (left > 0)
        {
            Vector2i slot = FindEmptySlot();
            if (slot.x < 0)
            {
                break;
            }
            ItemDrop.ItemData added = left == item.m_stack && !m_inventory.Contains(item) ? item : item.Clone();
            added.m_stack = Mathf.Min(left, maxStack);
            added.m_gridPos = slot;
            m_inventory.Add(added);
            left -= added.m_stack;
        }
        Changed();
        return true;
    }

    /// <summary>Puts a stack at a given slot; if the slot holds the same kind, the stacks merge up to the maximum.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || x < 0 || y < 0 || x >= m_width || y >= m_height)
        {
            return false;
        }
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null)
        {
            if (!SameKind(there, item.m_shared.m_name, item.m_quality))
            {
                return false;
            }
            int put = Mathf.Min(amount, there.m_shared.m_maxStackSize - there.m_stack);
            if (put <= 0)
            {
                return false;
            }
            there.m_stack += put;
        }
        else
        {
            ItemDrop.ItemData added = item.Clone();
            added.m_stack = Mathf.Min(amount, Mathf.Max(1, item.m_shared.m_maxStackSize));
            added.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(added);
        }
        Changed();
        return true;
    }

    /// <summary>Adds an amount of a registered item by prefab name; returns the stack it ended in, null when it
    /// does not fit or the item is unknown.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool pickedUp = false, bool isWorldLevelBased = false)
    {
        return AddItem(name, stack, quality, variant, crafterID, crafterName, new Vector2i(-1, -1), pickedUp);
    }

    /// <summary>As above, at a given slot; (-1, -1) lets the inventory pick the slots.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool pickedUp = false)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        item.m_durability = item.GetMaxDurability(quality);
        item.m_stack = Mathf.Max(1, stack);
        if (position.x >= 0 && position.y >= 0)
        {
            return AddItem(item, item.m_stack, position.x, position.y) ? GetItemAt(position.x, position.y) : null;
        }
        int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
        if (item.m_stack > maxStack)
        {
            // More than one stack: every stack must fit.
            if (!CanAddItem(item, item.m_stack))
            {
                return null;
            }
            return AddInStacks(item);
        }
        if (!AddItem(item))
        {
            return null;
        }
        return FindLastAdded(item);
    }

    private ItemDrop.ItemData FindLastAdded(ItemDrop.ItemData item)
    {
        if (m_inventory.Contains(item))
        {
            return item;
        }
        // The stack was merged into an existing one: that stack is the result.
        for (int i = m_inventory.Count - 1; i >= 0; i--)
        {
            if (SameKind(m_inventory[i], item.m_shared.m_name, item.m_quality))
            {
                return m_inventory[i];
            }
        }
        return null;
    }

    /// <summary>Adds an amount of the item the prefab holds.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = ObjectDB.instance && ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(prefab)) is GameObject known
            ? known : prefab;
        item.m_stack = Mathf.Max(1, amount);
        // A new item is whole: its durability is its maximum, not what the prefab's own data holds.
        item.m_durability = item.GetMaxDurability();
        if (!CanAddItem(item, item.m_stack))
        {
            return null;
        }
        return AddInStacks(item);
    }

    /// <summary>Adds the item split into stacks of its maximum size (the caller checked that they fit).</summary>
    private ItemDrop.ItemData AddInStacks(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
        ItemDrop.ItemData last = null;
        while (left > 0)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = Mathf.Min(left, maxStack);
            left -= part.m_stack;
            AddItem(part);
            last = FindLastAdded(part);
        }
        return last;
    }

    /// <summary>Removes the whole stack.</summary>
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    /// <summary>Takes an amount from this stack; the stack goes when it is empty.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        return RemoveItem(item, 1);
    }

    /// <summary>Takes an amount of an item by its shared name from all stacks, smallest stacks first; quality -1 = any.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        List<ItemDrop.ItemData> stacks = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (SameKind(item, name, itemQuality))
            {
                stacks.Add(item);
            }
        }
        stacks.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData item in stacks)
        {
            if (amount <= 0)
            {
                break;
            }
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0)
            {
                m_inventory.Remove(item);
            }
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    /// <summary>How many of an item (by shared name) the inventory holds; quality -1 = any.</summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (SameKind(item, name, quality))
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    /// <summary>The items a trader would buy: those with a value.</summary>
    public void GetValuableItems(List<ItemDrop.ItemData> items)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_value > 0)
            {
                items.Add(item);
            }
        }
    }

    public void Changed()
    {
        m_onChanged?.Invoke();
    }
}

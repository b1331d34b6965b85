// Stand-in for the game's Container: a chest's inventory, saved to its ZDO on every change and loaded back with it, and whether someone has it open.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class Container : MonoBehaviour
{
    private const string ItemsKey = "items";

    public string m_name = "Container";
    public int m_width = 5;
    public int m_height = 2;

    public ZNetView m_nview;

    [NonSerialized]
    public Inventory m_inventory;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_width, m_height);
        Load();
        m_inventory.m_onChanged = Save;
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    /// <summary>Whether someone has the chest open (kept in the ZDO; the host opens and closes it with SetInUse).</summary>
    public bool IsInUse()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_inUse, false);
    }

    public void SetInUse(bool inUse)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse);
        }
    }

    /// <summary>Writes the stacks to the ZDO: prefab|stack|quality|durability|worldLevel|crafterID|crafterName, ';' between stacks.</summary>
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        var entries = new List<string>();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (item.m_dropPrefab == null)
            {
                continue;
            }
            entries.Add(string.Join("|", item.m_dropPrefab.name, item.m_stack.ToString(CultureInfo.InvariantCulture),
                item.m_quality.ToString(CultureInfo.InvariantCulture), item.m_durability.ToString(CultureInfo.InvariantCulture),
                item.m_worldLevel.ToString(CultureInfo.InvariantCulture), item.m_crafterID.ToString(CultureInfo.InvariantCulture),
                Uri.EscapeDataString(item.m_crafterName ?? "")));
        }
        m_nview.GetZDO().Set(ItemsKey, string.Join(";", entries));
    }

    /// <summary>Reads the stacks back from the ZDO (a chest loaded again keeps what it held).</summary>
    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid() || ObjectDB.instance == null)
        {
            return;
        }
        m_inventory.m_inventory.Clear();
        foreach (string entry in m_nview.GetZDO().GetString(ItemsKey, "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] fields = entry.Split('|');
            GameObject prefab = ObjectDB.instance.GetItemPrefab(fields[0]);
            if (prefab == null || fields.Length < 7)
            {
                continue;
            }
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = int.Parse(fields[1], CultureInfo.InvariantCulture);
            item.m_quality = int.Parse(fields[2], CultureInfo.InvariantCulture);
            item.m_durability = float.Parse(fields[3], CultureInfo.InvariantCulture);
            item.m_worldLevel = int.Parse(fields[4], CultureInfo.InvariantCulture);
            item.m_crafterID = long.Parse(fields[5], CultureInfo.InvariantCulture);
            item.m_crafterName = Uri.UnescapeDataString(fields[6]);
            m_inventory.m_inventory.Add(item);
        }
    }
}

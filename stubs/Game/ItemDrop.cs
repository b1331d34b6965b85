// Stand-in for the game's ItemDrop: an item lying on the ground, its item data, and its stack kept in its ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    /// <summary>Every item lying in the world (added in Awake, removed in OnDestroy).</summary>
    public static List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    public ZNetView m_nview;

    /// <summary>The ZDO revision last read or written, so Load re-reads only what changed.</summary>
    [NonSerialized]
    public int m_loadedRevision = -1;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
        // The prefab's own reference points at the prefab; a clone's copy would point at itself.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null)
        {
            m_itemData.m_dropPrefab = prefab;
        }
        if (m_itemData.m_stack < 1)
        {
            m_itemData.m_stack = 1;
        }
        RestOnGround();
        if (m_nview != null && m_nview.IsValid())
        {
            if (m_nview.GetZDO().GetInt(ZDOVars.s_dataRevision, 0) > 0)
            {
                Load();
            }
            else
            {
                Save();
            }
        }
    }

    public void Start()
    {
        RestOnGround();
    }

    public void OnDestroy()
    {
        s_instances.Remove(this);
    }

    /// <summary>
    /// This stub sets the item at the ground height from ZoneSystem at once; the game leaves the
    /// drop to its rigidbody to fall and settle.
    /// </summary>
    private void RestOnGround()
    {
        if (ZoneSystem.instance != null)
        {
            Vector3 p = transform.position;
            p.y = ZoneSystem.instance.GetGroundHeight(p);
            transform.position = p;
        }
    }

    /// <summary>Writes the item's stack, quality, durability and crafter to the ZDO.</summary>
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
        zdo.Set(ZDOVars.s_durability, m_itemData.m_durability);
        zdo.Set(ZDOVars.s_crafterID, m_itemData.m_crafterID);
        zdo.Set(ZDOVars.s_crafterName, m_itemData.m_crafterName ?? "");
        m_loadedRevision = zdo.GetInt(ZDOVars.s_dataRevision, 0) + 1;
        zdo.Set(ZDOVars.s_dataRevision, m_loadedRevision);
    }

    /// <summary>Re-reads the item from the ZDO, only when the ZDO changed since it was last read or written.</summary>
    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        int revision = zdo.GetInt(ZDOVars.s_dataRevision, 0);
        if (revision == m_loadedRevision)
        {
            return;
        }
        m_loadedRevision = revision;
        m_itemData.m_stack = Math.Max(1, zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack));
        m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, m_itemData.m_quality);
        m_itemData.m_durability = zdo.GetFloat(ZDOVars.s_durability, m_itemData.m_durability);
        m_itemData.m_crafterID = zdo.GetLong(ZDOVars.s_crafterID, m_itemData.m_crafterID);
        m_itemData.m_crafterName = zdo.GetString(ZDOVars.s_crafterName, m_itemData.m_crafterName);
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Math.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    /// <summary>Only the owner of the drop may pick it up.</summary>
    public bool CanPickup()
    {
        // This stub has no short delay after spawning before auto pickup may take the item, as the
        // game has; only ownership is checked here.
        return m_nview == null || (m_nview.IsValid() && m_nview.IsOwner());
    }

    /// <summary>An item that is part of a built piece.</summary>
    public bool IsPiece()
    {
        return GetComponent<Piece>() != null;
    }

    public void RequestOwn()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            m_nview.ClaimOwnership();
        }
    }

    /// <summary>Spawns the item's drop prefab there with that stack, lying on the ground.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = item.m_dropPrefab != null ? item.m_dropPrefab : FindPrefab(item.m_shared.m_name);
        if (prefab == null)
        {
            return null;
        }
        ItemDrop drop = Instantiate(prefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_stack = Math.Max(1, amount);
        drop.m_itemData.m_equipped = false;
        drop.Save();
        return drop;
    }

    private static GameObject FindPrefab(string sharedName)
    {
        if (ObjectDB.instance == null)
        {
            return null;
        }
        foreach (GameObject prefab in ObjectDB.instance.m_items)
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData.m_shared.m_name == sharedName)
            {
                return prefab;
            }
        }
        return null;
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_cheated;
        public GameObject m_dropPrefab;

        /// <summary>A copy sharing the item's shared data, as the game's items do.</summary>
        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        public HitData.DamageTypes GetDamage()
        {
            // This stub returns the shared base damages as they are; the game's GetDamage also
            // raises them by the item's quality (damages per level) and by world level.
            return m_shared.m_damages;
        }

        public float GetMaxDurability()
        {
            // This stub gives the shared maximum for every quality; the game adds durability per
            // level for each quality above 1.
            return m_shared.m_maxDurability;
        }

        public bool IsWeapon()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.Bow:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Torch:
                    return true;
                default:
                    return false;
            }
        }

        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            TwoHandedWeaponLeft = 22,
            Trinket = 24,
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_toolTier;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public HitData.DamageTypes m_damages;
            public PieceTable m_buildPieces;
        }
    }
}

// Stand-in for the game's Humanoid: a character with an inventory, equipment slots and starting gear.
using System;
using UnityEngine;

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    [Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];

    [NonSerialized] public Inventory m_inventory;
    [NonSerialized] public ItemDrop.ItemData m_rightItem;
    [NonSerialized] public ItemDrop.ItemData m_leftItem;
    [NonSerialized] public ItemDrop.ItemData m_chestItem;
    [NonSerialized] public ItemDrop.ItemData m_legItem;
    [NonSerialized] public ItemDrop.ItemData m_helmetItem;
    [NonSerialized] public ItemDrop.ItemData m_shoulderItem;
    [NonSerialized] public ItemDrop.ItemData m_utilityItem;
    [NonSerialized] public ItemDrop.ItemData m_trinketItem;
    [NonSerialized] public ItemDrop.ItemData m_ammoItem;

    public override void Awake()
    {
        base.Awake();
        GetInventory();
    }

    /// <summary>A creature gets its starting gear each time it is made (players start empty).</summary>
    public virtual void Start()
    {
        if (!IsPlayer())
        {
            GiveDefaultItems();
        }
    }

    public Inventory GetInventory() => m_inventory ??= new Inventory("Inventory", 8, 4);

    /// <summary>The default items, one of each random list, one random set, and each random item by its chance; gear is equipped.</summary>
    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems)
        {
            GiveDefaultItem(prefab);
        }
        GiveDefaultItem(PickOne(m_randomWeapon));
        GiveDefaultItem(PickOne(m_randomArmor));
        GiveDefaultItem(PickOne(m_randomShield));
        if (m_randomSets.Length > 0)
        {
            foreach (GameObject prefab in m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)].m_items)
            {
                GiveDefaultItem(prefab);
            }
        }
        foreach (RandomItem item in m_randomItems)
        {
            if (item != null && UnityEngine.Random.value <= item.m_chance)
            {
                GiveDefaultItem(item.m_prefab);
            }
        }
    }

    public static GameObject PickOne(GameObject[] prefabs) =>
        prefabs.Length > 0 ? prefabs[UnityEngine.Random.Range(0, prefabs.Length)] : null;

    public void GiveDefaultItem(GameObject prefab)
    {
        if (prefab == null)
        {
            return;
        }
        ItemDrop.ItemData item = GetInventory().AddItem(prefab, 1);
        if (item != null)
        {
            EquipItem(item, false);
        }
    }

    /// <summary>Puts an item of the inventory into the slot its type goes in (what was there comes off); false for items not worn or held.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects)
    {
        // This stub ignores triggerEquipEffects, here and in UnequipItem. In the game, the flag
        // decides whether equip effects play.
        if (item == null || !GetInventory().ContainsItem(item))
        {
            return false;
        }
        if (IsItemEquiped(item))
        {
            return true;
        }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                Wear(ref m_rightItem, item);
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                Unequip(ref m_leftItem);
                Wear(ref m_rightItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                Unequip(ref m_rightItem);
                Wear(ref m_leftItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                Wear(ref m_leftItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                Wear(ref m_helmetItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                Wear(ref m_chestItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                Wear(ref m_legItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                Wear(ref m_shoulderItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                Wear(ref m_utilityItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                Wear(ref m_trinketItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                Wear(ref m_ammoItem, item);
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        return true;
    }

    /// <summary>Puts the item into the slot, taking off what was there.</summary>
    private static void Wear(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        Unequip(ref slot);
        slot = item;
    }

    public static void Unequip(ref ItemDrop.ItemData slot)
    {
        if (slot != null)
        {
            slot.m_equipped = false;
            slot = null;
        }
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects)
    {
        if (item == null)
        {
            return;
        }
        if (m_rightItem == item) Unequip(ref m_rightItem);
        if (m_leftItem == item) Unequip(ref m_leftItem);
        if (m_chestItem == item) Unequip(ref m_chestItem);
        if (m_legItem == item) Unequip(ref m_legItem);
        if (m_helmetItem == item) Unequip(ref m_helmetItem);
        if (m_shoulderItem == item) Unequip(ref m_shoulderItem);
        if (m_utilityItem == item) Unequip(ref m_utilityItem);
        if (m_trinketItem == item) Unequip(ref m_trinketItem);
        if (m_ammoItem == item) Unequip(ref m_ammoItem);
        item.m_equipped = false;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem
            || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem
            || item == m_ammoItem);

    /// <summary>
    /// Moves the drop's stack into the inventory, as much as fits; the drop is destroyed once all of it
    /// is taken, else it keeps the rest. False when nothing fits or the drop may not be picked up.
    /// </summary>
    public bool Pickup(GameObject go, bool autoEquip = true, bool animate = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !drop.CanPickup())
        {
            return false;
        }
        Inventory inventory = GetInventory();
        ItemDrop.ItemData item = drop.m_itemData;
        int room = inventory.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel)
            + inventory.GetEmptySlots() * item.m_shared.m_maxStackSize;
        int taken = Math.Min(room, item.m_stack);
        if (taken <= 0)
        {
            return false;
        }
        if (taken >= item.m_stack)
        {
            if (!inventory.AddItem(item))
            {
                return false;
            }
            ZNetScene.instance.Destroy(go);
        }
        else
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = taken;
            if (!inventory.AddItem(part))
            {
                return false;
            }
            drop.SetStack(item.m_stack - taken);
        }
        if (autoEquip && item.IsWeapon() && m_rightItem == null && m_leftItem == null && inventory.ContainsItem(item))
        {
            EquipItem(item, true);
        }
        if (animate && m_zanim != null)
        {
            m_zanim.SetTrigger("interact");
        }
        return true;
    }
}

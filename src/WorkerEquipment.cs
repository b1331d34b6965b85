/*
 * Gives a worker its role's tool for a round and puts its weapons back afterwards. EquipTool finds
 * the tool in the inventory or adds one, refills its durability, unequips held weapons into a
 * stash list and equips the tool. ReleaseTool unequips the tool and opens a five-second window in
 * which Update keeps retrying to re-equip the stash. Discard removes the tool from the inventory.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DvergrWorkers
{
    /// <summary>
    /// Equips the role's own tool the way Valheim equips one: as a right-hand item through EquipItem,
    /// so it holds, swings and plays its swing sound.
    /// </summary>
    internal sealed class WorkerEquipment
    {
        private readonly Humanoid _humanoid;
        private readonly string _toolPrefab;

        /// <summary>
        /// Null until EquipTool finds or adds the tool, and again after Discard.
        /// </summary>
        public ItemDrop.ItemData Tool { get; private set; }

        /// <summary>Tier of the role's tool, whether it is in hand or ready to pick up.</summary>
        public int ToolTier
        {
            // Falls back to the prefab's tier when no tool is held, and to 0 when the prefab is
            // empty or unknown.
            get
            {
                if (Tool != null)
                {
                    return Tool.m_shared.m_toolTier;
                }
                GameObject prefab = string.IsNullOrEmpty(_toolPrefab) ? null : ObjectDB.instance.GetItemPrefab(_toolPrefab);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                return drop != null ? drop.m_itemData.m_shared.m_toolTier : 0;
            }
        }

        /// <summary>
        /// Weapons, the utility item and crossbows count as held weapons: they are put away while
        /// the tool is in hand and equipped again afterwards.
        /// </summary>
        public static bool IsHeldWeapon(Humanoid humanoid, ItemDrop.ItemData item)
        {
            // Crossbows are recognised by a case-insensitive name match.
            return item.IsWeapon() || item == humanoid.m_utilityItem || item.m_shared.m_name.ToLowerInvariant().Contains("crossbow");
        }

        /// <summary>
        /// Items EquipTool unequipped, waiting to be re-equipped.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _stashed = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Time.time at which restoring gives up; 0 means no restore is pending.
        /// </summary>
        private float _restoreUntil;

        public WorkerEquipment(Humanoid humanoid, string toolPrefab)
        {
            _humanoid = humanoid;
            _toolPrefab = toolPrefab;
        }

        /// <summary>Equips the role's tool, stashing held weapons out of the way while the worker works.</summary>
        public void EquipTool()
        {
            // Roles with no tool prefab equip nothing and stash nothing.
            if (string.IsNullOrEmpty(_toolPrefab))
            {
                return;
            }
            Inventory inventory = _humanoid.GetInventory();
            Tool = FindTool(inventory);
            if (Tool == null)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(_toolPrefab);
                if (prefab == null)
                {
                    DvergrWorkersPlugin.Log.LogError("Tool prefab not found: " + _toolPrefab);
                    return;
                }
                // When the tool is missing, one is added and then looked up again to get the
                // inventory's own item.
                inventory.AddItem(prefab, 1);
                Tool = FindTool(inventory);
            }
            if (Tool == null)
            {
                return;
            }
            // Durability is refilled on every equip.
            Tool.m_durability = Tool.GetMaxDurability();
            // A new equip cancels any restore still in progress; what it has not put back yet stays
            // stashed and is restored with the rest.
            _restoreUntil = 0f;
            ItemDrop.ItemData[] slots =
            {
                _humanoid.m_leftItem,
                _humanoid.m_rightItem,
                _humanoid.m_chestItem,
                _humanoid.m_legItem,
                _humanoid.m_helmetItem,
                _humanoid.m_shoulderItem,
                _humanoid.m_utilityItem,
                _humanoid.m_trinketItem,
                _humanoid.m_ammoItem
            };
            List<string> diag = new List<string>();
            foreach (ItemDrop.ItemData slot in slots)
            {
                if (slot == null)
                {
                    continue;
                }
                diag.Add(slot.m_shared.m_name + "(" + slot.m_shared.m_itemType + ")");
                // Only held weapons are stashed, each only once, even across repeated EquipTool
                // calls.
                if (IsHeldWeapon(_humanoid, slot) && !_stashed.Contains(slot))
                {
                    _stashed.Add(slot);
                }
            }
            DvergrWorkersPlugin.Log.LogInfo("Equipped slots: " + string.Join(", ", diag.ToArray()));
            // Every stashed item is unequipped before the tool goes into hand.
            foreach (ItemDrop.ItemData item in _stashed)
            {
                _humanoid.UnequipItem(item, false);
            }
            bool equipped = _humanoid.EquipItem(Tool, false);
            DvergrWorkersPlugin.Log.LogInfo("Equipped " + _toolPrefab + ": " + equipped + ", stashed " + _stashed.Count + " item(s)");
        }

        /// <summary>
        /// Tries the restore at once; Update retries until five seconds have passed.
        /// </summary>
        public void ReleaseTool()
        {
            if (Tool == null)
            {
                return;
            }
            _humanoid.UnequipItem(Tool, false);
            _restoreUntil = Time.time + 5f;
            Restore();
        }

        public void Update()
        {
            if (_restoreUntil > 0f)
            {
                Restore();
            }
        }

        public void Discard()
        {
            if (Tool != null)
            {
                _humanoid.GetInventory().RemoveItem(Tool);
                Tool = null;
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip items. Items no longer in the inventory are
        /// dropped from the stash. Broken items get full durability so they can be equipped.
        /// </summary>
        private void Restore()
        {
            for (int i = _stashed.Count - 1; i >= 0; i--)
            {
                ItemDrop.ItemData item = _stashed[i];
                if (!_humanoid.GetInventory().ContainsItem(item))
                {
                    _stashed.RemoveAt(i);
                    continue;
                }
                if (item.m_shared.m_useDurability && item.m_durability <= 0f)
                {
                    item.m_durability = item.GetMaxDurability();
                }
                if (_humanoid.EquipItem(item, false))
                {
                    _stashed.RemoveAt(i);
                }
            }
            // Once all items are back or time runs out, the stash is cleared; anything still
            // unequipped at that point stays unequipped.
            if (_stashed.Count == 0 || Time.time > _restoreUntil)
            {
                DvergrWorkersPlugin.Log.LogInfo(_stashed.Count == 0
                    ? "Restored stashed equipment"
                    : "Failed to restore " + _stashed.Count + " item(s), e.g. " + _stashed[0].m_shared.m_name);
                _stashed.Clear();
                _restoreUntil = 0f;
            }
        }

        /// <summary>
        /// Returns the first inventory item whose drop prefab name matches the role's tool prefab.
        /// </summary>
        private ItemDrop.ItemData FindTool(Inventory inventory)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item.m_dropPrefab != null && item.m_dropPrefab.name == _toolPrefab)
                {
                    return item;
                }
            }
            return null;
        }
    }
}

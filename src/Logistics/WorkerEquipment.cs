using System.Collections.Generic;
using UnityEngine;

namespace DvergrWorkers.Logistics;

/// <summary>
/// The worker's work tool: held while working, stowed when the work stops. While the tool is held, other hand
/// weapons are unequipped into a stash; after release they are equipped again for a few seconds until all are back.
///
/// The tool is found in the inventory by its prefab name, or added once from the prefab when missing.
/// </summary>
internal sealed class WorkerEquipment
{
	private readonly Humanoid _humanoid;

	private readonly string _toolPrefab;

	private readonly List<ItemDrop.ItemData> _stashed = new List<ItemDrop.ItemData>();

	private float _restoreUntil;

	private bool _holding;

	public ItemDrop.ItemData Tool { get; private set; }

	public WorkerEquipment(Humanoid humanoid, string toolPrefab)
	{
		_humanoid = humanoid;
		_toolPrefab = toolPrefab;
	}

	/// <summary>
	/// The work tool's tier: the held copy's when there is one, otherwise the prefab's; 0 without a prefab.
	/// </summary>
	public int ToolTier
	{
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

	/// <summary>A weapon, the item in the utility slot, or anything named like a crossbow.</summary>
	public static bool IsHeldWeapon(Humanoid humanoid, ItemDrop.ItemData item)
	{
		return item.IsWeapon() || item == humanoid.m_utilityItem || item.m_shared.m_name.IndexOf("crossbow", System.StringComparison.InvariantCultureIgnoreCase) >= 0;
	}

	public void EquipTool()
	{
		// Without a tool prefab the worker still stashes its weapons and counts as holding, so it
		// works unarmed.
		if (string.IsNullOrEmpty(_toolPrefab))
		{
			_restoreUntil = 0f;
			StashOtherWeapons();
			_holding = true;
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
			inventory.AddItem(prefab, 1);
			Tool = FindTool(inventory);
		}
		if (Tool == null)
		{
			return;
		}
		// Already holding the equipped tool: only stash again, skipping durability refill and
		// logging.
		if (_holding && _humanoid.IsItemEquiped(Tool))
		{
			StashOtherWeapons();
			return;
		}
		// The tool is refilled to full durability every time it is taken up.
		Tool.m_durability = Tool.GetMaxDurability();
		// Cancels any pending restore window so stashed items are not re-equipped while working.
		_restoreUntil = 0f;
		ItemDrop.ItemData[] slots = new ItemDrop.ItemData[]
		{
			_humanoid.m_leftItem, _humanoid.m_rightItem, _humanoid.m_chestItem, _humanoid.m_legItem, _humanoid.m_helmetItem, _humanoid.m_shoulderItem, _humanoid.m_utilityItem, _humanoid.m_trinketItem, _humanoid.m_ammoItem
		};
		List<string> worn = new List<string>();
		foreach (ItemDrop.ItemData item in slots)
		{
			if (item != null)
			{
				worn.Add(item.m_shared.m_name + "(" + item.m_shared.m_itemType.ToString() + ")");
				// All slots are scanned, but only held weapons are stashed; armour is only logged.
				if (IsHeldWeapon(_humanoid, item) && !_stashed.Contains(item))
				{
					_stashed.Add(item);
				}
			}
		}
		DvergrWorkersPlugin.Log.LogInfo("Equipped slots: " + string.Join(", ", worn));
		foreach (ItemDrop.ItemData item in _stashed)
		{
			_humanoid.UnequipItem(item, false);
		}
		bool ok = _humanoid.EquipItem(Tool, false);
		_holding = true;
		DvergrWorkersPlugin.Log.LogInfo("Equipped " + _toolPrefab + ": " + ok.ToString() + ", stashed " + _stashed.Count.ToString() + " item(s)");
	}

	public void ReleaseTool()
	{
		if (!_holding)
		{
			return;
		}
		_holding = false;
		_humanoid.UnequipItem(Tool, false);
		_restoreUntil = Time.time + 5f;
		Restore();
	}

	public void Update(bool resting)
	{
		if (_holding)
		{
			// Something may have unequipped the tool, so it is re-equipped and other weapons
			// stashed again every frame while holding.
			if (Tool != null && !_humanoid.IsItemEquiped(Tool))
			{
				_humanoid.EquipItem(Tool, false);
			}
			StashOtherWeapons();
		}
		else if (_restoreUntil > 0f && !resting)
		{
			Restore();
		}
	}

	private void StashOtherWeapons()
	{
		ItemDrop.ItemData[] slots = new ItemDrop.ItemData[]
		{
			_humanoid.m_rightItem, _humanoid.m_leftItem, _humanoid.m_utilityItem
		};
		foreach (ItemDrop.ItemData item in slots)
		{
			if (item != null && item != Tool && IsHeldWeapon(_humanoid, item))
			{
				if (!_stashed.Contains(item))
				{
					_stashed.Add(item);
				}
				_humanoid.UnequipItem(item, false);
			}
		}
	}

	/// <summary>
	/// Removes the tool from the inventory and forgets it; the next EquipTool finds or adds a fresh one.
	/// </summary>
	public void Discard()
	{
		_holding = false;
		if (Tool != null)
		{
			_humanoid.GetInventory().RemoveItem(Tool);
			Tool = null;
		}
	}

	private void Restore()
	{
		// Iterates backwards so RemoveAt does not skip entries.
		for (int i = _stashed.Count - 1; i >= 0; i--)
		{
			ItemDrop.ItemData item = _stashed[i];
			if (!_humanoid.GetInventory().ContainsItem(item))
			{
				_stashed.RemoveAt(i);
				continue;
			}
			// Broken items are refilled so equipping them can succeed.
			if (item.m_shared.m_useDurability && item.m_durability <= 0f)
			{
				item.m_durability = item.GetMaxDurability();
			}
			if (_humanoid.EquipItem(item, false))
			{
				_stashed.RemoveAt(i);
			}
		}
		// Once all are back or the window has passed, the stash is cleared; anything still
		// unequipped stays in the inventory unequipped.
		if (_stashed.Count == 0 || Time.time > _restoreUntil)
		{
			DvergrWorkersPlugin.Log.LogInfo((_stashed.Count == 0) ? "Restored stashed equipment" : ("Failed to restore " + _stashed.Count + " item(s), e.g. " + _stashed[0].m_shared.m_name));
			_stashed.Clear();
			_restoreUntil = 0f;
		}
	}

	private ItemDrop.ItemData FindTool(Inventory inventory)
	{
		foreach (ItemDrop.ItemData item in inventory.GetAllItems())
		{
			// Matched by drop prefab name; the first match wins.
			if (item.m_dropPrefab != null && item.m_dropPrefab.name == _toolPrefab)
			{
				return item;
			}
		}
		return null;
	}
}

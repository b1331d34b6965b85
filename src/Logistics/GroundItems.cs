using System;
using System.Collections.Generic;
using DvergrWorkers.Movement;
using UnityEngine;

namespace DvergrWorkers.Logistics;

/// <summary>Loose items lying on the ground that workers can collect.</summary>
internal static class GroundItems
{
	private const float SearchSlack = 6f;

	/// <summary>
	/// Every loose item anywhere that matches the filter; no radius, pieces excluded.
	/// </summary>
	public static IEnumerable<ItemDrop> Loose(Func<ItemDrop.ItemData, bool> match)
	{
		// Scans every drop instance, so cost grows with all loose items in the world.
		foreach (ItemDrop drop in ItemDrop.s_instances)
		{
			if (drop != null && drop.m_itemData != null && !drop.IsPiece() && match(drop.m_itemData))
			{
				yield return drop;
			}
		}
	}

	public static IEnumerable<ItemDrop> Near(GameObject piece, string sharedName)
	{
		float radius = WorkerConfig.GroundPickupRadius.Value;
		// A radius of zero or less turns ground pickup off.
		if (radius <= 0f)
		{
			yield break;
		}
		if (piece == null)
		{
			yield break;
		}
		Vector3 centre = piece.transform.position;
		// Cheap squared-distance prefilter around the piece origin; the 6 m slack keeps items near
		// the edge of a large piece. Radius 4 gives 100, which is 10 m.
		float coarse = (radius + SearchSlack) * (radius + SearchSlack);
		foreach (ItemDrop drop in ItemDrop.s_instances)
		{
			if (drop == null || (drop.transform.position - centre).sqrMagnitude > coarse)
			{
				continue;
			}
			if (drop.m_itemData == null || drop.m_itemData.m_shared.m_name != sharedName || drop.IsPiece())
			{
				continue;
			}
			Vector3 point = drop.transform.position;
			Vector3 closest = WorkerNavigator.ClosestPointOnColliders(piece, point);
			// The exact test measures to the piece's colliders, not its origin.
			if (Vector3.Distance(point, closest) <= radius)
			{
				yield return drop;
			}
		}
	}

	public static int CountNear(GameObject piece, string sharedName)
	{
		int count = 0;
		foreach (ItemDrop drop in Near(piece, sharedName))
		{
			// Sums stack sizes, not the number of drops.
			count += drop.m_itemData.m_stack;
		}
		return count;
	}

	public static ItemDrop FirstNear(GameObject piece, string sharedName)
	{
		foreach (ItemDrop drop in Near(piece, sharedName))
		{
			return drop;
		}
		return null;
	}

	/// <summary>
	/// Moves what fits from the drop into the worker and returns how much moved. The whole stack is picked up;
	/// a partial take splits the stack and leaves the rest on the ground.
	/// </summary>
	public static int Take(Humanoid worker, ItemDrop drop, int wanted = int.MaxValue)
	{
		drop.RequestOwn();
		ZNetView nview = drop.GetComponent<ZNetView>();
		if (nview == null || !nview.IsValid() || !drop.CanPickup())
		{
			return 0;
		}
		drop.Load();
		Inventory inventory = worker.GetInventory();
		ItemDrop.ItemData data = drop.m_itemData;
		int available = data.m_stack;
		// Room in existing stacks plus whole empty slots: 30 free in partial stacks and 2 empty
		// slots at max stack 50 gives 130.
		int space = inventory.FindFreeStackSpace(data.m_shared.m_name, data.m_worldLevel) + inventory.GetEmptySlots() * data.m_shared.m_maxStackSize;
		int moved = Math.Min(Math.Min(wanted, available), space);
		if (moved <= 0)
		{
			return 0;
		}
		if (moved >= available)
		{
			if (!worker.Pickup(drop.gameObject, autoEquip: false, animate: false))
			{
				return 0;
			}
			return available;
		}
		// The split copy is added before the drop is shrunk, so a failed add leaves the ground
		// stack untouched.
		ItemDrop.ItemData part = data.Clone();
		part.m_stack = moved;
		if (!inventory.AddItem(part))
		{
			return 0;
		}
		drop.SetStack(available - moved);
		return moved;
	}
}

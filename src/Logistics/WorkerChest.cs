using System.Collections.Generic;
using UnityEngine;

namespace DvergrWorkers.Logistics;

/// <summary>
/// The logistics chest pieces register themselves here on Awake; workers query this registry to find them.
/// </summary>
public class WorkerChest : MonoBehaviour
{
	private static readonly List<WorkerChest> Instances = new();
	public string KindName;
	private ZNetView _nview;
	/// <summary>
	/// Any KindName other than "Input", including null, counts as Output.
	/// </summary>
	public ChestKind Kind => KindName == "Input" ? ChestKind.Input : ChestKind.Output;
	public Container Container { get; private set; }

	private void Awake()
	{
		_nview = GetComponent<ZNetView>();
		Container = GetComponent<Container>();
		// Only pieces with a ZDO are registered; OnDestroy removes unconditionally, which is
		// harmless for unregistered ones.
		if (_nview != null && _nview.GetZDO() != null)
		{
			Instances.Add(this);
		}
	}

	private void OnDestroy()
	{
		Instances.Remove(this);
	}

	public bool IsUsable => _nview != null && _nview.IsValid() && Container != null && Container.GetInventory() != null;

	/// <summary>
	/// Chests of the given kind close enough to the worker's home, nearest to the worker first.
	/// </summary>
	public static List<WorkerChest> Find(ChestKind kind, Vector3 home, float radius, Vector3 from)
	{
		List<WorkerChest> result = new();
		foreach (WorkerChest chest in Instances)
		{
			// The radius is horizontal around home, but the sort uses full 3D distance from the
			// worker.
			if (chest.Kind == kind && chest.IsUsable && Utils.DistanceXZ(chest.transform.position, home) <= radius)
			{
				result.Add(chest);
			}
		}
		result.Sort((a, b) => Vector3.Distance(a.transform.position, from).CompareTo(Vector3.Distance(b.transform.position, from)));
		return result;
	}
}

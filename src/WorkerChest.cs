/*
 * Marks a container as a worker input or output chest and keeps a static list of such chests whose
 * network object had a ZDO at Awake, removing each on destroy. Find returns the usable chests of
 * one kind within a horizontal radius of a home, nearest to a given point first.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DvergrWorkers
{
    public class WorkerChest : MonoBehaviour
    {
        private static readonly List<WorkerChest> Instances = new List<WorkerChest>();

        /// <summary>
        /// Any text other than the name of ChestKind.Input makes the chest an output chest.
        /// </summary>
        public string KindName;

        private ZNetView _nview;

        public ChestKind Kind
        {
            get { return KindName == ChestKind.Input.ToString() ? ChestKind.Input : ChestKind.Output; }
        }

        public Container Container { get; private set; }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            Container = GetComponent<Container>();
            // Chests without a ZDO at Awake are never registered, so Find never returns them.
            if (_nview != null && _nview.GetZDO() != null)
            {
                Instances.Add(this);
            }
        }

        private void OnDestroy()
        {
            Instances.Remove(this);
        }

        /// <summary>
        /// Needs a valid network object and a container with an inventory.
        /// </summary>
        public bool IsUsable
        {
            get { return _nview != null && _nview.IsValid() && Container != null && Container.GetInventory() != null; }
        }

        /// <summary>
        /// Filters by XZ distance from home but sorts by 3D distance from `from`. It returns an
        /// empty list when no chest matches.
        /// </summary>
        public static List<WorkerChest> Find(ChestKind kind, Vector3 home, float radius, Vector3 from)
        {
            List<WorkerChest> found = new List<WorkerChest>();
            foreach (WorkerChest chest in Instances)
            {
                if (chest.Kind == kind && chest.IsUsable && Utils.DistanceXZ(chest.transform.position, home) <= radius)
                {
                    found.Add(chest);
                }
            }
            found.Sort((a, b) => Vector3.Distance(a.transform.position, from).CompareTo(Vector3.Distance(b.transform.position, from)));
            return found;
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace DvergrWorkers.Roles.Farmer
{
    /// <summary>
    /// Uniform grid over the occupied set, so the farmer answers "is this spot
    /// crowded" from the few cells around the point instead of walking every
    /// occupant in the world for every patch it weighs.
    /// </summary>
    internal sealed class OccupiedGrid
    {
        /// <summary>
        /// Cells are 4 m square. A point at x = 9.5 falls in cell 2, and one at x = -0.5 falls in
        /// cell -1.
        /// </summary>
        private const float Cell = 4f;
        private readonly Dictionary<long, List<Occupied>> _cells = new Dictionary<long, List<Occupied>>();
        private float _maxRadius;

        /// <summary>
        /// Packs the two cell indices into one key. For example, cell (2, -1) gives 2 * 1000003 - 1
        /// = 2000005.
        /// </summary>
        static long Key(int x, int z) => x * 1000003L + z;

        public void Clear()
        {
            // Lists are emptied but kept, so a refill reuses them. The widest radius resets too,
            // so the search reach shrinks back.
            foreach (var cell in _cells.Values) cell.Clear();
            _maxRadius = 0f;
        }

        public void Add(Occupied occupied)
        {
            var key = Key(Mathf.FloorToInt(occupied.Position.x / Cell),
                          Mathf.FloorToInt(occupied.Position.z / Cell));
            if (!_cells.TryGetValue(key, out var list)) _cells[key] = list = new List<Occupied>();
            list.Add(occupied);
            // Keeps the widest occupant seen since the last clear, so Crowds can widen its search
            // to reach it.
            _maxRadius = Mathf.Max(_maxRadius, occupied.Radius);
        }

        /// <summary>True if a crop point <paramref name="p"/> with footprint
        /// <paramref name="room"/> would overlap something occupied.</summary>
        public bool Crowds(Vector3 p, float room, float margin)
        {
            // The search must reach far enough to catch the widest occupant,
            // not just a crop-sized footprint.
            var reach = Mathf.CeilToInt((Mathf.Max(room, _maxRadius) + margin) / Cell);
            int gx = Mathf.FloorToInt(p.x / Cell), gz = Mathf.FloorToInt(p.z / Cell);
            // Reach example: room 0.5, widest radius 6 and margin 0.4 give ceil(6.4 / 4) = 2, so a
            // 5 x 5 block of cells is checked.
            for (int dx = -reach; dx <= reach; dx++)
                for (int dz = -reach; dz <= reach; dz++)
                    if (_cells.TryGetValue(Key(gx + dx, gz + dz), out var list))
                        foreach (var o in list)
                            if (Utils.DistanceXZ(o.Position, p) < Mathf.Max(room, o.Radius) + margin)
                                return true;
            return false;
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace DvergrWorkers.Movement
{
    /// <summary>
    /// Points a worker failed to reach, shared between all workers so that
    /// none of them keeps retrying a point another already gave up on.
    /// </summary>
    internal static class UnreachableSpots
    {
        // Grid cell size in metres.
        private const float Cell = 2f;

        // Seconds a point stays marked as unreachable.
        private const float Memory = 300f;

        /// <summary>
        /// Seconds a point must keep failing before it counts as unreachable.
        /// </summary>
        private const float Grace = 12f;

        /// <summary>
        /// Until maps a cell to the time its mark expires. Suspected maps a cell to the time of its
        /// last unconfirmed failure.
        /// </summary>
        private static readonly Dictionary<long, float> Until = new Dictionary<long, float>();
        private static readonly Dictionary<long, float> Suspected = new Dictionary<long, float>();

        private static long Key(Vector3 p)
        {
            // Height is ignored. E.g. x 3.1, z -4.9 gives cells 2 and -2, shared by every point
            // within that 2 m cell.
            long x = Mathf.RoundToInt(p.x / Cell);
            long z = Mathf.RoundToInt(p.z / Cell);
            // Keys stay distinct while z stays under about 500000 cells, roughly 1000 km.
            return x * 1000003L + z;
        }

        // Expired entries are cleared once the maps grow large.
        private const int PruneAbove = 512;
        private static readonly List<long> Expired = new List<long>();

        private static void Prune()
        {
            // Pruning waits until both maps together hold 512 entries.
            if (Until.Count + Suspected.Count < PruneAbove)
            {
                return;
            }

            float now = Time.time;
            Expired.Clear();
            foreach (KeyValuePair<long, float> pair in Until)
            {
                if (now >= pair.Value)
                {
                    Expired.Add(pair.Key);
                }
            }
            foreach (long key in Expired)
            {
                Until.Remove(key);
            }

            Expired.Clear();
            foreach (KeyValuePair<long, float> pair in Suspected)
            {
                // Suspicions older than Memory are dropped, matching the upper bound in Suspect.
                if (now - pair.Value >= Memory)
                {
                    Expired.Add(pair.Key);
                }
            }
            foreach (long key in Expired)
            {
                Suspected.Remove(key);
            }
        }

        /// <summary>
        /// Whether the point was suspected within the grace period.
        /// </summary>
        public static bool IsPending(Vector3 p)
        {
            return Suspected.TryGetValue(Key(p), out float when)
                && Time.time - when < Grace;
        }

        /// <summary>
        /// Marks the point as possibly unreachable. One failure is not trusted on
        /// its own (see Grace); the second one after the grace period means it.
        /// </summary>
        public static void Suspect(Vector3 p)
        {
            long key = Key(p);
            // Only a failure 12 to 300 s after the recorded one marks the point. An earlier or
            // later failure restarts the timer. E.g. failures at 0, 5 and 20 s restart at 5 s and
            // mark the point until 320 s.
            if (Suspected.TryGetValue(key, out float when) && Time.time - when >= Grace
                && Time.time - when < Memory)
            {
                Add(p);
                Suspected.Remove(key);
                return;
            }

            Prune();
            Suspected[key] = Time.time;
        }

        public static void Add(Vector3 p)
        {
            Prune();
            // An existing mark is overwritten, which extends its expiry.
            Until[Key(p)] = Time.time + Memory;
        }

        public static bool IsKnown(Vector3 p)
        {
            // Expired marks read as unknown even before pruning removes them.
            return Until.TryGetValue(Key(p), out float until) && Time.time < until;
        }
    }
}

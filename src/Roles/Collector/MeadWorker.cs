using System.Collections.Generic;
using DvergrWorkers.Core;
using UnityEngine;

namespace DvergrWorkers.Roles.Collector
{
    /// <summary>
    /// Brews mead: draws ferments from the fermenters, taps them when ready,
    /// carries the result to storage. Shares the collector's fetch and
    /// carry-home loop with the beekeeper; only the station, its yield and its
    /// release differ. The recipes come from the fermenter rather than being
    /// restated, so a future mead needs no worker change.
    /// </summary>
    public class MeadWorker : CollectorWorker<Fermenter>
    {
        private const float TapMargin = 0.8f;

        /// <summary>
        /// Shared by every mead worker. They are filled once, from the first fermenter found, and
        /// stay empty until a fermenter exists.
        /// </summary>
        static readonly HashSet<string> Bases = new HashSet<string>();
        static readonly HashSet<string> Meads = new HashSet<string>();

        internal override WorkerRole Role => WorkerRoles.Mead;
        protected override List<Fermenter> AllStations
        {
            get
            {
                var found = Scene.Fermenters.All;
                // If that fermenter lists no usable conversion, Bases stays empty and the load is
                // tried again on the next read.
                if (Bases.Count == 0 && found.Count > 0) Load(found[0]);
                return found;
            }
        }
        protected override string NoStationsNote => "$dw_status_no_fermenter";

        static void Load(Fermenter fermenter)
        {
            foreach (var conversion in fermenter.m_conversion)
            {
                if (conversion.m_from == null || conversion.m_to == null) continue;
                Bases.Add(conversion.m_from.m_itemData.m_shared.m_name);
                Meads.Add(conversion.m_to.m_itemData.m_shared.m_name);
            }
        }

        internal override bool WantsItem(string sharedName) => Bases.Contains(sharedName);
        protected override ZNetView ViewOf(Fermenter station) => station.m_nview;
        protected override bool IsProduct(ItemDrop.ItemData item) => Meads.Contains(item.m_shared.m_name);
        protected override bool IsInput(ItemDrop.ItemData item) => Bases.Contains(item.m_shared.m_name);
        static bool IsEmpty(Fermenter fermenter) => fermenter.GetContent() == 0;
        static bool IsCovered(Fermenter fermenter) => fermenter.m_hasRoof && !fermenter.m_exposed;
        /// <summary>
        /// A brew is ready only once its fermentation time exceeds the fermenter's duration.
        /// </summary>
        protected override bool HasOutput(Fermenter station) => !IsEmpty(station) && station.GetFermentationTime() > station.m_fermentationDuration;
        /// <summary>
        /// The margin on top of the tap delay lets the mead land before collecting starts.
        /// </summary>
        protected override float Release(Fermenter station) { station.m_nview.InvokeRPC("RPC_Tap"); return station.m_tapDelay + TapMargin; }
        protected override Vector3 OutputPoint(Fermenter station) => station.m_outputPoint != null ? station.m_outputPoint.position : station.transform.position;

        // A covered fermenter takes a base when it is empty, or when its brew
        // is ready and will be empty once tapped.
        protected override bool WillTakeInput(Fermenter station) =>
            (IsEmpty(station) || HasOutput(station)) && IsCovered(station);

        protected override bool Feed(Fermenter station, ItemDrop.ItemData input)
        {
            // Checked again here because the fermenter may have changed since the visit was
            // planned.
            if (!IsEmpty(station) || !IsCovered(station) ||
                input.m_dropPrefab == null || !station.IsItemAllowed(input)) return false;
            // The flag and hash are read before the item is removed from the carried inventory.
            var cheated = input.m_cheated;
            var hash = input.m_dropPrefab.name.GetStableHashCode();
            Logistics.Carried.RemoveItem(input, 1);
            station.m_nview.InvokeRPC("RPC_AddItem", hash, cheated);
            return true;
        }

        protected override string NothingToDoNote(List<Fermenter> stations)
        {
            var closed = false;
            var open = false;
            foreach (var station in stations)
            {
                // Only empty fermenters count here. A roofed empty one means the worker waits for
                // bases; only uncovered empties mean a roof is needed.
                if (!IsEmpty(station)) continue;
                if (IsCovered(station)) closed = true; else open = true;
            }
            if (closed) return Text.Of("$dw_status_waiting_for", "$dw_mead_bases");
            return open ? "$dw_status_fermenter_needs_roof" : null;
        }
    }
}

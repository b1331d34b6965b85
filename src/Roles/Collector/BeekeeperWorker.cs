/*
 * Binds the collector loop to beehives. A hive counts as having output while its honey level is
 * above zero, and an extract RPC on its network view releases that honey. The worker then picks up
 * matching products near the hive's spawn point, or near the hive itself when no spawn point is
 * set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DvergrWorkers.Roles.Collector
{
    /// <summary>
    /// Tends beehives: takes the honey, carries it to storage. The collector
    /// brain supplies routing, reservation and deposit.
    /// </summary>
    public class BeekeeperWorker : CollectorWorker<Beehive>
    {
        private const float ExtractWait = 0.8f;

        internal override Core.WorkerRole Role => Core.WorkerRoles.Beekeeper;
        protected override List<Beehive> AllStations => Core.Scene.Beehives.All;
        protected override string NoStationsNote => "$dw_status_no_beehive";
        protected override ZNetView ViewOf(Beehive station) => station.m_nview;
        protected override bool IsProduct(ItemDrop.ItemData item) => Core.WorkerRoles.Beekeeper.Produces.Contains(item.m_shared.m_name);
        protected override bool HasOutput(Beehive station) => station.GetHoneyLevel() > 0;
        /// <summary>
        /// The returned 0.8 seconds becomes the Work timer, so the first pickup waits that long
        /// after the extract.
        /// </summary>
        protected override float Release(Beehive station) { station.m_nview.InvokeRPC("RPC_Extract"); return ExtractWait; }
        protected override Vector3 OutputPoint(Beehive station) => station.m_spawnPoint != null ? station.m_spawnPoint.position : station.transform.position;
    }
}

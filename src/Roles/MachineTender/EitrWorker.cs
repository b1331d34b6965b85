/*
 * Adds a sap-gathering pass to the machine tender. It picks the nearest live extractor in the job
 * area that has sap and room for it in the carried inventory, walks next to it, extracts, and
 * picks up the matching items lying near its spawn point. Sap counts as surplus, and the machine
 * it tends is the eitr refinery. BeginGather resets the per-pass sets of tapped and unreachable
 * extractors and reports whether any candidate exists. Gather is then stepped with the frame time
 * through a Walk, Tap, Collect stage machine, and it returns false once no candidate is left.
 */
using System.Collections.Generic;
using System.Linq;
using DvergrWorkers.Core;
using DvergrWorkers.Movement;
using UnityEngine;

namespace DvergrWorkers.Roles.MachineTender
{
    /// <summary>
    /// Walks to the sap extractors in its job area, taps those holding sap and picks up what drops out.
    /// </summary>
    public class EitrWorker : MachineTenderWorker
    {
        /// <summary>
        /// Shared item name used by the surplus test, and as the drop name when an extractor has no
        /// spawn item set.
        /// </summary>
        private const string SapName = "$item_sap";
        /// <summary>
        /// Seconds between an extraction and the first pickup attempt.
        /// </summary>
        private const float TapWait = 0.8f;
        private const float CollectInterval = 0.3f;
        /// <summary>
        /// Pickup attempts allowed before an extractor is marked done. A successful pickup resets
        /// the count, so only a run of failures ends collecting early.
        /// </summary>
        private const int MaxCollectTries = 12;
        /// <summary>
        /// World-unit distance from the spawn point within which a matching drop counts as this
        /// extractor's output.
        /// </summary>
        private const float DropRadius = 3.5f;

        private enum TapStage
        {
            Walk,
            Tap,
            Collect,
        }

        /// <summary>
        /// Extractors finished in this pass, skipped by NextExtractor until BeginGather clears the
        /// set.
        /// </summary>
        private readonly HashSet<SapCollector> _tapped = new();
        /// <summary>
        /// Extractors with no reachable standing spot, or whose walk failed, in this pass.
        /// </summary>
        private readonly HashSet<SapCollector> _unreachableTaps = new();
        /// <summary>
        /// Current target. When it is null, the next Gather call chooses a new one.
        /// </summary>
        private SapCollector _extractor;
        private TapStage _stage;
        /// <summary>
        /// Countdown shared by the Tap and Collect stages, reduced by dt on each Gather call.
        /// </summary>
        private float _timer;
        private int _collectTries;

        internal override WorkerRole Role => WorkerRoles.Eitr;

        protected override string AllowedMachines => "eitrrefinery";

        protected override string NoMachinesNote => "$dw_status_no_eitr_refinery";

        protected override bool IsSurplus(ItemDrop.ItemData item) => item.m_shared.m_name == SapName;

        /// <summary>
        /// Only the current target is dropped here. The tapped and unreachable sets are kept until
        /// the next BeginGather.
        /// </summary>
        protected override void OnRoundEnded(bool finished)
        {
            base.OnRoundEnded(finished);
            _extractor = null;
        }

        private static ZNetView ViewOf(SapCollector extractor) => extractor.GetComponent<ZNetView>();

        private static string SpawnedName(SapCollector extractor)
        {
            return extractor.m_spawnItem != null ? extractor.m_spawnItem.m_itemData.m_shared.m_name : SapName;
        }

        /// <summary>The spawned drops lying near the extractor's spawn point.</summary>
        private static IEnumerable<ItemDrop> SapDropsNear(SapCollector extractor)
        {
            // Without a spawn point nothing is yielded, so HasSap then depends on the stored level
            // alone.
            if (extractor.m_spawnPoint == null)
            {
                yield break;
            }

            var name = SpawnedName(extractor);
            // Scans every loose item in the scene, so the cost grows with the number of drops
            // lying about.
            foreach (var drop in ItemDrop.s_instances)
            {
                if (drop != null && drop.m_itemData != null &&
                    drop.m_itemData.m_shared.m_name == name &&
                    Vector3.Distance(drop.transform.position, extractor.m_spawnPoint.position) < DropRadius)
                {
                    yield return drop;
                }
            }
        }

        /// <summary>
        /// Reads the stored level from the network object. It is 0 when the view is missing or
        /// invalid.
        /// </summary>
        private static int SapLevel(SapCollector extractor)
        {
            var view = ViewOf(extractor);
            return view != null && view.IsValid() ? view.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;
        }

        private static bool HasSap(SapCollector extractor)
        {
            if (SapLevel(extractor) > 0)
            {
                return true;
            }

            // Drops still lying near the spawn point also count, so an extractor emptied earlier
            // but not cleared is still visited.
            return SapDropsNear(extractor).Any();
        }

        /// <summary>
        /// Filters by live view, job area, this pass's sets, sap and carry room, then keeps the
        /// nearest by straight-line distance. Because the test is strict less-than, the first one
        /// enumerated wins a tie.
        /// </summary>
        private SapCollector NextExtractor()
        {
            SapCollector best = null;
            var bestDistance = float.MaxValue;
            foreach (var extractor in Scene.SapCollectors.All)
            {
                var view = SceneObjects<SapCollector>.IsLive(extractor) ? ViewOf(extractor) : null;
                if (view == null || !view.IsValid() || !InJobArea(extractor.transform.position))
                {
                    continue;
                }

                if (_tapped.Contains(extractor) || _unreachableTaps.Contains(extractor))
                {
                    continue;
                }

                if (!HasSap(extractor))
                {
                    continue;
                }

                // Skips an extractor when one of its spawn items would not fit. An extractor
                // without a spawn item is not checked.
                if (extractor.m_spawnItem != null &&
                    !Logistics.Carried.CanAddItem(extractor.m_spawnItem.m_itemData))
                {
                    continue;
                }

                var distance = Vector3.Distance(extractor.transform.position, transform.position);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = extractor;
                }
            }

            return best;
        }

        protected override bool BeginGather()
        {
            _tapped.Clear();
            _unreachableTaps.Clear();
            _extractor = null;
            // Only tests that a candidate exists. Gather chooses the target again on its first
            // call.
            return NextExtractor() != null;
        }

        protected override bool Gather(float dt)
        {
            if (_extractor == null)
            {
                _extractor = NextExtractor();
                // A target whose walk cannot begin is marked unreachable and cleared, but true is
                // still returned so the next call tries another.
                return _extractor != null && BeginWalkToExtractor();
            }

            // A destroyed extractor or an invalid view drops the target without marking it, so it
            // may be chosen again later.
            if (!_extractor || !ViewOf(_extractor).IsValid())
            {
                _extractor = null;
                return true;
            }

            switch (_stage)
            {
                case TapStage.Walk:
                    WalkToExtractor(dt);
                    break;
                case TapStage.Tap:
                    Face();
                    // The timer is reduced before comparing. An expired timer therefore acts on
                    // this same call.
                    if ((_timer -= dt) <= 0f)
                    {
                        Tap();
                    }

                    break;
                case TapStage.Collect:
                    Face();
                    if ((_timer -= dt) <= 0f)
                    {
                        CollectOne();
                    }

                    break;
            }

            return true;
        }

        private bool BeginWalkToExtractor()
        {
            // Copied to a local so the destination callback keeps this extractor after the
            // _extractor field is cleared.
            var extractor = _extractor;
            if (!Navigator.Begin("sap extractor",
                from => WorkerNavigator.ClosestPointOnColliders(extractor.gameObject, from)))
            {
                DvergrWorkersPlugin.Log.LogInfo("No reachable spot next to a sap extractor, skipping");
                _unreachableTaps.Add(extractor);
                _extractor = null;
                return true;
            }

            _stage = TapStage.Walk;
            SetStatus("$dw_status_walking_to_sap_extractor");
            return true;
        }

        private void WalkToExtractor(float dt)
        {
            // Any other result leaves the stage unchanged, so walking continues on the next call.
            switch (Navigator.Step(dt))
            {
                case NavResult.InReach:
                case NavResult.CloseEnough:
                    ViewOf(_extractor).ClaimOwnership();
                    _stage = TapStage.Tap;
                    // Short pause after arrival before the first tap.
                    _timer = 0.2f;
                    SetStatus("$dw_status_tapping_sap_extractor");
                    break;
                case NavResult.Failed:
                    _unreachableTaps.Add(_extractor);
                    _extractor = null;
                    break;
            }
        }

        private void Tap()
        {
            // With no stored sap there is no extraction and no wait. Collect then starts at once
            // and picks up drops already lying there.
            if (SapLevel(_extractor) > 0)
            {
                ViewOf(_extractor).InvokeRPC("RPC_Extract");
                Animation.PlaySwing();
                _timer = TapWait;
            }
            else
            {
                _timer = 0f;
            }

            _stage = TapStage.Collect;
            _collectTries = 0;
        }

        /// <summary>
        /// Takes the first matching drop each interval. For example, if no pickup succeeds, tries 1
        /// to 12 attempt pickups 0.3 s apart, and the 13th call marks the extractor tapped.
        /// </summary>
        private void CollectOne()
        {
            _timer = CollectInterval;
            ItemDrop drop = null;
            foreach (var candidate in SapDropsNear(_extractor))
            {
                drop = candidate;
                break;
            }

            if (drop == null || ++_collectTries > MaxCollectTries)
            {
                _tapped.Add(_extractor);
                _extractor = null;
                return;
            }

            // Ownership of the drop is requested before the pickup call.
            drop.RequestOwn();
            if (Humanoid.Pickup(drop.gameObject, false, false))
            {
                _collectTries = 0;
                Animation.PlayPickup();
            }
        }

        private void Face()
        {
            Ai.StopMoving();
            var delta = _extractor.transform.position - transform.position;
            delta.y = 0f;
            // Skips turning when closer than 0.1 horizontally, where the normalised direction
            // would be unreliable.
            if (delta.sqrMagnitude > 0.01f)
            {
                Character.SetLookDir(delta.normalized);
                Ai.LookTowards(delta);
            }
        }
    }
}

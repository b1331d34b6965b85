/*
 * Repairs damaged, player-placed pieces inside the job area. BeginRound fills a queue with every
 * such piece below full health, and RunTask then loops Walking, Windup and Recover. In Walking,
 * PickNext takes the nearest queued piece and starts navigation to it. On arrival, a timed windup
 * ends in one Hammer call, and after the recovery pause control goes back to Walking for the next
 * piece. The round ends once PickNext finds nothing, and the count of repairs is kept for the idle
 * status.
 */
using System.Collections.Generic;
using DvergrWorkers.Core;
using DvergrWorkers.Movement;
using UnityEngine;

namespace DvergrWorkers.Roles.Repair
{
    /// <summary>
    /// Keeps buildings repaired. Finds damaged pieces in the job area, walks
    /// over, repairs them, and moves on.
    /// </summary>
    public class RepairWorker : WorkerBrain
    {
        /// <summary>
        /// Walking covers both choosing a piece and travelling to it, while Windup and Recover are
        /// timed pauses around the single swing, counted down in _phaseTimer.
        /// </summary>
        private enum Phase { Walking, Windup, Recover }

        private const float WindupTime = 0.5f;
        private const float RecoverTime = 1.1f;
        /// <summary>
        /// Caps how many candidates one PickNext call hands to the navigator; candidates skipped
        /// without a navigation attempt do not count.
        /// </summary>
        private const int MaxPicksPerFrame = 2;

        /// <summary>
        /// Filled once per round. PickNext removes each piece as it takes it, so the queue only
        /// shrinks during a round.
        /// </summary>
        private readonly List<WearNTear> _queue = new List<WearNTear>();
        private readonly HashSet<WearNTear> _failed = new HashSet<WearNTear>();

        private Phase _phase;
        private float _phaseTimer;
        private WearNTear _current;

        private int _repairedThisRound;
        private int _repairedLastRound;

        internal override WorkerRole Role => WorkerRoles.Repair;

        protected override string IdleStatus() =>
            _repairedLastRound > 0
                ? Text.Of("$dw_status_idle_repaired", _repairedLastRound)
                : "$dw_status_idle";

        /// <summary>
        /// Clearing here leaves nothing to resume after an early end; the count is moved over so
        /// IdleStatus can report it.
        /// </summary>
        protected override void OnRoundEnded(bool finished)
        {
            _queue.Clear();
            _current = null;
            _repairedLastRound = _repairedThisRound;
        }

        protected override bool BeginRound()
        {
            // _failed is cleared only here, so a piece that failed navigation is retried in the
            // next round.
            _queue.Clear();
            _failed.Clear();
            _repairedThisRound = 0;

            foreach (WearNTear wnt in WearNTear.GetAllInstances())
            {
                if (wnt == null || !InJobArea(wnt.transform.position)) continue;
                if (NeedsRepair(wnt)) _queue.Add(wnt);
            }

            if (_queue.Count == 0)
            {
                // Nothing to repair, so no round at all.
                _repairedLastRound = 0;
                return false;
            }

            Equipment.EquipTool();

            _current = null;
            _phase = Phase.Walking;
            DvergrWorkersPlugin.Log.LogInfo("Repair round started with " + _queue.Count + " damaged pieces");
            return true;
        }

        private static bool NeedsRepair(WearNTear wnt)
        {
            // The 0.999 cut-off means a piece at 99.95% health counts as whole and is left alone.
            if (wnt == null || wnt.m_nview == null || !wnt.m_nview.IsValid())
                return false;

            Piece piece = wnt.GetComponent<Piece>();
            return piece != null
                && piece.IsPlacedByPlayer()
                && wnt.GetHealthPercentage() < 0.999f;
        }

        protected override bool RunTask(float dt)
        {
            switch (_phase)
            {
                case Phase.Walking:
                    return Walk(dt);

                // The worker stands still facing the piece for 0.5 s, swings once, then waits 1.1
                // s, so each piece takes at least 1.6 s after arrival.
                case Phase.Windup:
                    Ai.StopMoving();
                    FacePiece();
                    _phaseTimer -= dt;
                    if (_phaseTimer <= 0f)
                    {
                        Hammer();
                        _phase = Phase.Recover;
                        _phaseTimer = RecoverTime;
                    }
                    return true;

                case Phase.Recover:
                    Ai.StopMoving();
                    _phaseTimer -= dt;
                    // Clearing _current sends the next Walk back through PickNext.
                    if (_phaseTimer <= 0f) { _current = null; _phase = Phase.Walking; }
                    return true;
            }

            return false;
        }

        private bool Walk(float dt)
        {
            // PickNext can return true without setting _current when it hits the per-frame cap.
            // NeedsRepair(null) then resets _current, and the next frame carries on picking.
            if (_current == null && !PickNext())
            {
                EndRound(finished: true);
                return false;
            }

            // It may have been repaired meanwhile. Ask again rather than going to
            // fix what no longer needs it.
            if (!NeedsRepair(_current)) { _current = null; return true; }

            switch (Navigator.Step(dt))
            {
                case NavResult.InReach:
                // CloseEnough is handled like arrival, so the windup and swing start from wherever the
                // worker stopped.
                case NavResult.CloseEnough:
                    _phase = Phase.Windup;
                    _phaseTimer = WindupTime;
                    break;

                // Recorded so PickNext refuses this piece for the rest of the round.
                case NavResult.Failed:
                    _failed.Add(_current);
                    _current = null;
                    break;
            }

            return true;
        }

        /// <summary>
        /// Picks the closest damaged piece that can be walked to. Pieces with no
        /// reachable spot are skipped.
        /// </summary>
        private bool PickNext()
        {
            int tried = 0;

            while (_queue.Count > 0)
            {
                // Hand back after a few candidates so one frame does not try them all;
                // the next frame carries on from here.
                if (tried >= MaxPicksPerFrame) return true;

                // Closest first.
                int bestIndex = -1;
                float bestDist = float.MaxValue;
                for (int i = 0; i < _queue.Count; i++)
                {
                    if (_queue[i] == null) continue;
                    float d = Vector3.Distance(_queue[i].transform.position, transform.position);
                    if (d < bestDist) { bestDist = d; bestIndex = i; }
                }

                // Every remaining entry is a destroyed piece, so the queue is dropped and the
                // round ends.
                if (bestIndex < 0) { _queue.Clear(); return false; }

                WearNTear candidate = _queue[bestIndex];
                _queue.RemoveAt(bestIndex);

                // Pieces already repaired or already failed are discarded without using up one of
                // this frame's tries.
                if (!NeedsRepair(candidate) || _failed.Contains(candidate)) continue;

                tried++;

                bool spot = Navigator.Begin(candidate.name,
                    from => Movement.WorkerNavigator.ClosestPointOnColliders(candidate.gameObject, from));

                if (!spot)
                {
                    DvergrWorkersPlugin.Log.LogInfo("No reachable spot next to " + candidate.name + ", skipping");
                    continue;
                }

                _current = candidate;
                // The candidate has already been removed from the queue, so one is added back:
                // with 3 still queued, the status shows 4.
                SetStatus(Text.Of("$dw_status_walking_to_damaged", _queue.Count + 1));
                return true;
            }

            return false;
        }

        private void FacePiece()
        {
            if (_current == null) return;

            Vector3 dir = _current.transform.position - transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.01f)
            {
                Character.SetLookDir(dir.normalized, 0f);
                Ai.LookTowards(dir);
            }
        }

        private void Hammer()
        {
            // The piece may have been repaired during the windup; in that case nothing is counted,
            // but the swing animation still plays.
            if (!NeedsRepair(_current)) return;

            // The count, status and place effect follow only a successful Repair, so a failed call
            // leaves the tally unchanged.
            if (_current.Repair())
            {
                _repairedThisRound++;
                SetStatus(Text.Of("$dw_status_repairing", _queue.Count));

                Piece piece = _current.GetComponent<Piece>();
                if (piece != null && piece.m_placeEffect != null)
                    piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation,
                        null, 1f, -1, Character.GetZDOID());
            }

            Animation.PlaySwing();
        }
    }
}

/*
 * Runs repair rounds as a three-phase cycle. BeginRound queues every damaged, player-placed piece
 * in the job area. Then each tick, Walking takes the nearest queued piece and walks to it, Windup
 * pauses before one hammer blow, and Recover pauses after it before moving on. Pieces whose walk
 * fails are skipped until the next round, and the round ends when the queue yields no usable
 * piece.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DvergrWorkers
{
    /// <summary>
    /// Hammers damaged player-built pieces in the job area back to full, nearest first.
    /// </summary>
    public class RepairWorker : WorkerBrain
    {
        private enum Phase
        {
            Walking,
            Windup,
            Recover
        }

        /// <summary>
        /// One blow costs the 0.5 s windup plus the 1.1 s recovery, about 1.6 s per piece once the
        /// worker is in reach.
        /// </summary>
        private const float WindupTime = 0.5f;
        private const float RecoverTime = 1.1f;

        internal override WorkerRole Role => WorkerRoles.Repair;

        private Phase _phase;
        private float _phaseTimer;
        private WearNTear _current;
        /// <summary>
        /// PickNext removes entries from _queue as it goes; _failed holds pieces whose walk failed
        /// and is cleared only at round start.
        /// </summary>
        private readonly List<WearNTear> _queue = new List<WearNTear>();
        private readonly HashSet<WearNTear> _failed = new HashSet<WearNTear>();
        private int _repairedThisRound;
        private int _repairedLastRound;

        protected override string IdleStatus() =>
            _repairedLastRound > 0
                ? "Idle (repaired " + _repairedLastRound + " pieces last round)"
                : "Idle";

        protected override void OnRoundEnded(bool finished)
        {
            _queue.Clear();
            _current = null;
            _repairedLastRound = _repairedThisRound;
        }

        protected override bool BeginRound()
        {
            _queue.Clear();
            _failed.Clear();
            _repairedThisRound = 0;

            foreach (WearNTear wnt in WearNTear.GetAllInstances())
            {
                if (NeedsRepair(wnt) && InJobArea(wnt.transform.position))
                {
                    _queue.Add(wnt);
                }
            }

            // Zeroing the last-round count makes IdleStatus show plain Idle when no round starts.
            if (_queue.Count == 0)
            {
                _repairedLastRound = 0;
                return false;
            }

            Equipment.EquipTool();
            _current = null;
            _phase = Phase.Walking;
            DvergrWorkersPlugin.Log.LogInfo($"Repair round started with {_queue.Count} damaged pieces");
            return true;
        }

        private static bool NeedsRepair(WearNTear wnt)
        {
            if (wnt == null || wnt.m_nview == null || !wnt.m_nview.IsValid())
            {
                return false;
            }

            // Only the player's own pieces, never ruins or structures.
            Piece piece = wnt.GetComponent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer())
            {
                return false;
            }

            // A piece qualifies while its health is under 99.9 percent, a small margin below full.
            return wnt.GetHealthPercentage() < 0.999f;
        }

        protected override bool RunTask(float dt)
        {
            switch (_phase)
            {
                case Phase.Walking:
                    return Walk(dt);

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
                    if (_phaseTimer <= 0f)
                    {
                        _current = null;
                        _phase = Phase.Walking;
                    }
                    return true;
            }
            return false;
        }

        private bool Walk(float dt)
        {
            // Walk runs every tick: with no target it asks PickNext, and it ends the round when
            // PickNext finds none.
            if (_current == null && !PickNext())
            {
                EndRound(true);
                return false;
            }

            // A piece repaired or destroyed by someone else during the walk is dropped, and the
            // next tick picks another.
            if (!NeedsRepair(_current))
            {
                _current = null;
                return true;
            }

            NavResult result = Navigator.Step(dt);
            if (result == NavResult.InReach || result == NavResult.CloseEnough)
            {
                _phase = Phase.Windup;
                _phaseTimer = WindupTime;
                return true;
            }
            // A failed walk bars the piece for the rest of the round; any other result keeps
            // walking.
            if (result == NavResult.Failed)
            {
                _failed.Add(_current);
                _current = null;
            }

            return true;
        }

        /// <summary>
        /// Repeatedly removes the nearest live entry and returns on the first one that still needs
        /// repair, has not failed, and can be navigated to. Every rejected candidate leaves the
        /// queue for good.
        /// </summary>
        private bool PickNext()
        {
            while (_queue.Count > 0)
            {
                int best = -1;
                float bestDist = float.MaxValue;
                for (int i = 0; i < _queue.Count; i++)
                {
                    if (_queue[i] == null)
                    {
                        continue; // destroyed since the round began
                    }
                    float d = Vector3.Distance(_queue[i].transform.position, transform.position);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = i;
                    }
                }

                // Only destroyed entries remain, so the queue is emptied and false ends the round.
                if (best < 0)
                {
                    _queue.Clear();
                    return false;
                }

                WearNTear candidate = _queue[best];
                _queue.RemoveAt(best);

                if (NeedsRepair(candidate) && !_failed.Contains(candidate))
                {
                    if (Navigator.Begin(
                            candidate.name,
                            from => WorkerNavigator.ClosestPointOnColliders(
                                candidate.gameObject, from),
                            rememberFailure: true))
                    {
                        _current = candidate;
                        // The count adds one back for the candidate just taken off the queue.
                        SetStatus($"Walking to a damaged piece ({_queue.Count + 1} left)");
                        return true;
                    }
                    DvergrWorkersPlugin.Log.LogInfo($"No reachable spot next to {candidate.name}, skipping");
                }
            }
            return false;
        }

        private void FacePiece()
        {
            if (_current == null)
            {
                return;
            }
            Vector3 toPiece = _current.transform.position - transform.position;
            toPiece.y = 0f;
            if (toPiece.sqrMagnitude > 0.01f)
            {
                Character.SetLookDir(toPiece.normalized);
                Ai.LookTowards(toPiece);
            }
        }

        /// <summary>
        /// Rechecks the piece right before the blow, and no swing plays if the check fails. A
        /// successful Repair counts toward the round total and plays the piece's place effect at
        /// its position.
        /// </summary>
        private void Hammer()
        {
            if (!NeedsRepair(_current))
            {
                return;
            }

            if (_current.Repair())
            {
                _repairedThisRound++;
                SetStatus($"Repairing ({_queue.Count} more queued)");

                Piece piece = _current.GetComponent<Piece>();
                if (piece != null && piece.m_placeEffect != null)
                {
                    piece.m_placeEffect.Create(
                        piece.transform.position, piece.transform.rotation, null, 1f, -1,
                        Character.GetZDOID());
                }
            }

            // The swing plays even when Repair returns false, as long as the piece still needed
            // repair.
            Animation.PlaySwing();
        }
    }
}

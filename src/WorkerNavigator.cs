using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace DvergrWorkers
{
    /// <summary>
    /// Walks a worker to within reach of a world object. Stepped over frames, it holds no
    /// coroutine of its own, so it cannot end up running on a different MonoBehaviour.
    /// </summary>
    internal sealed class WorkerNavigator
    {
        private const float WalkTimeout = 25f;
        /// <summary>
        /// Escapes are counted per Begin and reset there, not per stuck spell.
        /// </summary>
        private const int MaxEscapes = 3;              // a worker that keeps snagging is truly stuck
        private const float EscapeDuration = 1.2f;
        /// <summary>
        /// Progress is sampled every 1.5 s. A sample that moved less than StuckDistance counts as a
        /// strike.
        /// </summary>
        private const float StuckSampleInterval = 1.5f;
        private const float StuckDistance = 0.4f;
        private const int StuckStrikesToGiveUp = 3;
        private const float StandRingStep = 1.5f;
        private const int StandAngles = 8;
        /// <summary>
        /// Reach is measured from 1.5 m above the feet, so a target on the ground needs horizontal
        /// room smaller than the reach.
        /// </summary>
        private const float EyeHeight = 1.5f;           // reach is measured from a worker's chest
        /// <summary>
        /// On stopping, a 25% slack on reach still counts as close enough.
        /// </summary>
        private const float ToleranceFactor = 1.25f;

        private readonly MonsterAI _ai;
        private readonly Character _character;
        private readonly Transform _transform;
        private readonly WorkerRole _role;
        private readonly int _groundMask;
        private readonly int _obstacleMask;

        private Func<Vector3, Vector3> _closestPoint;
        private string _targetName;
        private bool _rememberFailure;

        private Vector3 _standPoint;
        private float _walkTimer;
        private float _stuckTimer;
        private Vector3 _stuckSamplePos;
        private int _stuckStrikes;
        private int _escapes;
        private float _escapeUntil;
        private Vector3 _escapeDir;
        private readonly List<Vector3> _pathScratch = new List<Vector3>();

        public WorkerNavigator(MonsterAI ai, Character character, WorkerRole role)
        {
            _ai = ai;
            _character = character;
            _transform = ai.transform;
            _role = role;
            _groundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
            // The obstacle mask leaves out terrain, so slopes never register as blockers for
            // escape raycasts or the stand clearance check.
            _obstacleMask = LayerMask.GetMask("Default", "static_solid", "piece", "Default_small");
        }

        /// <summary>
        /// The closest point on a piece's physical colliders - not its bounds, which for a
        /// client-side placement ghost can sit far from the real geometry.
        /// </summary>
        public static Vector3 ClosestPointOnColliders(GameObject go, Vector3 from)
        {
            // With no usable collider the object's pivot is returned.
            Vector3 best = go.transform.position;
            float bestDistance = float.MaxValue;

            foreach (Collider collider in go.GetComponentsInChildren<Collider>())
            {
                if (collider.isTrigger || !collider.enabled)
                    continue;

                // Collider.ClosestPoint does not support non-convex mesh colliders, so their
                // bounds are used instead.
                Vector3 point = collider is MeshCollider mesh && !mesh.convex
                    ? collider.bounds.ClosestPoint(from)
                    : collider.ClosestPoint(from);

                float distance = (point - from).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = point;
                }
            }
            return best;
        }

        /// <summary>Starts walking. Returns false when the target is unknown or out of reach.</summary>
        /// <param name="closestPoint">Where on the object the worker should be standing.</param>
        /// <param name="rememberFailure">
        /// Remember failures so later attempts at the same spot are skipped.
        /// </param>
        public bool Begin(string targetName, Func<Vector3, Vector3> closestPoint, bool rememberFailure = false)
        {
            _closestPoint = closestPoint;
            _targetName = targetName;
            _rememberFailure = rememberFailure;

            // The known-unreachable check uses the target point as seen from where the worker
            // stands now. The failure is recorded the same way, so a different start position can
            // give a different key.
            if (rememberFailure && UnreachableSpots.IsKnown(closestPoint(_transform.position)))
                return false;

            // Not strict here: a stand point that cannot be walked to is accepted as a fallback,
            // and Step deals with the result.
            if (!FindStandPoint(out _standPoint, false))
                return false;

            _walkTimer = 0f;
            _stuckTimer = 0f;
            _stuckStrikes = 0;
            _escapes = 0;
            _escapeUntil = 0f;
            // Sampling starts at the current position, so the first interval is measured from
            // here.
            _stuckSamplePos = _transform.position;
            return true;
        }

        public NavResult Step(float dt)
        {
            // Reach is checked before anything else each frame, including during an escape, so
            // being in range ends the walk at once.
            if (InReach(_transform.position))
            {
                _ai.StopMoving();
                return NavResult.InReach;
            }

            _walkTimer += dt;
            if (Time.time < _escapeUntil)
            {
                _ai.MoveTowards(_escapeDir, false);
                // The walk timeout keeps running through an escape.
                if (_walkTimer <= WalkTimeout)
                    return NavResult.Moving;
            }

            // After a strike, walk around obstacles toward the stand point.
            bool arrived = _stuckStrikes >= 1
                ? _ai.MoveAndAvoid(dt, _standPoint, 0.6f, false)
                : _ai.MoveTo(dt, _standPoint, 0.6f, false);

            _stuckTimer += dt;
            if (_stuckTimer >= StuckSampleInterval)
            {
                // Counted as progress if it has moved, or if it was busy attacking.
                bool progressed = Vector3.Distance(_transform.position, _stuckSamplePos) >= StuckDistance
                    || _character.InAttack();
                _stuckStrikes = progressed ? 0 : _stuckStrikes + 1;
                _stuckSamplePos = _transform.position;
                _stuckTimer = 0f;

                // Try to get unstuck before giving up - at most MaxEscapes times in total.
                if (_stuckStrikes >= 2 && _escapes < MaxEscapes)
                {
                    StartEscape();
                    _stuckStrikes = 1;  // 2 is the escape condition, 3 the give-up below
                    return NavResult.Moving;
                }
            }

            if (arrived || _walkTimer > WalkTimeout || _stuckStrikes >= StuckStrikesToGiveUp)
            {
                _ai.StopMoving();

                // Stopping short is fine as long as the worker can still reach: the path's
                // own endpoint is where MoveTo declares arrival, and that can be the node
                // before the stand point it was given.
                if (Gap(_transform.position) <= _role.Reach.Value * ToleranceFactor)
                {
                    DvergrWorkersPlugin.Log.LogInfo(
                        $"Stopped short of {_targetName} but close enough");
                    return NavResult.CloseEnough;
                }

                // Only real failures are recorded. A close-enough stop leaves the spot usable.
                if (_rememberFailure)
                    UnreachableSpots.Add(_closestPoint(_transform.position));

                DvergrWorkersPlugin.Log.LogInfo(
                    $"Could not reach {_targetName} (arrived={arrived}, stuck={_stuckStrikes}) at {_transform.position} "
                    + $"-> stand {_standPoint} ({Vector3.Distance(_transform.position, _standPoint):F1}m), "
                    + $"pathNodes={_ai.m_path.Count}, onGround={_character.IsOnGround()}, inAttack={_character.InAttack()}");
                return NavResult.Failed;
            }

            return NavResult.Moving;
        }

        /// <summary>
        /// Picks the most open direction around the worker, weighted toward the stand
        /// point, and walks that way for a moment.
        /// </summary>
        private void StartEscape()
        {
            _escapes++;

            Vector3 origin = _transform.position + Vector3.up * 0.8f;
            Vector3 toPath = _standPoint - _transform.position;
            toPath.y = 0f;
            // With the stand point almost straight below or at the worker, the facing direction is
            // used instead.
            Vector3 preferred = toPath.sqrMagnitude > 0.01f ? toPath.normalized : _transform.forward;

            float bestScore = float.MinValue;
            Vector3 dir = preferred;

            for (int i = 0; i < StandAngles; i++)
            {
                float angle = i * Mathf.PI * 2f / StandAngles;
                var candidate = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));

                // A clear ray scores the full 2 m, so the heading term only breaks ties between
                // open directions. It adds at most ±0.5.
                float distance = Physics.Raycast(origin, candidate, out RaycastHit hit, 2f, _obstacleMask)
                    ? hit.distance : 2f;

                // Open space counts most; the heading toward the stand point weighs in.
                float score = distance + 0.5f * Vector3.Dot(candidate, preferred);

                if (score > bestScore)
                {
                    bestScore = score;
                    dir = candidate;
                }
            }
            _escapeDir = dir;

            _escapeUntil = Time.time + EscapeDuration;
            // The sample is restarted so the escape's own movement is judged on the next interval.
            _stuckSamplePos = _transform.position;
            _stuckTimer = 0f;

            // What the worker is pinned against, for the log.
            var touching = new List<string>();
            foreach (Collider blocker in Physics.OverlapSphere(
                         _transform.position + Vector3.up * 0.9f, 0.9f, _obstacleMask))
            {
                string name = blocker.transform.root.name;
                if (!touching.Contains(name) && touching.Count < 6)
                    touching.Add(name);
            }

            DvergrWorkersPlugin.Log.LogInfo(
                $"Stuck heading for {_targetName} at {_transform.position}, escaping"
                + $" (touching: {string.Join(", ", touching)})");
        }

        // ---- Reach ----

        private static Vector3 Chest(Vector3 feet) => feet + Vector3.up * EyeHeight;

        /// <summary>How far the worker's chest is from the nearest point of the target.</summary>
        private float Gap(Vector3 feet)
        {
            Vector3 chest = Chest(feet);
            return Vector3.Distance(chest, _closestPoint(chest));
        }

        private bool InReach(Vector3 feet) => Gap(feet) <= _role.Reach.Value;

        /// <summary>
        /// Is there a stand point from which the worker could do the job? The planners use
        /// this to skip a source that would be picked and then fail on the return trip.
        /// </summary>
        public bool CanReach(Func<Vector3, Vector3> closestPoint)
        {
            // The current target is swapped in only for the search and restored in finally, so
            // probing never disturbs a walk in progress. The chosen point is thrown away.
            Func<Vector3, Vector3> previous = _closestPoint;
            _closestPoint = closestPoint;
            try
            {
                return FindStandPoint(out _, true);
            }
            finally
            {
                _closestPoint = previous;
            }
        }

        /// <summary>
        /// Searches rings of points around the target for one the worker can both act from
        /// and walk to, preferring the shortest path. Unless the search is strict, a second
        /// pass - run only if nothing walkable was found - accepts the point closest to the
        /// target.
        /// </summary>
        private bool FindStandPoint(out Vector3 best, bool strict)
        {
            best = Vector3.zero;
            // Already in reach means the current position is the stand point, even for a target
            // with no ground.
            if (InReach(_transform.position))
            {
                best = _transform.position;
                return true;
            }

            Vector3 targetBase = _closestPoint(_transform.position);
            float reach = _role.Reach.Value;

            float bestDistance = float.MaxValue;
            float bestGap = float.MaxValue;
            bool found = false;

            for (int pass = 0; pass < (strict ? 1 : 2) && !found; pass++)
            {
                bool requireWalkable = pass == 0;

                // Rings run from 0 out to the reach in 1.5 m steps. Radius 0 is sampled once, the
                // others at 8 angles. Example: a reach of 4 gives rings at 0, 1.5 and 3.
                for (float radius = 0f; radius <= reach; radius += StandRingStep)
                {
                    int angles = radius <= 0f ? 1 : StandAngles;

                    for (int i = 0; i < angles; i++)
                    {
                        float angle = i * Mathf.PI * 2f / angles;
                        Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;

                        // Each sample is dropped onto the ground from 1 m above the target's
                        // height, looking 20 m down.
                        if (!Physics.Raycast(targetBase + offset + Vector3.up, Vector3.down,
                                out RaycastHit hit, 20f, _groundMask))
                            continue;

                        if (!Pathfinding.instance.GetPath(_transform.position, hit.point, _pathScratch, _ai.m_pathAgentType, requireWalkable, true, false))
                            continue;

                        if (_pathScratch.Count == 0)
                            continue;

                        // The path's last node is used, not the sampled point, because that is
                        // where the walk will actually end.
                        Vector3 end = _pathScratch[_pathScratch.Count - 1];

                        if (requireWalkable)
                        {
                            // The path's end must be in reach and leave room to stand.
                            if (InReach(end)
                                && !Physics.CheckCapsule(end + Vector3.up * 0.5f, end + Vector3.up * 1.4f,
                                    StuckDistance, _obstacleMask))
                            {
                                float distance = PathLength(_pathScratch);
                                if (distance < bestDistance)
                                {
                                    bestDistance = distance;
                                    best = end;
                                    found = true;
                                }
                            }
                        }
                        else if (Gap(end) < bestGap)
                        {
                            bestGap = Gap(end);
                            best = end;
                            found = true;
                        }
                    }
                }
            }

            return found;
        }

        private static float PathLength(List<Vector3> path)
        {
            float length = 0f;
            for (int i = 1; i < path.Count; i++)
                length += Vector3.Distance(path[i - 1], path[i]);
            return length;
        }
    }
}

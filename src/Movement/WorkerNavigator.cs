using System.Collections.Generic;
using System.Globalization;
using DvergrWorkers.Core;
using UnityEngine;

namespace DvergrWorkers.Movement;

/// <summary>
/// Walks a worker to a destination. The farming circuit, the spot jobs and aiming for a
/// building all go through here.
///
/// The navigator does one thing: get the body onto walkable ground that the destination is
/// within reach of. Choosing routes, reserving plots and doing the work belong to the job
/// that called here.
///
/// Rather than walking to the destination itself, it asks the pathfinder for points around
/// the destination, picks one the body can stand on and see the target from, and sends the
/// body there, with watchdogs for getting stuck, water and running out of time.
/// </summary>
internal sealed class WorkerNavigator
{
    // The floor under a walk's time limit.
    private const float WalkTimeout = 25f;
    private const int MaxEscapes = 3;
    private const float EscapeDuration = 1.2f;
    private const float StuckSampleInterval = 1.5f;
    /// <summary>
    /// This also sets the radius of the body's capsule checks and the distance within which the
    /// target always counts as seen.
    /// </summary>
    private const float StuckDistance = 0.4f;
    private const int StuckStrikesToGiveUp = 3;
    private const float StandRingStep = 1.5f;
    private const int StandAngles = 8;
    private const float EyeHeight = 1.5f;
    private const float ToleranceFactor = 1.25f;
    // Time allowed per metre of route, on top of WalkAllowance.
    private const float SecondsPerMetre = 0.75f;
    private const float WalkAllowance = 10f;
    // How long the AI may claim to have arrived while the body is still short of the stand
    // point before the body is steered straight at it instead.
    private const float NoPathWait = 6f;
    // How far from a stand point still counts as there.
    private const float ArriveSlack = 1f;

    private readonly Transform _transform;
    private readonly Character _character;
    private readonly MonsterAI _ai;
    private readonly WorkerRole _role;
    private readonly int _groundMask;
    private readonly int _obstacleMask;
    private readonly int _sightMask;
    private const float SightMargin = 0.3f;
    private readonly List<Vector3> _pathScratch = new();

    private System.Func<Vector3, Vector3> _closestPoint;
    private string _targetName;
    private bool _rememberFailure;
    private float _reach;
    private Vector3 _standPoint;

    // Watchdogs
    private float _walkTimer;
    private float _walkLimit = WalkTimeout;
    private float _noPathTimer;
    private float _pathLength;
    private float _stuckTimer;
    private Vector3 _stuckSamplePos;
    private int _stuckStrikes;
    private int _escapes;
    private float _escapeUntil;
    private Vector3 _escapeDir;

    // A first step the body makes to get off ground the pathfinder cannot route out of.
    private bool _hasVia;
    private Vector3 _via;
    private float _viaUntil;
    private bool _foundVia;

    // A last step the body makes straight at the stand point, once it has reached a landing the
    // pathfinder can route to.
    private bool _hasApproach;
    private Vector3 _approachPoint;
    private bool _foundApproach;

    // What the last successful search found, used by Begin once it has picked where to walk.
    private Vector3 _foundLanding;
    private Vector3 _foundViaPoint;

    // Limits on how much pathfinding one stand search may do.
    private const int MaxPathQueries = 10;
    private const int MaxMissesInARow = 3;
    private const float PartialPathSlack = 2f;
    private readonly List<Vector3> _candidates = new();

    // When no path from the body got further than this, the body is taken to be on an island.
    private const float IslandRadius = 3f;
    private const int MaxIslandQueries = 6;
    private const int MaxLandingQueries = 4;
    // How close counts as having reached the first step, and how long before that is given up.
    private const float ViaArrive = 0.7f;
    private const float ViaTimeout = 4f;

    public WorkerNavigator(MonsterAI ai, Character character, WorkerRole role)
    {
        _transform = ai.transform;
        _character = character;
        _ai = ai;
        _role = role;
        // What the body can stand on.
        _groundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
        // Solid things that block the body.
        _obstacleMask = LayerMask.GetMask("Default", "static_solid", "piece", "Default_small");
        // What blocks the line from the chest to the target.
        _sightMask = LayerMask.GetMask("Default", "static_solid", "piece");
    }

    /// <summary>The point on a piece's collider nearest to somewhere, not its origin.</summary>
    /// <remarks>Non-convex mesh colliders use their bounds, since ClosestPoint does not support them.</remarks>
    public static Vector3 ClosestPointOnColliders(GameObject go, Vector3 from)
    {
        Vector3 best = go.transform.position;
        float bestSq = float.MaxValue;
        foreach (Collider col in go.GetComponentsInChildren<Collider>())
        {
            if (col.isTrigger || !col.enabled) continue;
            Vector3 point = col is MeshCollider mesh && !mesh.convex ? col.bounds.ClosestPoint(from) : col.ClosestPoint(from);
            float sq = (point - from).sqrMagnitude;
            // The strict comparison keeps the first of equally near colliders. With no enabled
            // solid collider, the object's position is returned.
            if (sq >= bestSq) continue;
            bestSq = sq;
            best = point;
        }
        return best;
    }

    /// <summary>Begins walking. Returns false without touching anything when there is no
    /// walkable point in reach, or when the target is already remembered as unreachable.</summary>
    /// <param name="rememberFailure">
    /// Check the target against the remembered unreachable spots, and record it there when no
    /// stand point is found or the walk fails.
    /// </param>
    public bool Begin(string targetName, System.Func<Vector3, Vector3> closestPoint, bool rememberFailure = false, float reach = 0f)
    {
        // This is computed only when failures are remembered. It is the key checked and suspected
        // here, taken from where the body starts.
        Vector3 bodyStart = rememberFailure ? closestPoint(_transform.position) : Vector3.zero;
        // Returning here leaves every field as it was.
        if (rememberFailure && (UnreachableSpots.IsKnown(bodyStart) || UnreachableSpots.IsPending(bodyStart))) return false;

        // The search reads the destination through these fields, so they are put back when it fails.
        var oldClosestPoint = _closestPoint;
        float oldReach = _reach;
        _closestPoint = closestPoint;
        _reach = reach > 0f ? reach : _role.Reach.Value;

        // The search is non-strict, so a nearest miss closer than the body also counts as success.
        if (!FindStandPoint(out Vector3 stand, false))
        {
            _closestPoint = oldClosestPoint;
            _reach = oldReach;
            if (rememberFailure) UnreachableSpots.Suspect(bodyStart);
            return false;
        }

        _standPoint = stand;
        _targetName = targetName;
        _rememberFailure = rememberFailure;
        // ResetWalk clears _hasVia and _hasApproach, so the search's results are copied in only
        // after it. Swapping the order would drop the first step and the landing.
        ResetWalk();
        _hasVia = _foundVia;
        _via = _foundViaPoint;
        if (_hasVia)
            DvergrWorkersPlugin.Log.LogInfo(
                $"No path out from {_transform.position}, stepping to {_via} first to reach {targetName}");
        // This is set even without a first step, and it is read only while _hasVia is true.
        _viaUntil = Time.time + ViaTimeout;
        _hasApproach = _foundApproach;
        if (_hasApproach)
        {
            // With a landing, the walk first heads for the landing and keeps the real stand point
            // in _approachPoint. Step swaps them back once the body is within ArriveSlack of the
            // landing.
            _approachPoint = stand;
            _standPoint = _foundLanding;
            DvergrWorkersPlugin.Log.LogInfo(
                $"No path into the spot by {targetName}, walking to {_foundLanding} and stepping in from there");
        }

        // Measured along the route, since a straight line says nothing about a detour around a wall.
        _walkLimit = Mathf.Max(WalkTimeout, WalkAllowance + _pathLength * SecondsPerMetre);
        return true;
    }

    /// <summary>Where reach is measured from: a body height above the feet.</summary>
    private static Vector3 Chest(Vector3 feet) => feet + Vector3.up * EyeHeight;

    /// <summary>
    /// Walks the body to within <paramref name="tolerance"/> of a point, without a stand search:
    /// the point itself is the stand point.
    /// </summary>
    public void BeginPoint(Vector3 point, float tolerance)
    {
        Vector3 raised = point + Vector3.up * EyeHeight;
        // Raising the point by EyeHeight matches Gap measuring from the chest, so the gap equals
        // the distance from the feet to the point.
        _closestPoint = _ => raised;
        _targetName = "wander point";
        _rememberFailure = true;
        _reach = tolerance;
        _standPoint = point;
        ResetWalk();
        // No route is known here, so the straight distance is stretched by 1.5 for detours: 20 m
        // gives 10 + 20 × 1.5 × 0.75 = 32.5 s.
        _walkLimit = Mathf.Max(WalkTimeout, WalkAllowance + Vector3.Distance(_transform.position, point) * 1.5f * SecondsPerMetre);
    }

    private void ResetWalk()
    {
        _walkTimer = 0f;
        _noPathTimer = 0f;
        _stuckTimer = 0f;
        _stuckStrikes = 0;
        _escapes = 0;
        _escapeUntil = 0f;
        _hasVia = false;
        _hasApproach = false;
        _stuckSamplePos = _transform.position;
    }

    /// <summary>
    /// Advances the walk by one frame. It returns Moving while the walk goes on, InReach on
    /// arrival, CloseEnough when it stops within ToleranceFactor of reach, and Failed otherwise.
    /// </summary>
    public NavResult Step(float dt)
    {
        // Reach is checked before every other leg, so a first step, a landing or an escape ends as
        // soon as the target is in reach.
        if (InReach(_transform.position))
        {
            _ai.StopMoving();
            return NavResult.InReach;
        }

        _walkTimer += dt;

        // The first step, taken before anything else until it is reached or times out.
        if (_hasVia)
        {
            // The first step ends within ViaArrive horizontally or at ViaTimeout. The stuck sample
            // then restarts, so that time is not judged as progress towards the stand point.
            if (Utils.DistanceXZ(_transform.position, _via) > ViaArrive && Time.time < _viaUntil)
            {
                SteerTowards(dt, _via);
                return NavResult.Moving;
            }
            _hasVia = false;
            _stuckSamplePos = _transform.position;
            _stuckTimer = 0f;
        }

        // Once at the landing, the last leg goes straight at the stand point.
        if (_hasApproach && Utils.DistanceXZ(_transform.position, _standPoint) <= ArriveSlack)
        {
            _hasApproach = false;
            _standPoint = _approachPoint;
            // The pathfinder could not route into the stand point, so at least one strike makes
            // the rest of the walk steer directly instead of calling MoveTo.
            _stuckStrikes = Mathf.Max(_stuckStrikes, 1);
            _stuckSamplePos = _transform.position;
            _stuckTimer = 0f;
        }

        // Freewheeling away from whatever it was stuck on.
        if (Time.time < _escapeUntil)
        {
            _ai.MoveTowards(_escapeDir, false);
            // Once past the walk limit, the escape stops returning early and the checks below end
            // the walk.
            if (_walkTimer <= _walkLimit) return NavResult.Moving;
        }

        bool noPath = false;
        bool arrived;
        if (_stuckStrikes >= 1)
        {
            // The path has already failed to move the body, so steer straight at the stand point.
            arrived = SteerDirect(dt);
        }
        else
        {
            arrived = _ai.MoveTo(dt, _standPoint, 0.6f, false);
        }
        if (arrived && Utils.DistanceXZ(_transform.position, _standPoint) > ArriveSlack)
        {
            // The AI says it has arrived while the body is still short of the stand point.
            // Wait a while for the path to continue, then steer straight at it.
            arrived = false;
            // Only ResetWalk clears this timer, so the waits add up over the whole walk.
            _noPathTimer += dt;
            if (_noPathTimer < NoPathWait) noPath = true;
            else arrived = SteerDirect(dt);
        }

        // Sample how far the body has moved; a body that keeps not moving gets an escape,
        // and after too many strikes the walk is given up.
        _stuckTimer = noPath ? 0f : _stuckTimer + dt;
        if (_stuckTimer >= StuckSampleInterval)
        {
            // A body in an attack counts as moving, so standing still to swing never earns a
            // strike.
            bool moved = Vector3.Distance(_transform.position, _stuckSamplePos) >= StuckDistance
                || _character.InAttack();
            _stuckStrikes = moved ? 0 : _stuckStrikes + 1;
            _stuckSamplePos = _transform.position;
            _stuckTimer = 0f;
            if (_stuckStrikes >= 2 && _escapes < MaxEscapes)
            {
                StartEscape();
                // Strikes drop back to 1 after an escape, so steering stays direct. Once all
                // MaxEscapes (3) are used, strikes keep climbing and the third one ends the walk.
                _stuckStrikes = 1;
                return NavResult.Moving;
            }
        }

        if (!arrived && _walkTimer <= _walkLimit && _stuckStrikes < StuckStrikesToGiveUp)
            return NavResult.Moving;

        _ai.StopMoving();
        // For example, with a reach of 2, a gap up to 2.5 still counts as close enough.
        if (Gap(_transform.position) <= _reach * ToleranceFactor)
        {
            DvergrWorkersPlugin.Log.LogInfo($"Stopped short of {_targetName} but close enough");
            return NavResult.CloseEnough;
        }
        // This records the closest point as seen from where the body stopped, which can differ
        // from the key Begin checked.
        if (_rememberFailure)
            UnreachableSpots.Add(_closestPoint(_transform.position));
        DvergrWorkersPlugin.Log.LogInfo(
            $"Could not reach {_targetName} (arrived={arrived}, stuck={_stuckStrikes}) at {_transform.position} -> stand {_standPoint} " +
            $"({Vector3.Distance(_transform.position, _standPoint).ToString("F1", CultureInfo.InvariantCulture)}m), " +
            $"pathNodes={_ai.m_path.Count}, onGround={_character.IsOnGround()}, inAttack={_character.InAttack()}");
        return NavResult.Failed;
    }

    /// <summary>
    /// Steers at the stand point itself, through the AI's collision avoidance, without the pathfinder.
    /// </summary>
    private bool SteerDirect(float dt)
    {
        return SteerTowards(dt, _standPoint);
    }

    /// <summary>
    /// Steers towards a point directly, stopping instead when the ground just ahead is underwater.
    /// </summary>
    private bool SteerTowards(float dt, Vector3 goal)
    {
        Vector3 flat = goal - _transform.position;
        flat.y = 0f;
        // Water is checked 1.5 m ahead, and only when the goal is more than 1 m away horizontally.
        // Stopping returns false, so a stop for water never counts as arriving.
        if (flat.sqrMagnitude > 1f && IsWaterAhead(_transform.position + flat.normalized * 1.5f))
        { _ai.StopMoving(); return false; }
        return _ai.MoveAndAvoid(dt, goal, 0.6f, false);
    }

    /// <summary>
    /// Freewheels the body for a moment in the direction with the most room, preferring the way it
    /// was headed and avoiding water.
    /// </summary>
    private void StartEscape()
    {
        _escapes++;
        var at = _transform.position + Vector3.up * 0.8f;
        Vector3 away = _standPoint - _transform.position;
        away.y = 0f;
        // This falls back to the facing direction when the stand point is almost straight above or
        // below.
        away = away.sqrMagnitude > 0.01f ? away.normalized : _transform.forward;

        // Score eight directions by free room up to two metres plus how well each goes the way
        // the body was headed.
        float bestScore = float.MinValue;
        Vector3 dir = away;
        for (int i = 0; i < 8; i++)
        {
            float angle = i * Mathf.PI * 0.25f;
            var candidate = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            float room = Physics.Raycast(at, candidate, out var blockedBy, 2f, _obstacleMask)
                ? blockedBy.distance : 2f;
            // Directions over water are skipped. If every direction is over water, the body
            // escapes along away regardless.
            if (IsWaterAhead(_transform.position + candidate * 2f)) continue;
            // Room outweighs heading. A clear way straight back scores 2 − 0.5 = 1.5, which beats
            // a way straight at the stand point that is blocked at 0.5 m (0.5 + 0.5 = 1.0).
            float score = room + 0.5f * Vector3.Dot(candidate, away);
            if (score > bestScore) { bestScore = score; dir = candidate; }
        }
        _escapeDir = dir;
        _escapeUntil = Time.time + EscapeDuration;
        _stuckSamplePos = _transform.position;
        _stuckTimer = 0f;

        // What it is pressed against, by name, for the log line.
        var touching = new List<string>();
        foreach (var hit in Physics.OverlapSphere(_transform.position + Vector3.up * 0.9f,
            0.9f, _obstacleMask))
        {
            string name = hit.transform.root.name;
            // The log lists at most six distinct root names.
            if (!touching.Contains(name) && touching.Count < 6) touching.Add(name);
        }
        DvergrWorkersPlugin.Log.LogInfo(
            $"Stuck heading for {_targetName} at {_transform.position}, escaping (touching: {string.Join(", ", touching)})");
    }

    /// <summary>True when any liquid's surface is above the point.</summary>
    public static bool IsUnderwater(Vector3 point)
        => Floating.GetLiquidLevel(point, 1f, LiquidType.All) > point.y;

    /// <summary>True when the ground below the given point is underwater.</summary>
    private bool IsWaterAhead(Vector3 point)
        => Physics.Raycast(point + Vector3.up * 2f, Vector3.down, out var ground, 6f, _groundMask)
            && IsUnderwater(ground.point);

    /// <summary>Walks outwards in rings until the ground is above the water, for a body standing in it.</summary>
    public bool FindShore(float maxDistance, out Vector3 shore)
    {
        Vector3 here = _transform.position;
        for (float d = 2f; d <= maxDistance; d += 2f)
        {
            // For example, at 2 m eight points are tried, and at 10 m twenty points about 3 m
            // apart. A maxDistance below 2 tries nothing.
            int n = Mathf.Max(8, Mathf.RoundToInt(d * 2f));
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                var p = here + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * d;
                // Ground is looked for between 10 m above and 20 m below the body's height.
                if (Physics.Raycast(new Vector3(p.x, here.y + 10f, p.z), Vector3.down,
                        out var ground, 30f, _groundMask) && !IsUnderwater(ground.point))
                { shore = ground.point; return true; }
            }
        }
        shore = Vector3.zero;
        return false;
    }

    /// <summary>
    /// Whether a stand point exists for the target, without walking or changing the walk state.
    /// The closest point and reach are restored afterwards.
    /// </summary>
    public bool CanReach(System.Func<Vector3, Vector3> closestPoint)
    {
        var oldClosestPoint = _closestPoint;
        float oldReach = _reach;
        _closestPoint = closestPoint;
        _reach = _role.Reach.Value;
        // The finally restores the destination even if closestPoint throws. The strict search
        // keeps a nearest miss from counting as reachable.
        try { return FindStandPoint(out _, true); }
        finally
        {
            _closestPoint = oldClosestPoint;
            _reach = oldReach;
        }
    }

    /// <summary>
    /// Distance from the chest to the destination's closest point.
    /// </summary>
    private float Gap(Vector3 feet)
    {
        Vector3 chest = Chest(feet);
        return Vector3.Distance(chest, _closestPoint(chest));
    }

    private bool InReach(Vector3 feet) => Gap(feet) <= _reach;

    /// <summary>Whether nothing solid lies between the chest and the destination's closest point,
    /// allowing a small margin at the far end. Triggers are ignored.</summary>
    private bool CanSee(Vector3 feet)
    {
        var chest = Chest(feet);
        var to = _closestPoint(chest) - chest;
        float distance = to.magnitude;
        // Within StuckDistance the target always counts as seen, which also keeps the division by
        // distance off zero. The ray is shortened by SightMargin so that whatever the closest
        // point lies on does not block its own line.
        return distance <= StuckDistance || !Physics.Raycast(chest, to / distance,
            distance - SightMargin, _sightMask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Finds somewhere the body can stand on dry ground, reach and see the target from, and that
    /// the pathfinder can route to. Falls back to leaving an island, to a landing from which the
    /// body steps in, and, when not strict, to the nearest miss that is closer than where the
    /// body already is.
    /// </summary>
    private bool FindStandPoint(out Vector3 best, bool strict)
    {
        best = Vector3.zero;
        _pathLength = 0f;
        _foundVia = false;
        _foundApproach = false;
        Vector3 here = _transform.position;
        if (InReach(here) || !strict && Gap(here) <= _reach * ToleranceFactor) { best = here; return true; }

        Vector3 target = _closestPoint(here);

        // Every dry point in rings around the target out to reach, nearest to the body first.
        _candidates.Clear();
        // For example, a reach of 4 gives rings at 0, 1.5 and 3 m: one point plus eight per ring,
        // so up to 17 candidates. Radius 0 is the target point itself.
        for (float radius = 0f; radius <= _reach; radius += StandRingStep)
        {
            int n = radius <= 0f ? 1 : StandAngles;
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                var ring = target + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
                // Ground is looked for from 1 m above to 19 m below each ring point. Points with
                // no ground or under liquid are dropped.
                if (!Physics.Raycast(ring + Vector3.up, Vector3.down, out var ground, 20f, _groundMask)) continue;
                if (IsUnderwater(ground.point)) continue;
                _candidates.Add(ground.point);
            }
        }
        // Candidates are sorted nearest to the body first, so the query budget goes there first
        // and GoodCandidate picks the nearest usable one.
        _candidates.Sort((a, b) => (a - here).sqrMagnitude.CompareTo((b - here).sqrMagnitude));

        float bestLength = float.MaxValue;     // the shortest route found so far
        bool found = false;
        float nearestMissGap = float.MaxValue; // the closest a rejected path end got to the target
        Vector3 nearestMiss = Vector3.zero;
        float nearestMissLength = 0f;
        int queries = 0;
        int missesInARow = 0;
        float furthestCandidate = 0f;
        foreach (var candidate in _candidates)
        {
            // The count is checked before querying, so at most MaxPathQueries (10) queries run per
            // search.
            if (queries++ >= MaxPathQueries) break;
            if (missesInARow >= MaxMissesInARow) break;
            // Partial paths are accepted; where the path ends is what gets judged.
            if (!WorkerPaths.GetPath(here, candidate, _pathScratch, _ai.m_pathAgentType, false)
                || _pathScratch.Count == 0) { missesInARow++; continue; }
            Vector3 end = _pathScratch[_pathScratch.Count - 1];
            furthestCandidate = Mathf.Max(furthestCandidate, Utils.DistanceXZ(end, here));

            // The end has to be in reach, see the target and have room for the body.
            bool viable = InReach(end) && CanSee(end) && !Physics.CheckCapsule(
                end + Vector3.up * 0.5f, end + Vector3.up * 1.4f, StuckDistance, _obstacleMask);
            if (!viable)
            {
                float gap = Gap(end);
                if (gap < nearestMissGap)
                {
                    nearestMissGap = gap;
                    nearestMiss = end;
                    nearestMissLength = PathLength(_pathScratch);
                }
                // A path that stopped well short of its candidate counts as a miss.
                if (Utils.DistanceXZ(end, candidate) > PartialPathSlack) missesInARow++;
                continue;
            }
            missesInARow = 0;

            // A strict search only asks whether a stand point exists, so the first viable end will
            // do.
            if (strict) { best = end; return true; }

            float length = PathLength(_pathScratch);
            if (length < bestLength)
            {
                bestLength = length;
                _pathLength = length;
                best = end;
                found = true;
            }
            // A route close to the straight line is good enough to stop searching.
            if (length <= Vector3.Distance(here, end) * 1.3f + PartialPathSlack) return true;
        }

        if (found) return true;

        // No path got the body further than a few metres: it is on an island.
        if (furthestCandidate < IslandRadius && TryLeaveIsland(here, out best)) return true;

        // Stepping in from a landing is tried only when some path ended within reach plus
        // IslandRadius of the target.
        if (nearestMissGap <= _reach + IslandRadius && TryLandNear(here, out best)) return true;

        // A strict search never settles for a point short of reach.
        if (strict) return false;
        // The nearest miss is used only when its Gap is at least half a metre smaller than the
        // body's current Gap; otherwise the walk would gain nothing.
        if (nearestMissGap < Gap(here) - 0.5f)
        {
            best = nearestMiss;
            _pathLength = nearestMissLength;
            return true;
        }
        return false;
    }

    /// <summary>Looks for a launch point a straight step from the body from which the pathfinder
    /// can reach a good candidate, and makes that launch point the first step.</summary>
    private bool TryLeaveIsland(Vector3 here, out Vector3 best)
    {
        best = Vector3.zero;
        if (!GoodCandidate(out Vector3 goal)) return false;
        StraightLineNeighbours(here);
        int queries = 0;
        foreach (var launch in _launches)
        {
            if (queries++ >= MaxIslandQueries) break;
            // Paths run from each launch point, not from the body, because the body reaches the
            // launch by a straight step the pathfinder is not asked about.
            if (!WorkerPaths.GetPath(launch, goal, _pathScratch, _ai.m_pathAgentType, false)
                || _pathScratch.Count == 0) continue;
            Vector3 end = _pathScratch[_pathScratch.Count - 1];
            if (!InReach(end) || !CanSee(end)
                || Physics.CheckCapsule(end + Vector3.up * 0.5f, end + Vector3.up * 1.4f, StuckDistance,
                    _obstacleMask)) continue;
            best = end;
            // The route length counts the straight step plus the path onward.
            _pathLength = Vector3.Distance(here, launch) + PathLength(_pathScratch);
            _foundVia = true;
            _foundViaPoint = launch;
            return true;
        }
        return false;
    }

    private bool GoodCandidate(out Vector3 goal)
    {
        foreach (var candidate in _candidates)
        {
            if (!InReach(candidate) || !CanSee(candidate)) continue;
            goal = candidate;
            return true;
        }
        goal = Vector3.zero;
        return false;
    }

    /// <summary>Dry ground in rings around <paramref name="centre"/> with a clear straight line back
    /// to it and room for the body.</summary>
    private readonly List<Vector3> _launches = new();
    /// <summary>
    /// 3.5 m comes first, so TryLeaveIsland, which does not sort, tries the farther step off the
    /// island first.
    /// </summary>
    private static readonly float[] LaunchRadii = { 3.5f, 2.0f };
    private void StraightLineNeighbours(Vector3 centre)
    {
        Vector3 eye = Vector3.up * 0.8f;
        // TryLeaveIsland and TryLandNear share this list, and each call clears it, so a caller
        // must be done with it before the next call.
        _launches.Clear();
        foreach (float radius in LaunchRadii)
        for (int i = 0; i < 8; i++)
        {
            float a = i * Mathf.PI * 2f / 8f;
            var point = centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius + Vector3.up * 1.5f;
            // Ground is looked for from 1.5 m above to 2.5 m below the ring point's height.
            if (!Physics.Raycast(point, Vector3.down, out var ground, 4f, _groundMask)) continue;
            var land = ground.point;
            if (IsUnderwater(land)) continue;
            if (Physics.Linecast(centre + eye, land + eye, _obstacleMask, QueryTriggerInteraction.Ignore))
                continue;
            // The walking capsule, so the body fits there.
            if (Physics.CheckCapsule(land + Vector3.up * 0.5f, land + Vector3.up * 1.4f, StuckDistance,
                _obstacleMask)) continue;
            _launches.Add(land);
        }
    }

    /// <summary>Looks for ground a straight step from a good candidate that the pathfinder can route
    /// the body to; the body walks there and then steps straight in to the candidate.</summary>
    private bool TryLandNear(Vector3 here, out Vector3 best)
    {
        best = Vector3.zero;
        if (!GoodCandidate(out Vector3 goal)) return false;
        StraightLineNeighbours(goal);
        // Nearest to the body first.
        _launches.Sort((a, b) => (a - here).sqrMagnitude.CompareTo((b - here).sqrMagnitude));
        int queries = 0;
        foreach (var launch in _launches)
        {
            if (queries++ >= MaxLandingQueries) break;
            if (!WorkerPaths.GetPath(here, launch, _pathScratch, _ai.m_pathAgentType, false)
                || _pathScratch.Count == 0) continue;
            Vector3 end = _pathScratch[_pathScratch.Count - 1];
            // A path ending more than 1 m short of the landing means the landing is not reachable.
            if (Utils.DistanceXZ(end, launch) > 1f) continue;
            best = goal;
            // The last leg is straight, so its straight-line length is added.
            _pathLength = PathLength(_pathScratch) + Vector3.Distance(end, goal);
            _foundApproach = true;
            _foundLanding = end;
            return true;
        }
        return false;
    }

    /// <summary>The route's length, measured along it.</summary>
    private static float PathLength(List<Vector3> path)
    {
        float length = 0f;
        for (var i = 1; i < path.Count; i++)
            length += Vector3.Distance(path[i - 1], path[i]);
        return length;
    }
}

/// <summary>
/// Every path query the navigator makes, and how long they took in total.
/// </summary>
internal static class WorkerPaths
{
    private static readonly System.Diagnostics.Stopwatch Watch = new();
    public static int Queries { get; private set; }
    public static double Milliseconds { get; private set; }

    /// <summary>The navigator's one query, wrapped so the pathfinder's cost is counted.</summary>
    public static bool GetPath(Vector3 from, Vector3 to, List<Vector3> path,
        Pathfinding.AgentType agent, bool requireFullPath)
    {
        // Restart rather than Start makes each call time only its own query. The totals are
        // static, so they add up over all navigators.
        Watch.Restart();
        var reached = Pathfinding.instance.GetPath(
            from, to, path, agent, requireFullPath, true, false);
        Milliseconds += Watch.Elapsed.TotalMilliseconds;
        Queries++;
        return reached;
    }
}

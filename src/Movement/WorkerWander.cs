/*
 * Drives a worker's idle loitering around a home point, one frame at a time. Update switches
 * between a Pause phase, which stops the AI and counts down, and a Walk phase, which steps the
 * WorkerNavigator until it stops or a player gets in the way. When a pause ends, TryPick scores
 * random spots around home and path-checks the best. A player inside PersonalSpace triggers
 * TryStepAway instead. Both pickers share the same filters: ground raycast, height, liquid, known
 * unreachable spots, clearance and path length.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DvergrWorkers.Movement;

/// <summary>
/// Pause-and-walk loiter: short walks to nearby spots, pauses in between, stepping away from players who come too close.
/// </summary>
internal sealed class WorkerWander
{
	private enum Phase
	{
		Pause,
		Walk
	}

	private const int Candidates = 12;
	private const float MinTravel = 3f;
	private const float StepAwayTravel = 4f;
	private const float ArriveTolerance = 0.8f;
	private const float WorkerSpace = 2.5f;
	private const float PlayerKeepOut = 3f;
	private const float PlayerBlockingWalk = 1.2f;
	private const float ClearanceDistance = 1.5f;
	private const int ClearanceRays = 8;
	private const int MaxBlockedRays = 1;
	private const float MaxHeightDifference = 4f;
	private const float StepAwayCooldown = 2f;
	private const float FacePlayerAfter = 1f;
	private const float FacePlayerRange = 6f;
	private const float ResumeGap = 0.5f;

	private readonly Transform _transform;
	private readonly MonsterAI _ai;
	private readonly WorkerNavigator _navigator;
	/// <summary>
	/// Given a spot, returns the distance to the nearest other worker. Spots closer than
	/// WorkerSpace are rejected, and the score rewards distance up to 8 m.
	/// </summary>
	private readonly Func<Vector3, float> _nearestOther;

	private readonly int _groundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");

	/// <summary>
	/// Unlike the ground mask, this leaves out terrain, so sloped ground never counts as an
	/// obstacle in the clearance checks.
	/// </summary>
	private readonly int _obstacleMask = LayerMask.GetMask("Default", "static_solid", "piece", "Default_small");
	private readonly List<Vector3> _pathScratch = new();
	private Phase _phase;
	private float _pauseTimer;
	private float _stillTime;
	private float _nextStepAway;
	private float _lastUpdate;
	private Vector3 _destination;

	/// <summary>How many of the best-scored spots are checked with the pathfinder.</summary>
	private const int MaxWalkChecks = 4;

	/// <summary>Reused every pick: score, spot and distance from the worker.</summary>
	private readonly List<(float Score, Vector3 Point, float Travel)> _picks;

	public WorkerWander(Transform transform, MonsterAI ai, WorkerNavigator navigator, Func<Vector3, float> nearestOther)
	{
		_transform = transform;
		_ai = ai;
		_navigator = navigator;
		_nearestOther = nearestOther;
		_pauseTimer = UnityEngine.Random.Range(1f, 4f);
		_lastUpdate = -1f;
		_picks = new List<(float, Vector3, float)>();
	}

	/// <summary>Pausing, still for a while and updated recently: safe to turn to the player.</summary>
	public bool CanFacePlayer => _phase == Phase.Pause && _stillTime >= FacePlayerAfter && Time.time - _lastUpdate < ResumeGap;

	/// <summary>Advances the loiter by one frame; always returns true.</summary>
	public bool Update(float dt, Vector3 home)
	{
		// After a gap of more than 0.5 s, an old walk or pause is dropped and the loiter restarts
		// with a 1–3 s pause. Because _lastUpdate starts at -1, the first call always takes this
		// branch.
		if (Time.time - _lastUpdate > ResumeGap)
		{
			StartPause(UnityEngine.Random.Range(1f, 3f));
		}
		_lastUpdate = Time.time;
		if (_phase == Phase.Walk)
		{
			Walk(dt);
			return true;
		}
		Pause(dt, home);
		return true;
	}

	private void StartPause(float seconds)
	{
		_ai.StopMoving();
		_phase = Phase.Pause;
		_pauseTimer = seconds;
		_stillTime = 0f;
	}

	private void StartPause()
	{
		// Mathf.Max keeps the range valid when the configured max is below the min; the pause then
		// lasts exactly the min.
		StartPause(UnityEngine.Random.Range(WorkerConfig.WanderPauseMin.Value, Mathf.Max(WorkerConfig.WanderPauseMin.Value, WorkerConfig.WanderPauseMax.Value)));
	}

	private void Pause(float dt, Vector3 home)
	{
		_ai.StopMoving();
		_pauseTimer -= dt;
		_stillTime += dt;
		Player player = Player.GetClosestPlayer(_transform.position, WorkerConfig.PersonalSpace.Value);
		// Checked before the pause timer, so a close player can cut a pause short. The cooldown is
		// set even when no step-away spot is found, so at most one attempt is made every 2 s.
		if (player != null && Time.time >= _nextStepAway)
		{
			_nextStepAway = Time.time + StepAwayCooldown;
			if (TryStepAway(home, player.transform.position, out var away))
			{
				BeginWalk(away);
				return;
			}
		}
		if (_pauseTimer > 0f)
		{
			return;
		}
		if (TryPick(home, MinTravel, out var best))
		{
			BeginWalk(best);
		}
		else
		{
			// No usable spot; try again after a 2–4 s pause.
			StartPause(UnityEngine.Random.Range(2f, 4f));
		}
	}

	private void BeginWalk(Vector3 destination)
	{
		_destination = destination;
		_navigator.BeginPoint(destination, ArriveTolerance);
		_phase = Phase.Walk;
		_stillTime = 0f;
	}

	private void Walk(float dt)
	{
		// Aborts the walk if any player is within 1.2 m of the worker or stands within 1.5 m of
		// the destination.
		if (Player.GetClosestPlayer(_transform.position, PlayerBlockingWalk) != null || NearestPlayerDistance(_destination) < ClearanceDistance)
		{
			StartPause(UnityEngine.Random.Range(1f, 2.5f));
			return;
		}
		NavResult result = _navigator.Step(dt);
		// Arrival and failure both end the walk the same way, with a configured pause.
		if (result != NavResult.Moving)
		{
			StartPause();
		}
	}

	private static float NearestPlayerDistance(Vector3 point)
	{
		float nearest = float.MaxValue;
		foreach (Player player in Player.GetAllPlayers())
		{
			nearest = Mathf.Min(nearest, Vector3.Distance(player.transform.position, point));
		}
		return nearest;
	}

	/// <summary>
	/// Scores random spots around home and walk-checks the best few, best first.
	/// </summary>
	private bool TryPick(Vector3 home, float minTravel, out Vector3 best)
	{
		best = Vector3.zero;
		float radius = Mathf.Min(WorkerConfig.WanderRadius.Value, WorkerConfig.JobRadius.Value);
		_picks.Clear();
		Vector3 from = _transform.position;
		for (int i = 0; i < Candidates; i++)
		{
			float r = UnityEngine.Random.value;
			// Squaring r biases spots toward home: with radius 10, r = 0.5 gives 2.5 m and r = 0.9
			// gives 8.1 m.
			float dist = radius * r * r;
			float angle = UnityEngine.Random.Range(0f, (float)Math.PI * 2f);
			Vector3 candidate = home + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * dist;
			float travel = Utils.DistanceXZ(candidate, from);
			if (travel < minTravel)
			{
				continue;
			}
			// The probe starts 2 m above home's height, not the candidate's, and casts 10 m down.
			// Ground is only found between home.y + 2 and home.y - 8, and the next check narrows
			// that to ±4 m.
			Vector3 probe = new(candidate.x, home.y + 2f, candidate.z);
			if (!Physics.Raycast(probe, Vector3.down, out var ground, 10f, _groundMask))
			{
				continue;
			}
			Vector3 spot = ground.point;
			if (Mathf.Abs(spot.y - home.y) > MaxHeightDifference)
			{
				continue;
			}
			if (Floating.GetLiquidLevel(spot, 1f) > spot.y)
			{
				continue;
			}
			if (UnreachableSpots.IsKnown(spot))
			{
				continue;
			}
			float playerDistance = NearestPlayerDistance(spot);
			float workerDistance = _nearestOther(spot);
			if (playerDistance < PlayerKeepOut || workerDistance < WorkerSpace)
			{
				continue;
			}
			if (!IsOpen(spot))
			{
				continue;
			}
			// Closer to home, farther from players (capped at 10 m) and from workers (capped at 8
			// m) scores higher. Example: dist 5 of radius 10, player 20 m, worker 4 m gives 1 + 1
			// + 0.5 = 2.5, plus up to 0.3 jitter.
			float score = 2f * (1f - dist / radius) + Mathf.Min(playerDistance, 10f) / 10f + Mathf.Min(workerDistance, 8f) / 8f + UnityEngine.Random.Range(0f, 0.3f);
			_picks.Add((score, spot, travel));
		}
		_picks.Sort((a, b) => b.Score.CompareTo(a.Score));
		int checks = 0;
		foreach (var (_, point, travel) in _picks)
		{
			// Only the four best-scored spots are path-checked; if none passes, the pick fails.
			if (checks++ >= MaxWalkChecks)
			{
				break;
			}
			if (IsWalkable(from, point, travel))
			{
				best = point;
				_picks.Clear();
				return true;
			}
		}
		_picks.Clear();
		return false;
	}

	/// <summary>
	/// Picks a close spot that puts real distance from a nearby player: how a worker steps off instead of standing on them.
	/// </summary>
	private bool TryStepAway(Vector3 home, Vector3 from, out Vector3 best)
	{
		best = Vector3.zero;
		Vector3 here = _transform.position;
		Vector3 direction = here - from;
		direction.y = 0f;
		// If the worker stands almost on the player's position (within 0.1 m horizontally), there
		// is no away direction, so it steps along its facing instead.
		direction = direction.sqrMagnitude > 0.01f ? direction.normalized : _transform.forward;
		float nearest = Utils.DistanceXZ(here, from);
		// Each accepted spot raises target to its player distance, so later candidates must beat
		// it and best ends as the spot farthest from players. The return is true only if at least
		// one candidate was accepted.
		float target = nearest + ClearanceDistance;
		float limit = WorkerConfig.JobRadius.Value;
		for (int i = 0; i < Candidates; i++)
		{
			Quaternion swing = Quaternion.Euler(0f, UnityEngine.Random.Range(-80f, 80f), 0f);
			// Candidates lie 4–8 m away, within ±80° of the direction away from the player.
			Vector3 candidate = here + swing * direction * UnityEngine.Random.Range(StepAwayTravel, 8f);
			if (Utils.DistanceXZ(candidate, home) > limit)
			{
				continue;
			}
			if (!Physics.Raycast(new Vector3(candidate.x, here.y + 2f, candidate.z), Vector3.down, out var ground, 10f, _groundMask))
			{
				continue;
			}
			Vector3 spot = ground.point;
			float playerDistance = NearestPlayerDistance(spot);
			if (playerDistance <= target || Mathf.Abs(spot.y - home.y) > MaxHeightDifference)
			{
				continue;
			}
			if (Floating.GetLiquidLevel(spot, 1f) > spot.y || UnreachableSpots.IsKnown(spot))
			{
				continue;
			}
			if (Physics.CheckCapsule(spot + Vector3.up * 0.5f, spot + Vector3.up * 1.4f, 0.4f, _obstacleMask))
			{
				continue;
			}
			if (!IsWalkable(here, spot, Vector3.Distance(here, spot)))
			{
				continue;
			}
			target = playerDistance;
			best = spot;
		}
		return target > nearest + ClearanceDistance;
	}

	/// <summary>
	/// A spot is open when a worker fits there and at most one of the rays around it hits an obstacle close by.
	/// </summary>
	private bool IsOpen(Vector3 spot)
	{
		// Capsule of radius 0.4 m from 0.5 m to 1.4 m above the spot: something occupies the
		// worker's body space.
		if (Physics.CheckCapsule(spot + Vector3.up * 0.5f, spot + Vector3.up * 1.4f, 0.4f, _obstacleMask))
		{
			return false;
		}
		Vector3 chest = spot + Vector3.up * 0.8f;
		int blocked = 0;
		for (int i = 0; i < ClearanceRays; i++)
		{
			float angle = i * (float)Math.PI * 2f / ClearanceRays;
			Vector3 direction = new(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
			// Because of the &&, blocked only counts rays that hit; the second hit returns false.
			if (Physics.Raycast(chest, direction, ClearanceDistance, _obstacleMask) && ++blocked > MaxBlockedRays)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// A path alone may lead to a spot past a wall; the length check rejects long detours.
	/// </summary>
	private bool IsWalkable(Vector3 from, Vector3 spot, float straight)
	{
		if (!WorkerPaths.GetPath(from, spot, _pathScratch, _ai.m_pathAgentType, requireFullPath: true) || _pathScratch.Count == 0)
		{
			return false;
		}
		float length = 0f;
		for (int i = 1; i < _pathScratch.Count; i++)
		{
			length += Vector3.Distance(_pathScratch[i - 1], _pathScratch[i]);
		}
		// Example: straight 5 m allows a path of up to 13 m. The path's last point must also end
		// within 1.5 m of the spot horizontally.
		return length <= 2f * straight + 3f && Utils.DistanceXZ(_pathScratch[_pathScratch.Count - 1], spot) < ClearanceDistance;
	}
}

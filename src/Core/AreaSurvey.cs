using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace DvergrWorkers.Core;

/// <summary>
/// Answers "what is around this point?" by asking a grid of points inside a radius, a spot each.
/// </summary>
/// <remarks>
/// Probing the world is slow, so the grid is spread over several frames (<see cref="Continue"/>).
/// While a scan is running, <see cref="Spots"/> still holds the last completed scan; only once the new
/// scan is complete does it take its place.
/// </remarks>
internal abstract class AreaSurvey<TSpot>
{
    private const double BudgetPerFrame = 2.0; // the most a scan may spend on one frame, in milliseconds

    private readonly Stopwatch _watch = new Stopwatch();
    private List<TSpot> _done = new List<TSpot>(); // what the worker plans by, until the next scan completes
    private List<TSpot> _next = new List<TSpot>(); // the scan in progress, growing

    private Vector3 _doneHome; // the centre of the last completed scan
    private float _completedAt = -1f; // -1 until the first scan has finished
    private int _index = -1;          // -1 when no scan is running
    private float _doneRadius;
    private float _doneSetting, _setting; // whatever else the scan depends on
    private int _side;

    protected AreaSurvey() { }

    protected abstract float GridStep { get; }
    protected abstract float MaxAge { get; }
    protected abstract void Survey(Vector3 gridPoint, List<TSpot> into);

    /// <summary>The centre of the scan.</summary>
    protected Vector3 Home { get; private set; }

    protected float Radius { get; private set; }

    /// <summary>The farthest from <see cref="Home"/>, measured horizontally, that a spot is kept.</summary>
    protected float MaxDistance { get; private set; }

    public bool Ready
    {
        get { return _completedAt >= 0f; }
    }

    public IReadOnlyList<TSpot> Spots
    {
        get { return _done; }
    }

    /// <param name="setting">Whatever else the area depends on, so that changing it also starts a new scan.</param>
    public void RefreshIfStale(Vector3 home, float radius, float maxDistance, float setting = 0f)
    {
        // A running scan is never restarted; new arguments only count once it has completed.
        if (_index >= 0)
        {
            return;
        }

        // Unity's Vector3 == compares with a small tolerance.
        if (Ready && Time.time - _completedAt <= MaxAge &&
            home == _doneHome && Mathf.Approximately(radius, _doneRadius) && Mathf.Approximately(setting, _doneSetting))
        {
            return;
        }

        _next.Clear();
        _index = 0;
        Home = home;
        Radius = radius;
        MaxDistance = maxDistance;
        _setting = setting;
        // Points per side, both edges included: radius 10 with a step of 2 gives 11, so 121 points
        // from home-10 to home+10 on x and z.
        _side = Mathf.FloorToInt(2f * radius / GridStep) + 1;
    }

    /// <summary>What ran past the frame's budget is carried on to the next one.</summary>
    public void Continue()
    {
        if (_index < 0 || ZoneSystem.instance == null)
        {
            return;
        }

        int total = _side * _side;

        _watch.Restart();
        // The budget is checked before each point, so at least one point is probed every frame,
        // even when one probe alone exceeds it.
        while (_index < total && _watch.Elapsed.TotalMilliseconds < BudgetPerFrame)
        {
            int at = _index++;
            // Row by row: at % _side walks x, at / _side walks z; y stays at the home height.
            var point = new Vector3(Home.x - Radius + at % _side * GridStep, Home.y, Home.z - Radius + at / _side * GridStep);
            Survey(point, _next);
        }

        if (_index < total)
        {
            return;
        }

        (_done, _next) = (_next, _done);
        _next.Clear();
        _completedAt = Time.time;
        _doneHome = Home;
        _doneRadius = Radius;
        _doneSetting = _setting;
        _index = -1;
    }
}

using DvergrWorkers.Beds;
using DvergrWorkers.Core;
using UnityEngine;

namespace DvergrWorkers.Finder;

/// <summary>
/// Guides the local player to the worker of a bed with a marker, an optional trail and an optional glow,
/// until the player arrives, the time runs out, or the worker stays out of reach for too long.
/// When the worker is unloaded no marker can reach it, so the finder says so
/// rather than pointing at the ground.
/// </summary>
internal static class WorkerFinder
{
    /// <summary>
    /// The emission colour laid on the worker while it glows; its brightness pulses over time.
    /// </summary>
    internal static readonly Color Green = new Color(0.42f, 1f, 0.5f);

    /// <summary>
    /// Looked up once, since the glow sets this shader property on every frame.
    /// </summary>
    private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

    private const float LostAfter = 5f; // seconds a worker may stay out of reach before the finder gives up

    private static string _bedId = "";
    private static string _workerName = "";
    private static float _startedAt;
    /// <summary>
    /// Below zero while the worker is in reach; otherwise the moment it was first missed.
    /// </summary>
    private static float _missingSince = -1f;
    private static float _glowRefresh;
    private static GameObject _glowing; // the body carrying our overlay; the overlay itself is shared

    private static readonly FinderMarker Marker = new FinderMarker();
    private static readonly FinderTrail Trail = new FinderTrail();

    public static bool IsFinding(string bedId)
    {
        // An empty id means the finder is off; the length check keeps an empty id from matching
        // it.
        return _bedId.Length > 0 && _bedId == bedId;
    }

    /// <summary>Switches the finder on for this worker, or off if it was already on for them.</summary>
    public static void Toggle(WorkerBed bed, Humanoid user)
    {
        string bedId = bed.BedId;

        if (IsFinding(bedId))
        {
            Stop();
            return;
        }

        // Only a loaded worker can be marked, so for an unloaded one the player gets a message and
        // nothing starts.
        WorkerBrain brain = WorkerBrain.FindLoaded(bedId);
        if (brain == null)
        {
            user.Message(MessageHud.MessageType.Center, Text.Show(Text.Of("$dw_msg_not_around", bed.Role.WorkerName)));
            return;
        }

        // Already within arrival distance: finding would end on the next frame, so the player is
        // told instead.
        if (Vector3.Distance(user.transform.position, brain.transform.position) <= WorkerConfig.FinderArriveDistance.Value)
        {
            user.Message(MessageHud.MessageType.Center, Text.Show(Text.Of("$dw_msg_right_here", bed.Role.WorkerName)));
            return;
        }

        // Clears any marker, trail and glow left from another worker before taking this one.
        Stop();
        _bedId = bedId;
        _workerName = bed.Role.WorkerName;
        _startedAt = Time.time;
        _missingSince = -1f;

        user.Message(MessageHud.MessageType.Center, Text.Show(Text.Of("$dw_msg_follow_arrows", _workerName)));
    }

    public static void Stop()
    {
        _bedId = "";
        Marker.Hide();
        Trail.Hide();
        StopGlow();
    }

    public static void LateUpdate(float dt)
    {
        if (_bedId.Length == 0)
        {
            return;
        }

        Player player = Player.m_localPlayer;
        // With no living local player there is nothing to point from, so the finding ends.
        if (player == null || player.IsDead())
        {
            Stop();
            return;
        }

        WorkerBrain brain = WorkerBrain.FindLoaded(_bedId);
        if (brain == null)
        {
            Marker.Hide();
            Trail.Hide();
            StopGlow();

            // The clock starts on the first frame without the worker and is reset as soon as it is
            // back, so only LostAfter seconds out of reach in a row end the finding.
            if (_missingSince < 0f)
            {
                _missingSince = Time.time;
            }
            else if (Time.time - _missingSince > LostAfter)
            {
                End(player, Text.Of("$dw_msg_lost_track", _workerName));
            }
            return;
        }

        _missingSince = -1f;

        float distance = Vector3.Distance(player.transform.position, brain.transform.position);
        if (distance <= WorkerConfig.FinderArriveDistance.Value)
        {
            End(player, Text.Of("$dw_msg_found", _workerName));
            return;
        }

        // Zero or less means no time limit.
        float timeout = WorkerConfig.FinderTimeout.Value;
        if (timeout > 0f && Time.time - _startedAt > timeout)
        {
            End(player, Text.Of("$dw_msg_stopped_showing", _workerName));
            return;
        }

        Marker.Show(brain, _workerName, distance);

        if (WorkerConfig.FinderTrail.Value)
        {
            Trail.Show(player.transform.position, brain.transform.position, dt);
        }
        else
        {
            Trail.Hide();
        }

        if (WorkerConfig.FinderGlow.Value)
        {
            Glow(brain.gameObject, dt);
        }
        else
        {
            StopGlow();
        }
    }

    private static void End(Player player, string message)
    {
        Stop();
        player.Message(MessageHud.MessageType.Center, Text.Show(message));
    }

    // The overlay's materials are refreshed at most once a second; in between only the colour changes.
    private static void Glow(GameObject worker, float dt)
    {
        // A different body, whether another worker or the same one reloaded: the old overlay is
        // reset first and the new one refreshed at once.
        if (_glowing != worker)
        {
            StopGlow();
            _glowing = worker;
            _glowRefresh = 0f;
        }

        _glowRefresh -= dt;
        bool refresh = _glowRefresh <= 0f;
        if (refresh)
        {
            _glowRefresh = 1f;
        }

        // Pulses between 0.25 and 0.6 of Green; sin(4t) repeats every 2π/4, about 1.57 seconds.
        float level = Mathf.Lerp(0.25f, 0.6f, (Mathf.Sin(Time.time * 4f) + 1f) * 0.5f);
        MaterialMan.instance.SetValue(worker, EmissionColor, Green * level, refresh);
    }

    private static void StopGlow()
    {
        // MaterialMan may be absent; _glowing is cleared either way so a stale body is never reset
        // later.
        if (_glowing != null && MaterialMan.instance != null)
        {
            MaterialMan.instance.ResetValue(_glowing, EmissionColor);
        }

        _glowing = null;
    }
}

/*
 * Keeps one worker alive per bed and shows the bed's state. Every three seconds the owner of the
 * bed's ZDO gives the bed an id if it has none and checks whether a worker bound to that id is
 * loaded. If none is, it scans all network objects over several frames for one, and spawns a new
 * worker beside the bed when none turns up. The bed also measures a sleep spot from its meshes for
 * walking workers, builds hover text with status, location and chest counts, and toggles a paused
 * flag by RPC. A static list of loaded beds serves lookups by id and by role near a point.
 */
namespace DvergrWorkers.Beds;

using System;
using System.Collections.Generic;
using DvergrWorkers.Core;
using DvergrWorkers.Finder;
using DvergrWorkers.Logistics;
using DvergrWorkers.Prefabs;
using UnityEngine;

/// The worker's bed: the placeable, its hover text, and the spawning and
/// respawning of its worker.
public class WorkerBed : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// ZDO keys; BedIdKey is written both on the bed and on its worker, and BornKey and HomeKey go
    /// on the worker, which is how a worker is tied to its bed.
    /// </summary>
    public const string BedIdKey = "DW_BedId";
    public const string BornKey = "DW_Born";
    public const string SpawnedKey = "DW_Spawned";
    public const string VariantKey = "DW_Variant";
    public const string HomeKey = "DW_Home";
    public const string StatusKey = "DW_Status";

    /// <summary>
    /// Holds each bed that had a ZDO in Awake, until it is destroyed; every lookup below is a
    /// linear scan of it.
    /// </summary>
    private static readonly List<WorkerBed> Instances = [];
    public string RoleName = "";
    private WorkerRole? _role;

    /// <summary>
    /// Looked up from RoleName on first use and then cached, so a later change to RoleName is not
    /// seen.
    /// </summary>
    internal WorkerRole Role => _role ??= WorkerRoles.Get(RoleName)!;

    private const float CheckInterval = 3.0f;
    private ZNetView _nview = null!;
    private float _checkTimer;
    /// <summary>
    /// -1 means the worker is not counted as missing; otherwise it holds the Time.time at which it
    /// was first found absent, timing the respawn delay.
    /// </summary>
    private float _missingSince = -1f;

    // The sleep spot: measured from the bed's meshes once and remembered
    // until the bed moves.
    private bool _sleepSpotKnown;
    /// <summary>
    /// The bed position the cached spot was measured at; a different position forces a new
    /// measurement.
    /// </summary>
    private Vector3 _sleepSpotFor;
    private Vector3 _sleepCentre;
    private Vector3 _sleepAxis;
    private float _sleepHalfLength;

    private void Awake()
    {
        // A bed without a ZDO never joins Instances and never registers the pause RPC.
        _nview = GetComponent<ZNetView>();
        if (_nview != null && _nview.GetZDO() != null)
        {
            Instances.Add(this);
            _nview.Register<bool>(SetPausedRpc, RPC_SetPaused);
        }
    }

    // Whether the worker of this bed has taken a break: set through an RPC,
    // so the owner of the bed's ZDO writes it.
    public const string PausedKey = "DW_Paused";
    private const string SetPausedRpc = "DW_SetPaused";

    /// <summary>
    /// Readable on any client; false while the view is not valid.
    /// </summary>
    public bool IsPaused => _nview != null && _nview.IsValid() && _nview.GetZDO().GetBool(PausedKey);

    /// Alt-use on the bed: take a break from working, or go back to it.
    /// Only for someone with access to the bed's area.
    internal void TogglePaused(Humanoid user)
    {
        if (_nview == null || !_nview.IsValid()) { return; }

        // The access check uses the bed's position with radius zero; without access nothing
        // changes and no message is shown.
        var hasAccess = PrivateArea.CheckAccess(transform.position, 0f, true, false);
        if (!hasAccess) { return; }

        // The new value is the inverse of the current ZDO value and is sent to the owner; the
        // message below uses this intended value without waiting for the RPC to land.
        var pause = !IsPaused;
        _nview.InvokeRPC(SetPausedRpc, pause);

        var key = "$dw_msg_back_to_work";
        if (pause)
        {
            // If the worker is loaded and busy, the message says the break begins after its
            // current round.
            var worker = WorkerBrain.FindLoaded(BedId);
            key = worker != null && worker.IsWorking
                ? "$dw_msg_break_after_round"
                : "$dw_msg_taking_break";
        }

        user.Message(
            MessageHud.MessageType.Center,
            Text.Show(Text.Of(key, Role.WorkerName)));
    }

    private void RPC_SetPaused(long sender, bool paused)
    {
        // Only the owner writes the flag; other receivers of the call do nothing.
        if (_nview.IsOwner()) { _nview.GetZDO().Set(PausedKey, paused); }
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
    }

    public string BedId
    {
        get
        {
            // Empty while the view is invalid or before the owner has assigned an id in Update.
            if (_nview == null || !_nview.IsValid()) { return ""; }
            return _nview.GetZDO().GetString(BedIdKey);
        }
    }

    internal static bool HasBedNearby(WorkerRole role, Vector3 point, float radius)
    {
        foreach (var bed in Instances)
        {
            // Roles are compared by reference to the shared WorkerRoles instances, and distance is
            // horizontal only, so height is ignored.
            if (bed != null && ReferenceEquals(bed.Role, role) &&
                Utils.DistanceXZ(bed.transform.position, point) <= radius)
            {
                return true;
            }
        }
        return false;
    }

    public static bool IsLoaded(string bedId) => FindLoaded(bedId) != null;

    public static WorkerBed? FindLoaded(string bedId)
    {
        // An empty id returns null at once, so beds still without an id are never matched.
        if (bedId.Length == 0) { return null; }
        foreach (var bed in Instances)
        {
            if (bed != null && bed.BedId == bedId) { return bed; }
        }
        return null;
    }

    // The spot the worker walks to: the nearest point of the sleep spot's
    // footprint to the given position, pushed out by a small margin towards it.
    // Returns the horizontal distance to that footprint.
    internal float NearestEdge(Vector3 from, out Vector3 edge)
    {
        if (!TryGetSleepSpot(out var centre, out var axis, out var halfLength))
        {
            edge = transform.position;
            return Utils.DistanceXZ(from, edge);
        }

        const float margin = 0.4f;

        // Horizontal unit vector across the bed, at right angles to the long axis.
        var across = Vector3.Cross(Vector3.up, axis);

        var toHead = Vector3.ProjectOnPlane(from - centre, Vector3.up);
        // The horizontal offset from the centre is split into along and across parts, each clamped
        // to the half-extent, giving the nearest point of the rectangle. With halfLength 1 and a
        // point 3 m straight along the axis, along clamps to 1, so the nearest point is the end of
        // the bed.
        var along = Mathf.Clamp(Vector3.Dot(toHead, axis), -halfLength, halfLength);
        // _halfWidth comes from MeasureSleepSpot and stays 0.5 when no mesh was found.
        var side = Mathf.Clamp(Vector3.Dot(toHead, across), -_halfWidth, _halfWidth);
        var nearest = centre + axis * along + across * side;
        nearest.y = from.y;

        var offset = Vector3.ProjectOnPlane(from - nearest, Vector3.up);
        var distance = offset.magnitude;
        // The edge is pushed 0.4 m out towards the caller; a caller 2.6 m from the rectangle gets
        // an edge 0.4 m outside it. At or inside the rectangle there is no direction, so the
        // nearest point itself is used. The returned distance is to the rectangle, not to the
        // edge.
        edge = distance > 0.01f ? nearest + (offset / distance) * margin : nearest;
        return distance;
    }

    internal bool TryGetSleepSpot(out Vector3 centre, out Vector3 axis, out float halfLength)
    {
        // The cache is keyed only on exact position; a rotation without a move keeps the old spot.
        if (_sleepSpotKnown && transform.position == _sleepSpotFor)
        {
            centre = _sleepCentre;
            axis = _sleepAxis;
            halfLength = _sleepHalfLength;
            return true;
        }

        // Whatever MeasureSleepSpot yields, even its fallback, is cached and reported as found.
        MeasureSleepSpot(out centre, out axis, out halfLength);
        _sleepSpotKnown = true;
        _sleepSpotFor = transform.position;
        _sleepCentre = centre;
        _sleepAxis = axis;
        _sleepHalfLength = halfLength;
        return true;
    }

    private bool MeasureSleepSpot(out Vector3 centre, out Vector3 axis, out float halfLength)
    {
        // Fallbacks used when no mesh renderer is found.
        centre = transform.position;
        axis = transform.forward;
        halfLength = 1.0f;

        var renderers = GetComponentsInChildren<MeshRenderer>();
        var any = false;
        var bounds = new Bounds();
        foreach (var meshRenderer in renderers)
        {
            var b = meshRenderer.bounds;
            // The eight corners of each renderer's world-space box are picked by the three bits of
            // corner and moved into bed-local space, so the combined box lines up with the bed
            // rather than the world axes.
            for (var corner = 0; corner < 8; corner++)
            {
                var p = b.center + Vector3.Scale(b.extents, new Vector3(
                    (corner & 1) == 0 ? -1 : 1,
                    (corner & 2) == 0 ? -1 : 1,
                    (corner & 4) == 0 ? -1 : 1));
                var local = transform.InverseTransformPoint(p);
                // The first corner seeds a zero-size box; a default Bounds would also enclose the
                // local origin.
                if (any) { bounds.Encapsulate(local); }
                else { bounds = new Bounds(local, Vector3.zero); any = true; }
            }
        }

        if (!any)
        {
            // Model without a mesh: the bed itself.
            centre = centre + Vector3.up * 0.5f;
            return true;
        }

        // The centre is the middle of the top face of the local box.
        var top = bounds.center;
        top.y = bounds.max.y;
        centre = transform.TransformPoint(top);
        // Along the long side, whatever way round the meshes happen to be.
        axis = transform.TransformDirection(
            bounds.size.x > bounds.size.z ? Vector3.right : Vector3.forward);
        axis = Vector3.ProjectOnPlane(axis, Vector3.up).normalized;
        var scale = Mathf.Abs(transform.lossyScale.x);
        // Local sizes are scaled by the absolute x of lossyScale; a 2.2 by 1.1 box at scale 1
        // gives halfLength 1.1 and halfWidth 0.55.
        halfLength = Mathf.Max(bounds.size.x, bounds.size.z) * 0.5f * scale;
        _halfWidth = Mathf.Min(bounds.size.x, bounds.size.z) * 0.5f * scale;
        return true;
    }

    private float _halfWidth = 0.5f;

    private int _scanSector = -1;       // -1 when idle; else the next sector to scan
    private string _scanBedId = "";
    /// <summary>
    /// One unit is charged per sector plus one per ZDO in it.
    /// </summary>
    private const int ScanBudgetPerFrame = 40000;
    /// <summary>
    /// Prefab hashes of this role's worker variants, built once on the first scan.
    /// </summary>
    private HashSet<int>? _workerHashes;

    private void Update()
    {
        // Only the ZDO owner checks and spawns; losing ownership drops any scan in progress.
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
        {
            _scanSector = -1;
            return;
        }

        // While a scan runs, the timer is paused and each frame resumes the scan.
        if (_scanSector >= 0)
        {
            ContinueScan();
            return;
        }

        _checkTimer -= Time.deltaTime;
        if (_checkTimer > 0.0f) { return; }
        _checkTimer = CheckInterval;

        var zdo = _nview.GetZDO();
        var bedId = zdo.GetString(BedIdKey);
        if (string.IsNullOrEmpty(bedId))
        {
            // The owner creates the id lazily, as 32 hex digits.
            bedId = Guid.NewGuid().ToString("N");
            zdo.Set(BedIdKey, bedId);
        }

        // A loaded worker clears the missing time, so the respawn delay starts over at the next
        // absence.
        if (WorkerBrain.IsLoaded(bedId))
        {
            _missingSince = -1f;
            return;
        }

        if (_missingSince < 0f) { _missingSince = Time.time; }
        // Once a worker has been spawned, a respawn waits until it has been absent for
        // RespawnDelay; the first spawn does not wait.
        if (zdo.GetBool(SpawnedKey) && Time.time - _missingSince < WorkerConfig.RespawnDelay.Value)
        {
            return;
        }

        _scanSector = 0;
        _scanBedId = bedId;
        ContinueScan();
    }

    private void ContinueScan()
    {
        var zdoMan = ZDOMan.instance;
        // Without a ZDOMan the scan is dropped, and the next timed check starts over.
        if (zdoMan == null) { _scanSector = -1; return; }
        if (_workerHashes == null)
        {
            _workerHashes = [];
            for (var i = 0; i < WorkerPrefabs.Variants.Length; i++)
            {
                // One hash per variant index, from this bed's role's prefab names.
                _workerHashes.Add(Role.WorkerPrefabFor(i).GetStableHashCode());
            }
        }

        var sectors = zdoMan.m_objectsBySector;
        var budget = ScanBudgetPerFrame;
        // The budget is only checked between sectors, so a frame may overrun it by one sector:
        // with 10 left and a 50-object sector, it ends at -41.
        while (_scanSector < sectors.Length && budget > 0)
        {
            var list = sectors[_scanSector++];
            budget--;
            if (list is null) { continue; }
            budget -= list.Count;
            if (ContainsWorker(list))
            {
                FinishScan(found: true);
                return;
            }
        }

        // The budget ran out before the last sector; _scanSector stays set so Update resumes here
        // next frame.
        if (_scanSector < sectors.Length) { return; }     // budget spent; carry on next frame

        // Portal objects are searched as well, after all sectors.
        foreach (var portal in zdoMan.m_portalObjects.Values)
        {
            if (ContainsWorker(portal))
            {
                FinishScan(found: true);
                return;
            }
        }
        FinishScan(found: false);
    }

    private bool ContainsWorker(List<ZDO> zdos)
    {
        foreach (var zdo in zdos)
        {
            // The cheap prefab hash test runs first; a match also needs a valid ZDO carrying this
            // bed's id.
            if (_workerHashes!.Contains(zdo.GetPrefab())
                && zdo.IsValid()
                && zdo.GetString(BedIdKey) == _scanBedId)
            {
                return true;
            }
        }
        return false;
    }

    private void FinishScan(bool found)
    {
        _scanSector = -1;
        _checkTimer = CheckInterval;

        // The worker may have loaded during a scan lasting several frames, so the check is
        // repeated. A worker that exists but is not loaded restarts the respawn delay from now.
        if (found || WorkerBrain.IsLoaded(_scanBedId))
        {
            _missingSince = Time.time;
            return;
        }

        SpawnWorker(_scanBedId);
        // Reset so the next absence starts a fresh wait.
        _missingSince = -1.0f;
    }

    private void SpawnWorker(string bedId)
    {
        var zdo = _nview.GetZDO();
        // The variant is stored on the bed so respawns keep the same one; a missing or
        // out-of-range value is rolled again.
        var variant = zdo.GetInt(VariantKey, -1);
        if (variant < 0 || variant >= WorkerPrefabs.Variants.Length)
        {
            variant = UnityEngine.Random.Range(0, WorkerPrefabs.Variants.Length);
            zdo.Set(VariantKey, variant);
        }

        var prefab = Role.WorkerPrefabFor(variant);
        var go = ZNetScene.instance.GetPrefab(prefab);
        if (go == null)
        {
            // SpawnedKey stays unset and FinishScan resets the missing time, so the next check
            // three seconds later tries again.
            DvergrWorkersPlugin.Log.LogError($"Worker prefab not registered: {prefab}");
            return;
        }

        var pos = FindSpawnPoint();
        var rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);

        var worker = UnityEngine.Object.Instantiate(go, pos, rot);
        var wnview = worker.GetComponent<ZNetView>();
        var wzdo = wnview.GetZDO();
        // These keys bind the worker to this bed and home position before the brain is told below.
        wzdo.Set(BedIdKey, bedId);
        wzdo.Set(BornKey, ZNet.instance.GetTime().Ticks);
        wzdo.Set(HomeKey, transform.position);
        wzdo.Set(ZDOVars.s_spawnPoint, transform.position);
        // From now on respawns wait for RespawnDelay.
        _nview.GetZDO().Set(SpawnedKey, true);

        worker.GetComponent<WorkerBrain>()?.OnBound();

        DvergrWorkersPlugin.Log.LogInfo($"{Role.Title} Dvergr spawned at {pos}");
    }

    // Stand it beside the bed, not underground.
    private Vector3 FindSpawnPoint()
    {
        var mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
        const float standingHeight = 1.5f;
        var basePos = transform.position;

        // Eight samples 1.5 m from the bed, 45° apart, starting along the bed's own right side.
        // Each casts down 4 m from 1.5 m above the bed, so ground down to 2.5 m below the bed can
        // be hit.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var angle = attempt * Mathf.PI * 0.25f;
            var offset = Quaternion.Euler(0f, transform.eulerAngles.y, 0f)
                       * new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 1.5f;
            var sample = basePos + offset;
            sample.y = basePos.y + 1.5f;

            if (!Physics.Raycast(sample, Vector3.down, out var hit, 4.0f, mask)) { continue; }
            // Ground more than 1.5 m above or below the bed is rejected.
            if (Mathf.Abs(hit.point.y - basePos.y) > 1.5f) { continue; }                    // can't stand there

            // A 0.4 m capsule from 0.5 m to 1.4 m above the hit must be clear of the same layers.
            if (Physics.CheckCapsule(
                    hit.point + Vector3.up * 0.5f,
                    hit.point + Vector3.up * (standingHeight - 0.1f),
                    0.4f, mask))
            {
                continue;                                                                   // something there already
            }
            return hit.point + Vector3.up * 0.1f;
        }
        // When no sample fits, the worker appears 0.5 m above the bed's origin.
        return transform.position + Vector3.up * 0.5f;
    }

    // -----------------------------------------------------------------------
    // Hoverable / Interactable
    // -----------------------------------------------------------------------

    public string GetHoverText()
    {
        var status = "$dw_status_no_worker";
        var where = "";
        WorkerBrain? worker = null;

        if (_nview != null && _nview.IsValid())
        {
            worker = WorkerBrain.FindLoaded(BedId);
            // An invalid view shows no worker; a valid bed whose worker is not loaded shows that
            // it is waiting.
            status = worker != null ? worker.GetStatus() : "$dw_status_waiting_for_worker";
            where = PauseLine(worker) + WhereLine(worker);
        }

        var text = $"{Text.Show(Text.Of("$dw_bed_title", Role.WorkerName))}\n<color=#cccccc>{Text.Show(status)}</color>{where}" + ChestLines();

        if (worker != null)
        {
            // The use hint is shown only while the worker is loaded, although Interact toggles the
            // finder either way.
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] " +
                    (WorkerFinder.IsFinding(BedId) ? "$dw_stop_showing_way" : "$dw_show_way");
        }

        text += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " +
                (IsPaused ? "$dw_back_to_work" : "$dw_take_break");

        // Localizing the whole text replaces every $ token, including the key names in the hints.
        return Localization.instance.Localize(text);
    }

    internal static string BreakColour => "#e8c06a";

    private string PauseLine(WorkerBrain? worker)
    {
        if (!IsPaused) { return ""; }

        // A paused bed whose worker is still busy says the break comes after the round.
        var status = worker != null && worker.IsWorking
            ? "$dw_break_after_round"
            : "$dw_on_break_until_told";
        return $"\n<color={BreakColour}>{status}</color>";
    }

    // Roughly where the worker is, seen from the bed.
    private string WhereLine(WorkerBrain? worker)
    {
        if (worker == null) { return ""; }

        var offset = worker.transform.position - transform.position;
        var near = Utils.DistanceXZ(worker.transform.position, transform.position);
        // Within 2 m both horizontally and vertically, the worker is simply here.
        if (near < 2.0f && Mathf.Abs(offset.y) < 2.0f)
        {
            return $"\n<color=#cccccc>{Text.Show(Text.Of("$dw_worker_where", "$dw_right_here"))}</color>";
        }
        // The horizontal part is left out under 2 m, and a vertical part is added at 2 m or more.
        // For an offset of (10, 3, 0), this gives a distance of 10 east and 3 above.
        string where = near < 2.0f
            ? ""
            : Text.Show(Text.Of("$dw_distance_direction", Mathf.RoundToInt(near), Compass(offset)));
        if (Mathf.Abs(offset.y) >= 2.0f)
        {
            where += (where.Length > 0 ? ", " : "")
                + Text.Show(Text.Of("$dw_distance_direction", Mathf.RoundToInt(Mathf.Abs(offset.y)), offset.y > 0f ? "$dw_above" : "$dw_below"));
        }
        return $"\n<color=#cccccc>{Text.Show(Text.Of("$dw_worker_where", where))}</color>";
    }

    private static readonly string[] CompassPoints =
        ["$dw_north", "$dw_north_east", "$dw_east", "$dw_south_east",
         "$dw_south", "$dw_south_west", "$dw_west", "$dw_north_west"];

    internal static string Compass(Vector3 offset)
    {
        // Atan2(x, z) measures clockwise from +z as north, so +x is east; the angle is wrapped
        // into 0 to 360.
        var angle = Mathf.Repeat(Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg, 360f);
        // Rounding to the nearest 45° sector can give 8 (for 350°, 7.78 rounds to 8), which % 8
        // folds back to north.
        var index = Mathf.RoundToInt(angle / 45f) % 8;
        return CompassPoints[index];
    }

    /// One line per chest kind the role uses, counting the chests in range;
    /// a count of zero is shown in red as required.
    private string ChestLines()
    {
        var text = "";
        // Chests count out to the job radius plus the brain's task tolerance.
        var radius = WorkerConfig.JobRadius.Value + WorkerBrain.TaskRadiusTolerance;
        foreach (var kind in new[] { ChestKind.Input, ChestKind.Output })
        {
            var use = kind == ChestKind.Input ? ChestUse.Input : ChestUse.Output;
            // Chest kinds the role does not use get no line.
            if ((Role.Chests & use) == 0) { continue; }

            // Only the number of matches is used here.
            var count = WorkerChest.Find(kind, transform.position, radius, transform.position).Count;
            var colour = count > 0 ? "#cccccc" : "#ff6a5c";
            var key = kind == ChestKind.Input ? "$dw_input_chests_in_range" : "$dw_output_chests_in_range";
            text += $"\n<color={colour}>{Text.Show(Text.Of(key, count))}" + (count > 0 ? "" : $" {Text.Show("$dw_required")}") + "</color>";
        }
        return text;
    }

    public float GetHoverOffset() => 0.0f;
    public string GetHoverName() => Role.BedName;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Held use is ignored; alt use pauses or resumes, and plain use toggles the finder. The
        // result is always false.
        if (hold) { return false; }

        if (alt)
        {
            TogglePaused(user);
            return false;
        }

        WorkerFinder.Toggle(this, user);
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

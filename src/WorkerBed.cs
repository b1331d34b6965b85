using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace DvergrWorkers;

/// <summary>
/// A bed that owns a Dvergr. As long as no worker with a matching BedId
/// exists, the bed spawns one on its next check. After a worker was spawned
/// once, a missing worker is only replaced after RespawnDelay.
/// </summary>
public class WorkerBed : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>Identifies the pair; the bed generates it on first check.</summary>
    public const string BedIdKey = "DW_BedId";

    /// <summary>Spawn time in ticks, saved on the worker.</summary>
    public const string BornKey = "DW_Born";

    /// <summary>True once a worker was ever spawned for this bed.</summary>
    public const string SpawnedKey = "DW_Spawned";

    /// <summary>Which variant the pair is, so a respawn keeps its look.</summary>
    public const string VariantKey = "DW_Variant";

    /// <summary>Where the bed stands, saved on the worker.</summary>
    public const string HomeKey = "DW_Home";

    /// <summary>Key for the worker's last status.</summary>
    public const string StatusKey = "DW_Status";

    /// <summary>Name of the role this bed houses, looked up in WorkerRoles.</summary>
    public string RoleName;

    /// <summary>Every loaded, placed bed.</summary>
    private static readonly List<WorkerBed> Instances = new();

    private WorkerRole _role;
    /// <summary>
    /// Resolved lazily on first use, because RoleName is set on the component and not known in the
    /// constructor.
    /// </summary>
    internal WorkerRole Role => _role ?? (_role = WorkerRoles.Get(RoleName));

    private const float CheckInterval = 3f;

    private ZNetView _nview;
    private float _checkTimer;
    /// <summary>
    /// -1 means the worker is present or the missing timer is not running.
    /// </summary>
    private float _missingSince = -1f;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();

        // Register only beds that were actually placed, i.e. have a ZDO.
        if (_nview != null && _nview.GetZDO() != null)
            Instances.Add(this);
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
    }

    public string BedId => _nview != null && _nview.IsValid() ? _nview.GetZDO().GetString(BedIdKey, "") : "";

    internal static bool HasBedNearby(WorkerRole role, Vector3 point, float radius)
    {
        foreach (var bed in Instances)
            if (bed != null && bed.Role == role && Utils.DistanceXZ(bed.transform.position, point) <= radius)
                return true;
        return false;
    }

    public static bool IsLoaded(string bedId) => FindLoaded(bedId) != null;

    /// <summary>
    /// A spot 0.4 m outside the nearest point of the bed's top, on the side
    /// of from, and the horizontal distance from there to that nearest point.
    /// </summary>
    internal float NearestEdge(Vector3 from, out Vector3 edge)
    {
        if (!TryGetSleepSpot(out Vector3 centre, out Vector3 axis, out float halfLength))
        {
            edge = transform.position;
            return Utils.DistanceXZ(from, edge);
        }

        var across = Vector3.Cross(Vector3.up, axis);
        float halfWidth = _halfWidth;
        var offset = Vector3.ProjectOnPlane(from - centre, Vector3.up);
        // The offset is clamped to the top's rectangle. Example: half-length 1, half-width 0.5,
        // offset (along 3, across 0.2) gives the point (1, 0.2).
        float along = Mathf.Clamp(Vector3.Dot(offset, axis), -halfLength, halfLength);
        float side = Mathf.Clamp(Vector3.Dot(offset, across), -halfWidth, halfWidth);
        var point = centre + axis * along + across * side;
        point.y = from.y;

        var stand = Vector3.ProjectOnPlane(from - point, Vector3.up);
        float distance = stand.magnitude;
        // Standing on the nearest point itself gives no direction, so that point is returned
        // without the 0.4 m push outward.
        edge = distance > 0.01f ? point + stand / distance * 0.4f : point;
        return distance;
    }

    /// <summary>
    /// The top the worker lies on: the centre of the top face, the long axis
    /// and half its length, taken from the bed's rendered geometry.
    /// </summary>
    internal bool TryGetSleepSpot(out Vector3 centre, out Vector3 axis, out float halfLength)
    {
        centre = transform.position;
        axis = transform.forward;
        halfLength = 1f;

        // Bounds of all mesh renderers, in the bed's local space.
        bool found = false;
        var bounds = new Bounds();
        foreach (var child in GetComponentsInChildren<MeshRenderer>())
        {
            var box = child.bounds;
            // All 8 corners of each world-space box are taken into local space, so the union is
            // measured along the bed's own axes even when it is rotated.
            for (int i = 0; i < 8; i++)
            {
                var corner = box.center + Vector3.Scale(box.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var point = transform.InverseTransformPoint(corner);
                if (!found) { bounds = new Bounds(point, Vector3.zero); found = true; }
                else bounds.Encapsulate(point);
            }
        }

        if (!found)
        {
            // A bed without renderer children still gets a usable spot.
            centre += Vector3.up * 0.5f;
            return true;
        }

        var top = bounds.center;
        top.y = bounds.max.y;
        centre = transform.TransformPoint(top);
        axis = transform.TransformDirection(bounds.size.x > bounds.size.z ? Vector3.right : Vector3.forward);
        axis = Vector3.ProjectOnPlane(axis, Vector3.up).normalized;
        // Only the x scale is applied to both length and width, which assumes uniform scale.
        float scale = Mathf.Abs(transform.lossyScale.x);
        halfLength = Mathf.Max(bounds.size.x, bounds.size.z) * 0.5f * scale;

        // Half the top's width, used by NearestEdge.
        _halfWidth = Mathf.Min(bounds.size.x, bounds.size.z) * 0.5f * scale;
        return true;
    }

    private float _halfWidth = 0.5f;

    public static WorkerBed FindLoaded(string bedId)
    {
        // An unset id never matches, because beds without an id also report an empty string.
        if (bedId.Length == 0) return null;
        foreach (var bed in Instances)
            if (bed != null && bed.BedId == bedId) return bed;
        return null;
    }

    private void Update()
    {
        // Every instance runs this, but only the ZDO's owner mutates and
        // spawns - the others bail on IsOwner.
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;

        _checkTimer -= Time.deltaTime;
        if (_checkTimer > 0) return;
        // Checks run every 3 s, not every frame. Each check scans ZDOs.
        _checkTimer = CheckInterval;

        var zdo = _nview.GetZDO();
        string bedId = zdo.GetString(BedIdKey, "");
        if (bedId.Length == 0)
        {
            // Only the owner writes the id, so the pair gets one id even with several clients.
            bedId = System.Guid.NewGuid().ToString("N");
            zdo.Set(BedIdKey, bedId);
        }

        if (WorkerBrain.IsLoaded(bedId))
        {
            _missingSince = -1;
            return;
        }

        if (_missingSince < 0) _missingSince = Time.time;
        // The first spawn happens at once. Later respawns wait RespawnDelay seconds, counted from
        // when the worker was first seen missing.
        if (zdo.GetBool(SpawnedKey) && Time.time - _missingSince < WorkerConfig.RespawnDelay.Value) return;

        // The worker may be registered but not instantiated yet - wait it
        // out instead of spawning a second Dvergr.
        if (WorkerZdoExists(bedId))
        {
            // The wait restarts so an unloaded but existing worker never triggers a duplicate.
            _missingSince = Time.time;
            return;
        }

        SpawnWorker(bedId);
        _missingSince = -1;
    }

    private bool WorkerZdoExists(string bedId)
    {
        // Any variant's ZDO may carry this pair's id.
        var zdos = new List<ZDO>();
        int index = 0;
        for (int i = 0; i < WorkerPrefabs.Variants.Length; i++)
        {
            // The index restarts for each prefab, while the list accumulates the ZDOs of all
            // variants.
            index = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(Role.WorkerPrefabFor(i), zdos, ref index)) { }
        }

        foreach (var zdo in zdos)
            if (zdo.GetString(BedIdKey) == bedId) return true;

        return false;
    }

    private void SpawnWorker(string bedId)
    {
        var zdo = _nview.GetZDO();

        // One variant per bed: drawn once, kept across respawns.
        int variant = zdo.GetInt(VariantKey, -1);
        // A stored variant out of range, for example after the variant list shrank, is redrawn.
        if (variant < 0 || variant >= WorkerPrefabs.Variants.Length)
        {
            variant = Random.Range(0, WorkerPrefabs.Variants.Length);
            zdo.Set(VariantKey, variant);
        }

        string prefabName = Role.WorkerPrefabFor(variant);
        var prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (prefab == null)
        {
            DvergrWorkersPlugin.Log.LogError($"Worker prefab not registered: {prefabName}");
            return;
        }

        var spawnPoint = FindSpawnPoint();
        var go = Object.Instantiate(
            prefab,
            spawnPoint,
            Quaternion.Euler(0, Random.Range(0f, 360f), 0));

        var workerZdo = go.GetComponent<ZNetView>().GetZDO();
        workerZdo.Set(BedIdKey, bedId);
        workerZdo.Set(BornKey, ZNet.instance.GetTime().Ticks);
        workerZdo.Set(HomeKey, transform.position);
        // The worker's spawn point is set to the bed, so the game's own return-home logic points
        // there too.
        workerZdo.Set(ZDOVars.s_spawnPoint, transform.position);

        // Set after the worker is configured, so the respawn delay only applies once a spawn has
        // succeeded.
        _nview.GetZDO().Set(SpawnedKey, true);

        // Called after the bed id and home are written, so the brain can read them.
        go.GetComponent<WorkerBrain>()?.OnBound();

        DvergrWorkersPlugin.Log.LogInfo($"{Role.Title} Dvergr spawned at {spawnPoint}");
    }

    /// <summary>
    /// First ground spot 1.5 m around the bed where a worker's capsule fits,
    /// so the worker doesn't spawn inside the bed.
    /// </summary>
    private Vector3 FindSpawnPoint()
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
        float groundY = transform.position.y;

        // Eight directions 45° apart, turned with the bed's yaw, each 1.5 m out.
        for (int i = 0; i < 8; i++)
        {
            float angle = i * Mathf.PI * 0.25f;
            var offset = Quaternion.Euler(0, transform.eulerAngles.y, 0) *
                         new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * 1.5f;
            var top = transform.position + offset;
            // The ray starts 1.5 m above bed height and reaches 4 m down, so it covers ground from
            // 1.5 m above to 2.5 m below the bed. Anything beyond 1.5 m below is rejected on the
            // next line.
            top.y = groundY + 1.5f;

            if (!Physics.Raycast(top, Vector3.down, out var hit, 4f, mask)) continue;
            if (Mathf.Abs(hit.point.y - groundY) > 1.5f) continue; // too far above or below the bed
            // Capsule from 0.5 to 1.4 m with radius 0.4, so the body must be clear while touching
            // ground is allowed.
            if (Physics.CheckCapsule(hit.point + Vector3.up * 0.5f, hit.point + Vector3.up * 1.4f, 0.4f, mask)) continue;

            return hit.point + Vector3.up * 0.1f;
        }

        // If no spot fits, the worker spawns just above the bed's pivot.
        return transform.position + Vector3.up * 0.5f;
    }

    public string GetHoverText()
    {
        string status = "No worker";
        if (_nview != null && _nview.IsValid())
        {
            var worker = WorkerBrain.FindLoaded(BedId);
            status = worker != null ? worker.GetStatus() : "Waiting for a worker";
        }

        return $"{Role.Title} Dvergr's bed\n<color=#cccccc>{status}</color>" + ChestLines();
    }

    /// <summary>
    /// One line per chest kind the role uses, with the number of those chests
    /// in range of the bed; flagged when there are none.
    /// </summary>
    private string ChestLines()
    {
        string lines = "";
        // The 3 m margin counts chests at the edge of the job area.
        float radius = WorkerConfig.JobRadius.Value + WorkerBrain.TaskRadiusTolerance;
        foreach (var kind in new[] { ChestKind.Input, ChestKind.Output })
        {
            var use = kind == ChestKind.Input ? ChestUse.Input : ChestUse.Output;
            if ((Role.Chests & use) == 0) continue;

            int seen = WorkerChest.Find(kind, transform.position, radius, transform.position).Count;
            string colour = seen > 0 ? "#cccccc" : "#ff6a5c";
            // A kind the role uses but with no chest in range is shown in red and marked required.
            lines += $"\n<color={colour}>{kind} chests in range: {seen}{(seen > 0 ? "" : " (required)")}</color>";
        }

        return lines;
    }
    public float GetHoverOffset() => 0f;
    public string GetHoverName() => Role.BedName;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (!hold) user.Message(MessageHud.MessageType.Center, "This bed belongs to a Dvergr.");
        // Returns false, so the bed never acts as a usable bed for players.
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

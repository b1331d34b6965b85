// Stand-in for the game's Utils: the helpers the plug-in calls (flat distance, prefab names, the camera).
using UnityEngine;

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x;
        float z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    /// <summary>The prefab's name an instance was made from: its name without "(Clone)".</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public static Camera GetMainCamera() => Camera.main;

    /// <summary>Screen pixels of a world point (the stand-in renders at full scale).</summary>
    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 worldPos) => camera.WorldToScreenPoint(worldPos);
}

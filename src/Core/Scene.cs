using System;
using System.Collections.Generic;
using UnityEngine;

namespace DvergrWorkers.Core;

/// <summary>
/// A list of scene objects of one kind, kept as they are added, so that finding them
/// does not mean searching the whole world each time.
/// </summary>
/// <remarks>
/// Reading <see cref="All"/> first prunes destroyed objects, at most once per frame,
/// so the list holds what still exists the moment it is read.
/// </remarks>
internal sealed class SceneObjects<T> where T : Component
{
    private readonly List<T> _items = new List<T>();

    // One prune per frame, however often the list is read.
    private int _prunedFrame = -1;

    public void Add(T item)
    {
        if (item != null)
        {
            _items.Add(item);
        }
    }

    public List<T> All
    {
        get
        {
            if (_prunedFrame != Time.frameCount)
            {
                _prunedFrame = Time.frameCount;
                // Unity's == null is true for destroyed objects, so those are dropped; inactive
                // objects stay in the list.
                _items.RemoveAll(IsGone);
            }

            // An object destroyed later in the same frame stays until the next frame's prune, so
            // callers check IsLive per item.
            return _items;
        }
    }

    /// <summary>Whether the object still exists and is active in the scene.</summary>
    public static bool IsLive(T item)
    {
        // Also leaves out disabled objects, which pruning keeps.
        return item != null && item.gameObject.activeInHierarchy;
    }

    private static bool IsGone(T item)
    {
        return item == null;
    }
}

internal static class Scene
{
    /// <summary>
    /// Whether a destructible is a stump: a tree-type destructible that is not a built piece
    /// and whose object name contains "stub" or "stump".
    /// </summary>
    internal static bool IsStump(Destructible destructible)
    {
        if (destructible == null || destructible.m_destructibleType != DestructibleType.Tree)
        {
            return false;
        }

        // Built pieces of tree type are not stumps.
        if (destructible.GetComponent<Piece>() != null)
        {
            return false;
        }

        string name = destructible.gameObject.name;
        // Case-insensitive substring, so a name such as "Stump(Clone)" matches.
        return name.IndexOf("stub", StringComparison.OrdinalIgnoreCase) >= 0 ||
               name.IndexOf("stump", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static readonly SceneObjects<TreeBase> Trees = new SceneObjects<TreeBase>();
    public static readonly SceneObjects<TreeLog> Logs = new SceneObjects<TreeLog>();

    /// <summary>Every stump in the world, whichever prefab it came from.</summary>
    public static readonly SceneObjects<Destructible> Stumps = new SceneObjects<Destructible>();
    public static readonly SceneObjects<Pickable> Pickables = new SceneObjects<Pickable>();
    public static readonly SceneObjects<Plant> Plants = new SceneObjects<Plant>();
    public static readonly SceneObjects<Smelter> Smelters = new SceneObjects<Smelter>();
    public static readonly SceneObjects<Fireplace> Fireplaces = new SceneObjects<Fireplace>();
    public static readonly SceneObjects<CookingStation> CookingStations = new SceneObjects<CookingStation>();
    public static readonly SceneObjects<SapCollector> SapCollectors = new SceneObjects<SapCollector>();
    public static readonly SceneObjects<Fermenter> Fermenters = new SceneObjects<Fermenter>();
    public static readonly SceneObjects<Beehive> Beehives = new SceneObjects<Beehive>();
}

// Stand-in for the game's ZNetScene: the prefab registry, and the live instance of each loaded ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }

    public List<GameObject> m_prefabs = new List<GameObject>();

    /// <summary>Keyed by the prefab name's GetStableHashCode.</summary>
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    /// <summary>The loaded object of each ZDO; a ZDO not in here is unloaded.</summary>
    [NonSerialized] public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    /// <summary>Destroys the object and drops its ZDO at once (the object goes at the end of the frame).</summary>
    public void Destroy(GameObject go)
    {
        if (go == null)
        {
            return;
        }
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.m_zdo != null)
        {
            ZDO zdo = view.m_zdo;
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
            view.m_zdo = null;
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Unloads the object, as when its zone unloads: the object goes, its ZDO stays in ZDOMan.</summary>
    public void Unload(GameObject go)
    {
        if (go == null)
        {
            return;
        }
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.m_zdo != null)
        {
            view.m_zdo.SetPosition(go.transform.position);
            view.m_zdo.SetRotation(go.transform.rotation);
            m_instances.Remove(view.m_zdo);
            view.m_unloading = true;
            view.m_zdo = null;
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Loads an unloaded ZDO back: its prefab is instantiated where the ZDO is, and keeps that ZDO.</summary>
    public GameObject Load(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid() || m_instances.ContainsKey(zdo))
        {
            return null;
        }
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            return null;
        }
        ZNetView.s_initZDO = zdo;
        try
        {
            return UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.s_initZDO = null;
        }
    }
}

// Stand-in for the game's ObjectDB: the item prefabs, looked up by name or by the name's stable hash.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }

    public List<GameObject> m_items = new List<GameObject>();

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return name == null ? null : GetItemPrefab(name.GetStableHashCode());
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject item in m_items)
        {
            if (item != null && item.name.GetStableHashCode() == hash)
            {
                return item;
            }
        }
        return null;
    }
}

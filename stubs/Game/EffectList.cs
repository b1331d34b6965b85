// Stand-in for the game's EffectList: the effect prefabs spawned together (sounds, particles) at a point.
using System;
using UnityEngine;

[Serializable]
public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    /// <summary>Instantiates every effect prefab there (under the parent if given, scaled) and returns them.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID zdoid = default)
    {
        var made = new System.Collections.Generic.List<GameObject>();
        foreach (GameObject prefab in m_effectPrefabs)
        {
            if (prefab == null)
            {
                continue;
            }
            GameObject effect = UnityEngine.Object.Instantiate(prefab, basePos, baseRot);
            if (baseParent != null)
            {
                effect.transform.SetParent(baseParent, true);
            }
            effect.transform.localScale = effect.transform.localScale * scale;
            made.Add(effect);
        }
        return made.ToArray();
    }
}

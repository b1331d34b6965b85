// Stand-in for the game's EnemyHud: only the root object its markers hang under.
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance { get; private set; }

    public GameObject m_hudRoot;

    public void Awake()
    {
        instance = this;
        if (m_hudRoot == null)
        {
            m_hudRoot = new GameObject("HudRoot");
            m_hudRoot.transform.SetParent(transform, false);
        }
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

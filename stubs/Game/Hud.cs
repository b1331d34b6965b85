// Stand-in for the game's Hud: only the hover-name text, whose font the plug-in borrows.
using TMPro;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }

    public TextMeshProUGUI m_hoverName;

    public void Awake()
    {
        instance = this;
        if (m_hoverName == null)
        {
            var hoverName = new GameObject("HoverName");
            hoverName.transform.SetParent(transform, false);
            m_hoverName = hoverName.AddComponent<TextMeshProUGUI>();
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

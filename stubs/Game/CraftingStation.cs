// Stand-in for the game's CraftingStation: a station a piece needs nearby to be built, known by its name.
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

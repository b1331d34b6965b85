// Stand-in for the game's PieceTable: the pieces a build tool (the Hammer, the Cultivator) can place.
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

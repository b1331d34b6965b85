// Stand-in for the game's StaticTarget: a building a monster may attack; only its type is needed.
using UnityEngine;

public class StaticTarget : MonoBehaviour
{
}

// Stand-in for the game's Bed: the vanilla bed's own component, which the plug-in removes from its clones.
using UnityEngine;

public class Bed : MonoBehaviour
{
}

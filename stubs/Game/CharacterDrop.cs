// Stand-in for the game's CharacterDrop: a creature's loot table, which the plug-in removes from its workers.
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
}

// Stand-in for the game's MessageHud: shows (prints) the messages characters get and the lines NPCs say.
using System;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    /// <summary>Where shown messages go; the host may replace it (e.g. to add the game time).</summary>
    public static Action<string> s_output = Console.WriteLine;

    public static MessageHud instance { get; private set; }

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

    public static void Show(string line) => s_output?.Invoke(line);
}

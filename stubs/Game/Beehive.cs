// Stand-in for the game's Beehive: its honey level in its ZDO rises over game time; extracting drops that much honey at its spawn point.
using System.Runtime.CompilerServices;

public class Beehive : LevelExtractor
{
    public string m_name = "Beehive";
    public int m_maxHoney = 4;

    /// <summary>Game seconds per unit of honey.</summary>
    public float m_secPerUnit = 600f;
    public ItemDrop m_honeyItem;

    protected override int MaxLevel => m_maxHoney;
    protected override float SecPerUnit => m_secPerUnit;
    protected override ItemDrop ExtractedItem => m_honeyItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        AwakeExtractor();
    }

    public int GetHoneyLevel()
    {
        return GetStoredLevel();
    }
}

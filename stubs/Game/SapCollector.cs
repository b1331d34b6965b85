// Stand-in for the game's SapCollector (sap extractor): its sap level in its ZDO rises over game time; extracting drops that much sap at its spawn point.
using System.Runtime.CompilerServices;

public class SapCollector : LevelExtractor
{
    public string m_name = "SapCollector";
    public int m_maxLevel = 10;

    /// <summary>Game seconds per unit of sap.</summary>
    public float m_secPerUnit = 60f;
    public ItemDrop m_spawnItem;

    protected override int MaxLevel => m_maxLevel;
    protected override float SecPerUnit => m_secPerUnit;
    protected override ItemDrop ExtractedItem => m_spawnItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        AwakeExtractor();
    }

    public int GetLevel()
    {
        return GetStoredLevel();
    }
}

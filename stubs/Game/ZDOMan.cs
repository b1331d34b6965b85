// Stand-in for the game's ZDOMan: every ZDO of the world, by sector of 64 m, loaded or not.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public const float SectorSize = 64f;

    /// <summary>Sectors per side; the world spans -2048..2048 m, and points beyond fall into the edge sectors.</summary>
    public const int SectorsPerSide = 64;

    public static ZDOMan instance { get; private set; }

    /// <summary>The local peer's id: it owns every object it makes.</summary>
    public long m_sessionID;

    /// <summary>One list per sector, made when the first ZDO enters it (so entries may be null).</summary>
    public List<ZDO>[] m_objectsBySector = new List<ZDO>[SectorsPerSide * SectorsPerSide];

    /// <summary>Portals' ZDOs by their prefab hash; the stand-in world has none.</summary>
    public Dictionary<int, List<ZDO>> m_portalObjects = new Dictionary<int, List<ZDO>>();

    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public uint m_nextUid = 1u;

    public ZDOMan(long sessionID = 1L)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO
        {
            m_uid = new ZDOID(m_sessionID, m_nextUid++),
            m_owner = m_sessionID,
            m_prefab = prefabHash,
            m_position = position,
        };
        m_objectsByID[zdo.m_uid] = zdo;
        UpdateSector(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>Drops the ZDO: out of its sector and the id map, and no longer valid.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.m_valid)
        {
            return;
        }
        zdo.m_valid = false;
        if (zdo.m_sector >= 0)
        {
            m_objectsBySector[zdo.m_sector]?.Remove(zdo);
            zdo.m_sector = -1;
        }
        m_objectsByID.Remove(zdo.m_uid);
    }

    public static int SectorIndex(Vector3 position)
    {
        int half = SectorsPerSide / 2;
        int x = Mathf.Clamp(Mathf.FloorToInt(position.x / SectorSize) + half, 0, SectorsPerSide - 1);
        int z = Mathf.Clamp(Mathf.FloorToInt(position.z / SectorSize) + half, 0, SectorsPerSide - 1);
        return z * SectorsPerSide + x;
    }

    /// <summary>Puts the ZDO into the list of the sector its position lies in.</summary>
    public void UpdateSector(ZDO zdo)
    {
        int sector = SectorIndex(zdo.m_position);
        if (sector == zdo.m_sector)
        {
            return;
        }
        if (zdo.m_sector >= 0)
        {
            m_objectsBySector[zdo.m_sector]?.Remove(zdo);
        }
        (m_objectsBySector[sector] ??= new List<ZDO>()).Add(zdo);
        zdo.m_sector = sector;
    }
}

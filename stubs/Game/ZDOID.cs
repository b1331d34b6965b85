// Stand-in for the game's ZDOID: the id of a ZDO, made of the creating peer's id and a running number.
using System;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long m_userID;
    public uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public bool IsNone() => m_userID == 0L && m_id == 0u;

    public bool Equals(ZDOID other) => m_userID == other.m_userID && m_id == other.m_id;

    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);

    public override int GetHashCode() => m_userID.GetHashCode() ^ (int)m_id;

    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);

    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);

    public override string ToString() => m_userID + ":" + m_id;
}

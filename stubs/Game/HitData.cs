// Stand-in for the game's HitData: one hit's damage, where and which way it struck, and who struck it.
using System;
using UnityEngine;

public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        /// <summary>What hurts a character: every kind but chop and pickaxe (those are for trees and rocks).</summary>
        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public short m_toolTier;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    /// <summary>The live character whose ZDO is the attacker's, or null.</summary>
    public Character GetAttacker()
    {
        if (m_attacker.IsNone())
        {
            return null;
        }
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character != null && character.GetZDOID() == m_attacker)
            {
                return character;
            }
        }
        return null;
    }
}

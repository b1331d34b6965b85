// Stand-in for the game's MonsterAI: a creature's own AI, which goes for the nearest enemy in view and hits it.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MonsterAI : BaseAI
{
    /// <summary>How close the body gets to hit.</summary>
    public float m_attackRange = 2.5f;

    /// <summary>Seconds between hits.</summary>
    public float m_attackInterval = 2f;

    /// <summary>What a hit does when no weapon is held (or the weapon does no harm).</summary>
    public HitData.DamageTypes m_unarmedDamage = new HitData.DamageTypes { m_blunt = 10f };

    [NonSerialized] public Character m_targetCreature;
    [NonSerialized] public StaticTarget m_targetStatic;
    [NonSerialized] public float m_nextAttack;
    [NonSerialized] public float m_targetSearchTimer;

    public Character GetTargetCreature() => m_targetCreature;

    public StaticTarget GetStaticTarget() => m_targetStatic;

    /// <summary>
    /// The game's own step: once a second it looks for the nearest enemy within view range (a new
    /// target is only faced on that step); it runs to its target and hits it once per attack
    /// interval when in range; with no target it stands idle and calms down.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (m_targetCreature != null && m_targetCreature.IsDead())
        {
            m_targetCreature = null;
        }
        m_targetSearchTimer -= dt;
        if (m_targetSearchTimer <= 0f)
        {
            m_targetSearchTimer = 1f;
            Character found = FindEnemy();
            bool fresh = found != null && found != m_targetCreature;
            m_targetCreature = found;
            if (fresh)
            {
                SetAlerted(true);
                StopMoving();
                Vector3 toFound = found.transform.position - transform.position;
                LookTowards(new Vector3(toFound.x, 0f, toFound.z));
                return true;
            }
        }
        if (m_targetCreature == null)
        {
            SetAlerted(false);
            StopMoving();
            return true;
        }
        SetAlerted(true);
        Vector3 to = m_targetCreature.transform.position - transform.position;
        if (Utils.DistanceXZ(transform.position, m_targetCreature.transform.position) > m_attackRange)
        {
            MoveTo(dt, m_targetCreature.transform.position, m_attackRange * 0.8f, true);
            return true;
        }
        StopMoving();
        LookTowards(new Vector3(to.x, 0f, to.z));
        if (Time.time >= m_nextAttack)
        {
            m_nextAttack = Time.time + m_attackInterval;
            Attack(m_targetCreature);
        }
        return true;
    }

    /// <summary>The nearest live enemy within view range, or null.</summary>
    public Character FindEnemy()
    {
        Character best = null;
        float bestDistance = m_viewRange;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == null || other == m_character || other.IsDead() || !IsEnemy(m_character, other))
            {
                continue;
            }
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance <= bestDistance)
            {
                bestDistance = distance;
                best = other;
            }
        }
        return best;
    }

    /// <summary>Hits the target with the held weapon's damage (else the unarmed damage), as this character.</summary>
    public void Attack(Character target)
    {
        HitData.DamageTypes damage = m_unarmedDamage;
        if (m_character is Humanoid humanoid)
        {
            ItemDrop.ItemData weapon = humanoid.m_rightItem ?? humanoid.m_leftItem;
            if (weapon != null && weapon.IsWeapon() && weapon.GetDamage().GetTotalDamage() > 0f)
            {
                damage = weapon.GetDamage();
            }
        }
        var hit = new HitData
        {
            m_damage = damage,
            m_point = target.GetEyePoint(),
            m_dir = (target.transform.position - transform.position).normalized,
        };
        hit.SetAttacker(m_character);
        m_character.m_attackUntil = Time.time + 0.6f;
        if (m_character.m_zanim != null)
        {
            m_character.m_zanim.SetTrigger("attack");
        }
        target.Damage(hit);
    }
}

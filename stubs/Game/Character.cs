// Stand-in for the game's Character: a creature's health, faction and body, moved on the ground (or swimming) by its AI.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction
    {
        Players = 0,
        ForestMonsters = 2,
        Dverger = 10,
        TrainingDummy = 12,
    }

    /// <summary>Water deeper than this over the feet makes the character swim.</summary>
    public const float SwimmingDepth = 1.2f;

    /// <summary>Every live character: added in Awake, removed in OnDestroy.</summary>
    public static List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;

    /// <summary>Full health; the current health is kept in the ZDO.</summary>
    public float m_health = 10f;

    public float m_walkSpeed = 2f;
    public float m_runSpeed = 5f;
    public float m_swimSpeed = 2f;

    /// <summary>How deep the feet hang below the surface while swimming.</summary>
    public float m_swimDepth = 1.3f;

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public ZSyncAnimation m_zanim;
    [NonSerialized] public Rigidbody m_body;
    [NonSerialized] public Vector3 m_moveDir;
    [NonSerialized] public bool m_run;
    [NonSerialized] public Vector3 m_lookDir;
    [NonSerialized] public Vector3 m_currentVel;
    [NonSerialized] public bool m_dead;

    /// <summary>Game time until which the character is in an attack.</summary>
    [NonSerialized] public float m_attackUntil;

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_body = GetComponent<Rigidbody>();
        m_lookDir = transform.forward;
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    /// <summary>Moves the body by the move direction at walk, run or swim speed, on the ground or the water, facing the look direction.</summary>
    public virtual void FixedUpdate()
    {
        if (m_nview != null && !m_nview.IsOwner())
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        Vector3 pos = transform.position;
        Vector3 move = m_dead ? Vector3.zero : new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        if (move.sqrMagnitude > 1f)
        {
            move.Normalize();
        }
        float speed = IsSwimming() ? m_swimSpeed : (m_run ? m_runSpeed : m_walkSpeed);
        m_currentVel = move * speed;
        pos += m_currentVel * dt;

        // A body the sleeping worker pins (no gravity) keeps its height.
        if (m_body == null || m_body.useGravity)
        {
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : pos.y;
            float surface = Floating.GetLiquidLevel(pos);
            pos.y = Mathf.Max(ground, surface - m_swimDepth);
        }
        transform.position = pos;

        Vector3 look = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (look.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(look.normalized, Vector3.up);
        }
        if (m_body != null)
        {
            m_body.position = transform.position;
            m_body.rotation = transform.rotation;
            m_body.linearVelocity = m_currentVel;
        }
    }

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;

    public void SetRun(bool run) => m_run = run;

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude > 0.0001f)
        {
            m_lookDir = dir.normalized;
        }
    }

    public Vector3 GetVelocity() => m_currentVel;

    /// <summary>The body's height: its capsule's top, else 2 m.</summary>
    public float GetHeight()
    {
        var capsule = GetComponent<CapsuleCollider>();
        return capsule != null ? (capsule.center.y + capsule.height * 0.5f) * transform.localScale.y : 2f;
    }

    public Vector3 GetTopPoint() => transform.position + Vector3.up * GetHeight();

    public Vector3 GetEyePoint() => transform.position + Vector3.up * (GetHeight() * 0.9f);

    public bool IsSwimming() => Floating.GetLiquidLevel(transform.position) - transform.position.y > SwimmingDepth;

    public bool IsOnGround()
    {
        if (IsSwimming() || ZoneSystem.instance == null)
        {
            return false;
        }
        return transform.position.y <= ZoneSystem.instance.GetGroundHeight(transform.position) + 0.1f;
    }

    public bool InAttack() => Time.time < m_attackUntil;

    public virtual bool IsPlayer() => false;

    public Faction GetFaction() => m_faction;

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    /// <summary>The health in the ZDO; without one, 0 once dead, else full health.</summary>
    public float GetHealth()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            return m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
        }
        return m_dead ? 0f : m_health;
    }

    public void SetHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, health));
        }
    }

    public bool IsDead() => m_dead;

    /// <summary>Shows the message to the character (printed as "[message] text", localized).</summary>
    public void Message(MessageHud.MessageType type, string msg)
    {
        string text = Localization.instance != null ? Localization.instance.Localize(msg) : msg;
        MessageHud.Show("[message] " + text);
    }

    /// <summary>A hit from outside: passed to ApplyDamage on the owner (here, at once).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_dead || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        ApplyDamage(hit, true, true);
    }

    /// <summary>Lowers health by the hit's total damage; at 0 the character dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        if (m_dead || m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        float damage = hit.GetTotalDamage();
        if (damage <= 0f)
        {
            return;
        }
        float health = GetHealth() - damage;
        SetHealth(health);
        if (health <= 0f)
        {
            OnDeath();
        }
    }

    /// <summary>Dies: the character is destroyed through ZNetScene, its ZDO with it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (m_dead)
        {
            return;
        }
        m_dead = true;
        m_moveDir = Vector3.zero;
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetHoverName();

    public string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
}

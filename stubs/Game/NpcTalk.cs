// Stand-in for the game's NpcTalk: an NPC greets a player who comes near, says goodbye when they leave, and says its queued lines one at a time.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class NpcTalk : MonoBehaviour
{
    public class QueuedSay
    {
        public string m_text;
        public string m_trigger;
        public EffectList m_effect;
    }

    /// <summary>Seconds between two said lines.</summary>
    public const float SayDelay = 3f;

    /// <summary>At most this many lines wait to be said.</summary>
    public const int MaxQueued = 3;

    /// <summary>Players are noticed within this range.</summary>
    public float m_maxRange = 20f;
    public float m_greetRange = 10f;
    public float m_byeRange = 15f;

    public List<string> m_randomGreets = new List<string>();
    public List<string> m_randomGoodbye = new List<string>();
    public EffectList m_randomGreetFX = new EffectList();
    public EffectList m_randomGoodbyeFX = new EffectList();

    [NonSerialized] public Character m_character;
    [NonSerialized] public MonsterAI m_monsterAI;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Player m_targetPlayer;
    [NonSerialized] public bool m_seeTarget;
    [NonSerialized] public bool m_didGreet;
    [NonSerialized] public bool m_didGoodbye;
    [NonSerialized] public Queue<QueuedSay> m_queuedTexts = new Queue<QueuedSay>();
    [NonSerialized] public float m_sayTimer;

    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_monsterAI = GetComponentInParent<MonsterAI>();
        m_nview = GetComponentInParent<ZNetView>();
    }

    /// <summary>The game's own: greets a player in greet range once, says goodbye once past bye range, then says what is queued.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        UpdateTarget();
        if (m_targetPlayer != null && m_seeTarget)
        {
            float distance = Vector3.Distance(m_targetPlayer.transform.position, transform.position);
            if (!m_didGreet && distance < m_greetRange)
            {
                m_didGreet = true;
                QueueSay(m_randomGreets, "Greet", m_randomGreetFX);
            }
            if (m_didGreet && !m_didGoodbye && distance > m_byeRange)
            {
                m_didGoodbye = true;
                QueueSay(m_randomGoodbye, "Greet", m_randomGoodbyeFX);
            }
        }
        UpdateSayQueue();
    }

    /// <summary>The nearest player within m_maxRange, and whether nothing solid stands between their eyes.</summary>
    public void UpdateTarget()
    {
        m_targetPlayer = Player.GetClosestPlayer(transform.position, m_maxRange);
        m_seeTarget = m_targetPlayer != null && CanSee(m_targetPlayer);
    }

    public bool CanSee(Player player)
    {
        Vector3 eye = m_character != null ? m_character.GetEyePoint() : transform.position + Vector3.up * 1.5f;
        int solid = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        return !Physics.Linecast(eye, player.GetEyePoint(), solid, QueryTriggerInteraction.Ignore);
    }

    /// <summary>Queues one of the texts, picked at random, with its animation trigger and effect.</summary>
    public void QueueSay(List<string> texts, string trigger, EffectList effect)
    {
        if (texts == null || texts.Count == 0 || m_queuedTexts.Count >= MaxQueued)
        {
            return;
        }
        m_queuedTexts.Enqueue(new QueuedSay
        {
            m_text = texts[UnityEngine.Random.Range(0, texts.Count)],
            m_trigger = trigger,
            m_effect = effect,
        });
    }

    /// <summary>Says the next queued line once the delay since the last one is over.</summary>
    public void UpdateSayQueue()
    {
        if (m_sayTimer > 0f)
        {
            m_sayTimer -= Time.deltaTime;
            return;
        }
        if (m_queuedTexts.Count == 0)
        {
            return;
        }
        QueuedSay say = m_queuedTexts.Dequeue();
        m_sayTimer = SayDelay;
        Localization words = Localization.instance;
        string name = m_character != null ? m_character.m_name : Utils.GetPrefabName(gameObject);
        MessageHud.Show((words != null ? words.Localize(name) : name) + " says: " + (words != null ? words.Localize(say.m_text) : say.m_text));
        if (!string.IsNullOrEmpty(say.m_trigger) && m_character != null && m_character.m_zanim != null)
        {
            m_character.m_zanim.SetTrigger(say.m_trigger);
        }
        say.m_effect?.Create(transform.position, transform.rotation);
    }
}

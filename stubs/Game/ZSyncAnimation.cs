// Stand-in for the game's ZSyncAnimation: records the animation triggers and values set on a character and passes them to its Animator.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    /// <summary>How many times each trigger was set.</summary>
    [NonSerialized] public Dictionary<string, int> m_triggers = new Dictionary<string, int>();
    [NonSerialized] public Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
    [NonSerialized] public Dictionary<string, float> m_floats = new Dictionary<string, float>();
    [NonSerialized] public string m_lastTrigger = "";

    [NonSerialized] public Animator m_animator;

    public void Awake()
    {
        m_animator = GetComponentInChildren<Animator>(true);
    }

    public void SetTrigger(string name)
    {
        m_triggers.TryGetValue(name, out int count);
        m_triggers[name] = count + 1;
        m_lastTrigger = name;
        if (m_animator != null)
        {
            m_animator.SetTrigger(name);
        }
    }

    public void SetBool(string name, bool value)
    {
        m_bools[name] = value;
        if (m_animator != null)
        {
            m_animator.SetBool(name, value);
        }
    }

    public void SetFloat(string name, float value)
    {
        m_floats[name] = value;
        if (m_animator != null)
        {
            m_animator.SetFloat(name, value);
        }
    }
}

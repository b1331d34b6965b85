// Stand-in for the game's ZNetView: ties a GameObject to its ZDO and runs the RPCs sent to it.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    /// <summary>Set by ZNetScene.Load for the instance it makes: that instance keeps this ZDO instead of a fresh one.</summary>
    public static ZDO s_initZDO;

    [NonSerialized] public ZDO m_zdo;

    /// <summary>Set by ZNetScene.Unload: the object goes, its ZDO stays.</summary>
    [NonSerialized] public bool m_unloading;

    [NonSerialized] public Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    public void Awake()
    {
        if (s_initZDO != null)
        {
            m_zdo = s_initZDO;
            s_initZDO = null;
        }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        if (m_zdo != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.m_instances[m_zdo] = this;
        }
    }

    /// <summary>Keeps the ZDO's position (and so its sector) in step with the object.</summary>
    public void LateUpdate()
    {
        if (m_zdo != null && m_zdo.IsValid() && m_zdo.IsOwner())
        {
            if (m_zdo.GetPosition() != transform.position)
            {
                m_zdo.SetPosition(transform.position);
            }
            m_zdo.SetRotation(transform.rotation);
        }
    }

    public void OnDestroy()
    {
        if (m_zdo == null)
        {
            return;
        }
        if (ZNetScene.instance != null && ZNetScene.instance.m_instances.TryGetValue(m_zdo, out ZNetView view) && view == this)
        {
            ZNetScene.instance.m_instances.Remove(m_zdo);
        }
        if (!m_unloading && ZDOMan.instance != null)
        {
            ZDOMan.instance.DestroyZDO(m_zdo);
        }
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    public void Register(string name, Action<long> f)
    {
        m_functions[name] = (sender, args) => f(sender);
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name] = (sender, args) => f(sender, Arg<T>(args, 0));
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        m_functions[name] = (sender, args) => f(sender, Arg<T>(args, 0), Arg<U>(args, 1));
    }

    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
    {
        m_functions[name] = (sender, args) => f(sender, Arg<T>(args, 0), Arg<U>(args, 1), Arg<V>(args, 2));
    }

    /// <summary>Runs the handler on the owner; with one peer that is here and at once, from the local peer.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid() || !m_functions.TryGetValue(method, out Action<long, object[]> handler))
        {
            return;
        }
        handler(ZDOMan.GetSessionID(), parameters ?? new object[0]);
    }

    /// <summary>An argument as the handler's parameter type (an int sent to a float parameter is converted).</summary>
    public static T Arg<T>(object[] args, int index)
    {
        if (index >= args.Length || args[index] == null)
        {
            return default;
        }
        object value = args[index];
        return value is T typed ? typed : (T)Convert.ChangeType(value, typeof(T));
    }
}

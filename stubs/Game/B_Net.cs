// Stand-in for the game's networking (ZNet session and clock, ZNetView per object, routed RPCs): only what the
// plug-in calls. There is one machine: RPCs are delivered here, this machine owns every object.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A connected machine.</summary>
public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = string.Empty;
    public ZDOID m_characterID;
    public bool m_server;
}

/// <summary>The session: game clock, server state, players.</summary>
public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public Vector3 m_position;
    }

    public static ZNet instance;

    public static OnlineBackendType m_onlineBackend = OnlineBackendType.Steamworks;

    private static bool s_isServer = true;
    private static string s_serverWorldName = string.Empty;
    private static World s_world;

    /// <summary>Game time in seconds (the world clock).</summary>
    public double m_netTime;

    public List<PlayerInfo> m_players = new List<PlayerInfo>();

    private readonly ZNetPeer m_serverPeer = new ZNetPeer { m_server = true };

    public virtual void Awake()
    {
        instance = this;
        if (ZRoutedRpc.instance == null)
        {
            ZRoutedRpc.instance = new ZRoutedRpc(s_isServer);
        }
        if (MessageHud.instance != null)
        {
            MessageHud.instance.RegisterRoutedRpc();
        }
        m_serverPeer.m_uid = ZDOMan.GetSessionID();
    }

    public virtual void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Advances the game clock with the frame time.</summary>
    public virtual void Update()
    {
        m_netTime += Time.deltaTime;
    }

    public double GetTimeSeconds() => m_netTime;

    /// <summary>The game clock as a date: its ticks are the clock's seconds (0 is the first day of the year 1).</summary>
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));

    public void SetNetTime(double time) => m_netTime = time;

    public ZNetPeer GetServerPeer() => s_isServer ? null : m_serverPeer;

    public List<PlayerInfo> GetPlayerList() => m_players;

    public int GetNrOfPlayers() => Math.Max(1, m_players.Count);

    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    {
        s_isServer = server;
        s_serverWorldName = serverName ?? string.Empty;
        s_world = world;
    }

    public static void ResetServerHost()
    {
    }

    /// <summary>The world chosen for the server (SetServer), if any: the world load uses it.</summary>
    internal static World ChosenWorld => s_world;
}

/// <summary>The network face of one object: its ZDO and its RPCs (delivered on this machine).</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    /// <summary>While true, new views get their data but the object is only a ghost (it goes again).</summary>
    public static bool m_ghostInit;

    /// <summary>The data the next view takes instead of making its own (ZNetScene sets it while it loads an object).</summary>
    public static ZDO m_initZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;

    [NonSerialized]
    public ZDO m_zdo;

    [NonSerialized]
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    [NonSerialized]
    private bool m_ghost;

    public static void StartGhostInit() => m_ghostInit = true;

    public static void FinishGhostInit() => m_ghostInit = false;

    public virtual void Awake()
    {
        m_ghost = m_ghostInit;
        if (m_zdo == null && m_initZDO != null)
        {
            // Loaded from its data: it takes the data (and its scale) as they are.
            m_zdo = m_initZDO;
            m_initZDO = null;
            if (m_syncInitialScale)
            {
                transform.localScale = m_zdo.GetVec3(ZDOVars.s_scaleHash, transform.localScale);
            }
        }
        if (m_zdo == null)
        {
            int prefab = Utils.GetPrefabName(gameObject).GetStableHashCode();
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab);
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale)
            {
                m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
            }
        }
        if (ZNetScene.instance != null && !m_ghost)
        {
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    public virtual void OnDestroy()
    {
        if (ZNetScene.instance != null && m_zdo != null)
        {
            ZNetScene.instance.RemoveInstance(m_zdo, this);
            // A ghost goes again once its data is made; the scene then loads the object from that data.
            if (m_ghost)
            {
                ZNetScene.instance.Load(m_zdo);
            }
        }
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();

    public void ClaimOwnership()
    {
        if (m_zdo != null)
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        if (m_zdo != null && m_syncInitialScale)
        {
            m_zdo.Set(ZDOVars.s_scaleHash, scale);
        }
    }

    public void ResetZDO() => m_zdo = null;

    /// <summary>Destroys the object and its data.</summary>
    public void Destroy()
    {
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            ZDOMan.instance.DestroyZDO(m_zdo);
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    // --- RPCs ---

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;

    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;

    /// <summary>Calls the RPC on the owner (here: this machine).</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        Deliver(method, parameters);
    }

    /// <summary>Calls the RPC on the given machine or on everybody (here: this machine).</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        Deliver(method, parameters);
    }

    private void Deliver(string method, object[] parameters)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f))
        {
            return;
        }
        RpcCall.Invoke(f, ZDOMan.GetSessionID(), parameters);
    }
}

/// <summary>Invokes an RPC handler with the sender and the given arguments, converted to the handler's types.</summary>
internal static class RpcCall
{
    public static void Invoke(Delegate f, long sender, object[] parameters)
    {
        var types = f.GetType().GetMethod("Invoke").GetParameters();
        int count = parameters?.Length ?? 0;
        var args = new object[types.Length];
        args[0] = sender;
        for (int i = 1; i < types.Length; i++)
        {
            object value = i - 1 < count ? parameters[i - 1] : null;
            Type wanted = types[i].ParameterType;
            if (value != null && !wanted.IsInstanceOfType(value) && value is IConvertible && typeof(IConvertible).IsAssignableFrom(wanted))
            {
                value = Convert.ChangeType(value, wanted);
            }
            else if (value == null && wanted.IsValueType)
            {
                value = Activator.CreateInstance(wanted);
            }
            args[i] = value;
        }
        f.DynamicInvoke(args);
    }
}

/// <summary>RPCs sent to machines rather than objects (delivered on this machine).</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    private readonly bool m_server;

    public ZRoutedRpc(bool server)
    {
        m_server = server;
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;

    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        Deliver(methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        Deliver(methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        Deliver(methodName, parameters);
    }

    private void Deliver(string methodName, object[] parameters)
    {
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f))
        {
            RpcCall.Invoke(f, ZDOMan.GetSessionID(), parameters);
        }
    }
}

/// <summary>Keeps an object's position and rotation in its ZDO.</summary>
public partial class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;

    [NonSerialized]
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public virtual void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        if (m_syncPosition)
        {
            zdo.SetPosition(transform.position);
        }
        if (m_syncRotation)
        {
            zdo.SetRotation(transform.rotation);
        }
        if (m_syncScale)
        {
            zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        }
    }
}

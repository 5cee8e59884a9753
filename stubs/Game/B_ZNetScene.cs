// Stand-in for the game's ZNetScene (registry of networked prefabs and of the live instances): only what the
// plug-in calls. Every object is loaded on this machine as long as it exists; the data of an object that was made as a
// ghost (ZNetView.m_ghostInit: a zone or room made without being loaded) is loaded into a new object in the next frame,
// at the place and turn its data holds.
using System.Collections.Generic;
using UnityEngine;

/// <summary>Knows every networked prefab by name and hash, and every live networked object.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    /// <summary>Prefabs with a ZNetView.</summary>
    public List<GameObject> m_prefabs = new List<GameObject>();

    /// <summary>Prefabs without a ZNetView that are still looked up by name.</summary>
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

    /// <summary>All prefabs by the stable hash of their name.</summary>
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    /// <summary>Live objects by their data.</summary>
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    /// <summary>Data without an object that is loaded in the next frame.</summary>
    [System.NonSerialized]
    private readonly List<ZDO> m_toLoad = new List<ZDO>();

    public virtual void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            Register(prefab);
        }
        foreach (GameObject prefab in m_nonNetViewPrefabs)
        {
            Register(prefab);
        }
    }

    public virtual void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Register(GameObject prefab)
    {
        if (prefab != null)
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    /// <summary>Adds a prefab (with a ZNetView or not) to the lists and the lookup.</summary>
    public void AddPrefab(GameObject prefab)
    {
        if (prefab == null)
        {
            return;
        }
        List<GameObject> list = prefab.GetComponent<ZNetView>() != null ? m_prefabs : m_nonNetViewPrefabs;
        if (!list.Contains(prefab))
        {
            list.Add(prefab);
        }
        Register(prefab);
    }

    public GameObject GetPrefab(string name)
    {
        return name == null ? null : GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null ? prefab : null;
    }

    public void AddInstance(ZDO zdo, ZNetView view)
    {
        if (zdo != null)
        {
            m_instances[zdo] = view;
        }
    }

    public void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (zdo != null && m_instances.TryGetValue(zdo, out ZNetView current) && ReferenceEquals(current, view))
        {
            m_instances.Remove(zdo);
        }
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    /// <summary>Loads the object of this data in the next frame (if the data is still there and has no object).</summary>
    public void Load(ZDO zdo)
    {
        if (zdo != null && !m_toLoad.Contains(zdo))
        {
            m_toLoad.Add(zdo);
        }
    }

    /// <summary>Each frame: the objects of the data waiting to load are made.</summary>
    public virtual void Update()
    {
        if (m_toLoad.Count == 0)
        {
            return;
        }
        var waiting = new List<ZDO>(m_toLoad);
        m_toLoad.Clear();
        foreach (ZDO zdo in waiting)
        {
            if (zdo.IsValid() && FindInstance(zdo) == null)
            {
                CreateObject(zdo);
            }
        }
    }

    /// <summary>Makes the object of the data: its prefab at the data's place and turn, with that data.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            return null;
        }
        ZNetView.m_initZDO = zdo;
        try
        {
            return UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.m_initZDO = null;
        }
    }

    /// <summary>Everything is loaded on this machine.</summary>
    public bool IsAreaReady(Vector3 point) => true;

    /// <summary>Destroys a networked object together with its data.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null)
        {
            return;
        }
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
            view.ResetZDO();
        }
        UnityEngine.Object.Destroy(go);
    }
}

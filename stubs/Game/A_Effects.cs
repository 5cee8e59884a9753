// Stand-in for the game's effect lists, sound effects (ZSFX) and drop tables: only what the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A list of effect prefabs (particles, sounds) spawned together.</summary>
[Serializable]
public partial class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = string.Empty;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects()
    {
        if (m_effectPrefabs == null)
        {
            return false;
        }
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect != null && effect.m_enabled && effect.m_prefab)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Spawns every enabled effect at the position (attached to the parent when asked).</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID parent = default(ZDOID))
    {
        List<GameObject> spawned = new List<GameObject>();
        if (m_effectPrefabs == null)
        {
            return spawned.ToArray();
        }
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || !effect.m_prefab || (effect.m_variant >= 0 && variant >= 0 && effect.m_variant != variant))
            {
                continue;
            }
            Transform attachTo = effect.m_attach && baseParent ? baseParent : null;
            if (attachTo && !string.IsNullOrEmpty(effect.m_childTransform))
            {
                Transform child = Utils.FindChild(attachTo, effect.m_childTransform);
                if (child)
                {
                    attachTo = child;
                }
            }
            Quaternion rotation = effect.m_randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)
                : effect.m_inheritParentRotation && baseParent ? baseParent.rotation : baseRot;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, attachTo ? attachTo.position : basePos, rotation);
            if (attachTo)
            {
                go.transform.SetParent(attachTo, true);
            }
            if (effect.m_scale)
            {
                go.transform.localScale = go.transform.localScale * scale;
            }
            else if (effect.m_inheritParentScale && baseParent)
            {
                go.transform.localScale = baseParent.localScale;
            }
            spawned.Add(go);
        }
        return spawned.ToArray();
    }
}

/// <summary>A sound effect player.</summary>
public partial class ZSFX : MonoBehaviour
{
    /// <summary>
    /// This stub only holds the pitch range and plays nothing. The game's ZSFX plays its audio at a
    /// random pitch between m_minPitch and m_maxPitch.
    /// </summary>
    public float m_minPitch = 1f;
    public float m_maxPitch = 1f;
}

/// <summary>A weighted table of drops: how many, how likely, and which.</summary>
[Serializable]
public partial class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public DropTable Clone()
    {
        DropTable copy = (DropTable)MemberwiseClone();
        copy.m_drops = new List<DropData>(m_drops);
        return copy;
    }

    public bool IsEmpty() => m_drops.Count == 0;

    /// <summary>Rolls the table: nothing when the chance fails, else between min and max picks.</summary>
    public List<GameObject> GetDropList()
    {
        if (UnityEngine.Random.value > m_dropChance)
        {
            return new List<GameObject>();
        }
        int amount = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        return GetDropList(amount);
    }

    /// <summary>Picks the given number of drops by weight (each at most once with one-of-each); each pick adds
    /// its stack size of objects.</summary>
    public List<GameObject> GetDropList(int amount)
    {
        List<GameObject> result = new List<GameObject>();
        foreach (DropData drop in Pick(amount))
        {
            int stack = UnityEngine.Random.Range(drop.m_stackMin, drop.m_stackMax + 1);
            for (int i = 0; i < stack; i++)
            {
                result.Add(drop.m_item);
            }
        }
        return result;
    }

    /// <summary>As GetDropList, as item stacks.</summary>
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        List<ItemDrop.ItemData> result = new List<ItemDrop.ItemData>();
        if (UnityEngine.Random.value > m_dropChance)
        {
            return result;
        }
        int amount = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        foreach (DropData drop in Pick(amount))
        {
            ItemDrop itemDrop = drop.m_item ? drop.m_item.GetComponent<ItemDrop>() : null;
            if (itemDrop == null)
            {
                continue;
            }
            ItemDrop.ItemData item = itemDrop.m_itemData.Clone();
            item.m_dropPrefab = drop.m_item;
            item.m_stack = Mathf.Min(UnityEngine.Random.Range(drop.m_stackMin, drop.m_stackMax + 1), Mathf.Max(1, item.m_shared.m_maxStackSize));
            result.Add(item);
        }
        return result;
    }

    private List<DropData> Pick(int amount)
    {
        List<DropData> picks = new List<DropData>();
        List<DropData> pool = new List<DropData>();
        foreach (DropData drop in m_drops)
        {
            if (drop.m_item != null)
            {
                pool.Add(drop);
            }
        }
        for (int n = 0; n < amount && pool.Count > 0; n++)
        {
            float total = 0f;
            foreach (DropData drop in pool)
            {
                total += drop.m_weight;
            }
            float roll = UnityEngine.Random.Range(0f, total);
            int index = pool.Count - 1;
            float sum = 0f;
            for (int i = 0; i < pool.Count; i++)
            {
                sum += pool[i].m_weight;
                if (roll <= sum)
                {
                    index = i;
                    break;
                }
            }
            picks.Add(pool[index]);
            if (m_oneOfEach)
            {
                pool.RemoveAt(index);
            }
        }
        return picks;
    }
}

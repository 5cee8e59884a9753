// Stand-in for the game's fishing parts (Fish, FishingFloat) and for the fish that live in the water near the
// players (FishSpawner, on the world object made at the start): only what the plug-in calls.
//
// The flow: a cast with the held rod lets its attack's projectile go (Projectile, A_Combat.cs); where it lands it
// leaves the float (FishingFloat.Setup). A float in the water (where the ground lies below the water level: the sea,
// ZoneSystem.m_coastX) floats on its surface. Fish in the water look for a float once a second (Fish.FindFloat) and
// bite the one they find: it is hooked. The owner reels a hooked float in (faster with fishing skill, at a stamina
// cost while the fish fights); once it is ashore or at the owner's feet the fish is landed (FishingFloat.Catch). A
// float out of the water is reeled in too; the float goes when its owner puts the rod away or the line runs out.
// No bait: every fish takes every float, now and then.
//
// Patch targets reached here:
//   FishingFloat.FixedUpdate (Patches FishingStart/FishingEnd) <- the frame loop (each fixed step)
//   Player.UseStamina (Patches ReduceFishingStamina) <- FishingFloat.FixedUpdate while a hooked fish fights
//   Fish.FindFloat (RodPatches NjordsLure) <- Fish.Update, once a second for a fish in the water
//   FishingFloat.Catch (Patches NetCatchExtra, Patches MistTroutCatch, RodPatches NjordsBlessing) <- FishingFloat.FixedUpdate
//     when a hooked float is reeled ashore
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A fish swimming in the water; it is an item once caught.</summary>
public partial class Fish : MonoBehaviour
{
    private static readonly List<Fish> s_instances = new List<Fish>();

    /// <summary>How often a fish in the water looks for a float (seconds), and the chance that it goes for one it finds.</summary>
    public float m_floatSearchInterval = 1f;
    public float m_biteChance = 0.1f;

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public float m_floatSearchTimer;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!s_instances.Contains(this))
        {
            s_instances.Add(this);
        }
    }

    public virtual void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public static List<Fish> GetAllInstances() => s_instances;

    /// <summary>In the water: where the ground lies below the water level, at or below its surface.</summary>
    public bool IsInWater() => FishingFloat.IsWater(transform.position);

    /// <summary>On a hook: the catch of a float.</summary>
    public bool IsHooked()
    {
        foreach (FishingFloat f in FishingFloat.GetAllInstances())
        {
            if (f && f.GetCatch() == this)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Once a second a fish in the water looks for a float and bites the one it finds.</summary>
    public virtual void Update()
    {
        if ((m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) || !IsInWater() || IsHooked())
        {
            return;
        }
        m_floatSearchTimer += Time.deltaTime;
        if (m_floatSearchTimer < m_floatSearchInterval)
        {
            return;
        }
        m_floatSearchTimer = 0f;
        FishingFloat found = FindFloat();
        if (found && !found.GetCatch())
        {
            found.m_catch = this;
        }
    }

    /// <summary>The nearest float in the water, within its range, that has no fish yet; the fish goes for it now and
    /// then (<see cref="m_biteChance"/> a look).</summary>
    public FishingFloat FindFloat()
    {
        FishingFloat best = null;
        float bestDistance = float.MaxValue;
        foreach (FishingFloat f in FishingFloat.GetAllInstances())
        {
            if (!f || !f.IsInWater() || f.GetCatch())
            {
                continue;
            }
            float distance = Vector3.Distance(transform.position, f.transform.position);
            if (distance <= f.m_range && distance < bestDistance)
            {
                best = f;
                bestDistance = distance;
            }
        }
        return best && UnityEngine.Random.value < m_biteChance ? best : null;
    }
}

/// <summary>The float at the end of a fishing line.</summary>
public partial class FishingFloat : MonoBehaviour, IProjectile
{
    private static readonly List<FishingFloat> s_allInstances = new List<FishingFloat>();

    public float m_maxDistance = 30f;
    public float m_moveForce = 10f;
    public float m_pullLineSpeed = 1f;
    public float m_pullLineSpeedMaxSkill = 2f;
    public float m_hookedStaminaPerSec = 1f;
    public float m_breakDistance = 4f;
    public float m_range = 10f;
    public GameObject m_rodLine;

    /// <summary>How close to its owner a reeled-in float comes before it is out of the water for good.</summary>
    public const float LandDistance = 2f;

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public float m_lineLength;
    [NonSerialized]
    public Character m_owner;
    [NonSerialized]
    public ItemDrop.ItemData m_rod;
    [NonSerialized]
    public Fish m_catch;
    [NonSerialized]
    public bool m_inWater;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!s_allInstances.Contains(this))
        {
            s_allInstances.Add(this);
        }
    }

    public virtual void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    public static List<FishingFloat> GetAllInstances() => s_allInstances;

    /// <summary>Cast: the float belongs to the caster and the rod it was cast with; the line is out to here.</summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_rod = item;
        m_lineLength = owner ? Vector3.Distance(owner.transform.position, transform.position) : 0f;
    }

    public Character GetOwner() => m_owner;

    public Fish GetCatch() => m_catch;

    public bool IsInWater() => m_inWater;

    /// <summary>Water: where the ground lies below the water level, up to the water's surface.</summary>
    public static bool IsWater(Vector3 point)
    {
        ZoneSystem zones = ZoneSystem.instance;
        return zones && point.y <= zones.m_waterLevel && zones.GetGroundHeight(point) < zones.m_waterLevel;
    }

    /// <summary>
    /// In water the float floats on the surface. Its owner reels it in when a fish is on it (the fight costs stamina)
    /// or when it lies out of the water; a hooked fish reeled ashore or to the owner's feet is caught. The float goes
    /// when its owner is gone, has put the rod away or is farther off than the line reaches.
    /// </summary>
    public void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return;
        }
        ZoneSystem zones = ZoneSystem.instance;
        m_inWater = IsWater(transform.position);
        if (m_inWater)
        {
            Vector3 surface = transform.position;
            surface.y = zones.m_waterLevel;
            transform.position = surface;
        }
        Humanoid holder = m_owner as Humanoid;
        if (!m_owner || m_owner.IsDead() || (m_rod != null && holder != null && !holder.IsItemEquiped(m_rod)))
        {
            Remove();
            return;
        }
        Vector3 toOwner = m_owner.transform.position - transform.position;
        toOwner.y = 0f;
        m_lineLength = toOwner.magnitude;
        if (m_lineLength > m_maxDistance)
        {
            Remove();
            return;
        }
        if (m_catch && !m_catch.gameObject.activeInHierarchy)
        {
            m_catch = null;
        }
        if (!m_catch && m_inWater)
        {
            return;
        }
        // Reel in: faster with the owner's fishing skill.
        float skill = Mathf.Clamp01(m_owner.GetSkillLevel(Skills.SkillType.Fishing) / 100f);
        float step = Mathf.Lerp(m_pullLineSpeed, m_pullLineSpeedMaxSkill, skill) * Time.fixedDeltaTime;
        transform.position += toOwner.normalized * Mathf.Min(step, m_lineLength);
        m_lineLength = Mathf.Max(0f, m_lineLength - step);
        m_inWater = IsWater(transform.position);
        if (m_catch)
        {
            m_catch.transform.position = transform.position;
            if (m_owner is Player player)
            {
                player.UseStamina(m_hookedStaminaPerSec * Time.fixedDeltaTime);
            }
            if (!m_inWater || m_lineLength <= LandDistance)
            {
                Fish fish = m_catch;
                m_catch = null;
                Catch(fish, m_owner);
                Remove();
            }
        }
        else if (m_lineLength <= LandDistance)
        {
            Remove();
        }
    }

    private void Remove()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Destroy();
        }
        else
        {
            Destroy(gameObject);
        }
    }

    /// <summary>Lands the fish: it goes into the owner's inventory (or stays where it is when that is full), and the
    /// fishing skill rises.</summary>
    public static void Catch(Fish fish, Character owner)
    {
        if (!fish)
        {
            return;
        }
        Humanoid humanoid = owner as Humanoid;
        ItemDrop drop = fish.GetComponent<ItemDrop>();
        if (humanoid != null && drop != null)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(fish.gameObject)) : null;
            item.m_dropPrefab = prefab ? prefab : drop.m_itemData.m_dropPrefab;
            if (humanoid.GetInventory().AddItem(item))
            {
                humanoid.ShowPickupMessage(item, item.m_stack);
                ZNetView view = fish.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    view.Destroy();
                }
                else
                {
                    Destroy(fish.gameObject);
                }
            }
        }
        if (owner != null)
        {
            owner.RaiseSkill(Skills.SkillType.Fishing, 1f);
        }
    }
}

/// <summary>
/// The fish of the water around the players: every few seconds, where there is water within <see cref="m_radius"/> of
/// a player and fewer than <see cref="m_maxNear"/> fish swim there, one of the game's fish is put into it, just under
/// the surface. Fish it put there go again when no player is near them any more.
/// </summary>
public partial class FishSpawner : MonoBehaviour
{
    public float m_interval = 2f;
    public float m_radius = 15f;
    public int m_maxNear = 4;

    [NonSerialized]
    public float m_timer;
    [NonSerialized]
    public List<Fish> m_spawned = new List<Fish>();

    private static readonly List<GameObject> s_fishPrefabs = new List<GameObject>();

    public virtual void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < m_interval || !ZoneSystem.instance || !ZNetScene.instance)
        {
            return;
        }
        m_timer = 0f;
        m_spawned.RemoveAll(f => !f);
        foreach (Fish fish in m_spawned.ToArray())
        {
            if (!Player.IsPlayerInRange(fish.transform.position, m_radius * 2f) && !fish.IsHooked())
            {
                ZNetScene.instance.Destroy(fish.gameObject);
                m_spawned.Remove(fish);
            }
        }
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player && Near(player.transform.position) < m_maxNear)
            {
                Spawn(player.transform.position);
            }
        }
    }

    /// <summary>Fish in the water within the radius of the point.</summary>
    private int Near(Vector3 point)
    {
        int count = 0;
        foreach (Fish fish in Fish.GetAllInstances())
        {
            if (fish && fish.gameObject.activeInHierarchy && Vector3.Distance(fish.transform.position, point) <= m_radius)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>One fish at one of the water spots around the point (on two rings of eight), if there is water.</summary>
    private void Spawn(Vector3 center)
    {
        ZoneSystem zones = ZoneSystem.instance;
        var spots = new List<Vector3>();
        for (int ring = 1; ring <= 2; ring++)
        {
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI / 4f;
                Vector3 spot = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (m_radius * ring / 2f);
                spot.y = zones.m_waterLevel - 0.5f;
                if (FishingFloat.IsWater(spot))
                {
                    spots.Add(spot);
                }
            }
        }
        if (spots.Count == 0)
        {
            return;
        }
        if (s_fishPrefabs.Count == 0)
        {
            foreach (GameObject prefab in GamePrefabs.All)
            {
                if (prefab.GetComponent<Fish>())
                {
                    s_fishPrefabs.Add(prefab);
                }
            }
        }
        if (s_fishPrefabs.Count == 0)
        {
            return;
        }
        Vector3 at = spots[UnityEngine.Random.Range(0, spots.Count)];
        GameObject made = Instantiate(s_fishPrefabs[UnityEngine.Random.Range(0, s_fishPrefabs.Count)], at,
            Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        m_spawned.Add(made.GetComponent<Fish>());
    }
}

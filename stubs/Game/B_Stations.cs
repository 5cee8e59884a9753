// Stand-in for the game's stations (CraftingStation, Fireplace, CookingStation, Fermenter, Smelter, Beehive,
// SmokeSpawner): only what the plug-in calls. Fuel, slots and contents live in the ZDO and advance on the game
// clock; a beehive looks at its bees on its timer (UpdateBees; the time of its last look in the ZDO's lastTime) and
// gathers honey where its biome and cover allow. A
// cooking station shows what lies in each slot: the item's visual parts under the slot's transform (where the
// plug-in's HangingGoods turns and scales them), and its fire while it burns.
//
// Patch targets reached here:
//   Fireplace.UpdateFireplace (GuestPatches) <- each frame (Fireplace.Update)
//   Fireplace.UseItem (RitesPatches) <- using an item on the aimed fire (Humanoid.UseItem)
//   CookingStation.GetDeltaTime (SmokehousePatches OnlyWhileItSmokes) <- CookingStation.Update -> UpdateCooking
//   CookingStation.RPC_RemoveDoneItem (SmokehousePatches MoreFromTheSmoke) <- CookingStation.Interact / the add-food
//     switch with nothing in hand (Player.Interact)
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Shared steps of the station stand-ins.</summary>
internal static class StationHelper
{
    public static double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;

    /// <summary>Seconds since the time stored under the key; stores now.</summary>
    public static float TakeDeltaTime(ZDO zdo, string key)
    {
        double now = Now();
        double last = zdo.GetFloat(key, -1f) < 0f ? now : zdo.GetFloat(key, 0f);
        zdo.Set(key, (float)now);
        return Mathf.Max(0f, (float)(now - last));
    }

    public static string PrefabName(ItemDrop item) => item != null ? Utils.GetPrefabName(item.gameObject) : string.Empty;

    /// <summary>Spawns a stack of the item at the point.</summary>
    public static void SpawnItem(ItemDrop item, Vector3 position, int stack)
    {
        if (item == null || stack <= 0)
        {
            return;
        }
        GameObject go = UnityEngine.Object.Instantiate(item.gameObject, position, Quaternion.identity);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop != null && drop.m_itemData != null)
        {
            drop.m_itemData.m_stack = stack;
        }
    }
}

/// <summary>A workbench, forge, cauldron ...: recipes need it, extensions raise its level.</summary>
public partial class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = string.Empty;
    public Sprite m_icon;
    public float m_discoverRange = 4f;
    public float m_rangeBuild = 10f;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    public bool m_showBasicRecipies;
    public float m_useDistance = 2f;
    public bool m_canRepair = true;
    public bool m_upgrader;
    public Skills.SkillType m_craftingSkill = Skills.SkillType.None;
    public EffectList m_craftItemDoneEffects = new EffectList();
    public float m_updateExtensionTimer;

    /// <summary>Shown while someone uses the station.</summary>
    public GameObject m_inUseObject;

    /// <summary>The "crafting" animation value a user plays at this station.</summary>
    public int m_useAnimation;

    [NonSerialized]
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allStations.Add(this);
    }

    public virtual void OnDestroy()
    {
        s_allStations.Remove(this);
    }

    /// <summary>1 plus one for each connected extension (extensions are ignored when not checked).</summary>
    public int GetLevel(bool checkExtensions = true)
    {
        // In this stub every connected extension counts, even two of the same kind, and leaving
        // out the check gives 1. In the game only one extension of each kind raises the level, and
        // leaving out the check gives the count found last time.
        if (!checkExtensions)
        {
            return 1;
        }
        return 1 + GetExtensions().Count;
    }

    public List<StationExtension> GetExtensions()
    {
        var list = new List<StationExtension>();
        foreach (StationExtension extension in StationExtension.m_allExtensions)
        {
            if (extension != null && extension.IsConnectedTo(this))
            {
                list.Add(extension);
            }
        }
        return list;
    }

    /// <summary>The nearest station with the given name within range of the point.</summary>
    public static CraftingStation FindClosestStationInRange(string name, Vector3 point, float range)
    {
        CraftingStation best = null;
        float bestDistance = float.MaxValue;
        foreach (CraftingStation station in s_allStations)
        {
            if (station == null || station.m_name != name)
            {
                continue;
            }
            float distance = Vector3.Distance(station.transform.position, point);
            if (distance < range && distance < bestDistance)
            {
                best = station;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>A station with the given name whose build range holds the point.</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in s_allStations)
        {
            // This stub measures the distance in 3D, so height above or below the station counts
            // against the build range. The game measures it level with the station, ignoring
            // height.
            if (station != null && station.m_name == name && Vector3.Distance(station.transform.position, point) < station.m_rangeBuild)
            {
                return station;
            }
        }
        return null;
    }

    /// <summary>The player comes to know every station whose discover range holds it.</summary>
    public static void UpdateKnownStationsInRange(Player player)
    {
        Vector3 point = player.transform.position;
        foreach (CraftingStation station in s_allStations.ToArray())
        {
            if (station != null && station.gameObject.activeInHierarchy
                && Vector3.Distance(station.transform.position, point) < station.m_discoverRange)
            {
                player.AddKnownStation(station);
            }
        }
    }

    public string GetHoverText() => Localization.instance.Localize(m_name);

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player player))
        {
            return false;
        }
        // This stub opens the station without checking m_craftRequireRoof or m_craftRequireFire.
        // The game refuses a station that lacks its roof or fire and tells the player why.
        player.SetCraftingStation(this);
        // The station's crafting screen opens for the local player.
        if (player == Player.m_localPlayer && InventoryGui.instance != null)
        {
            InventoryGui.instance.Show(null);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>Something that burns fuel over time (fires, torches).</summary>
public partial class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canTurnOff;
    public bool m_disableCoverCheck;
    public float m_holdRepeatInterval = 0.2f;
    public GameObject m_enabledObject;
    public ItemDrop m_fuelItem;
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_toggleOnEffects = new EffectList();
    public SmokeSpawner m_smokeSpawner;

    [NonSerialized]
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        }
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    public virtual void Update()
    {
        UpdateFireplace();
    }

    /// <summary>Burns the fuel for the time passed and shows the fire while it burns.</summary>
    public void UpdateFireplace()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        // This stub burns fuel whenever the fire owns its ZDO and has fuel, without looking at
        // cover or weather. The game's fire checks its cover and the rain, unless
        // m_disableCoverCheck is set.
        if (m_nview.IsOwner() && !m_infiniteFuel)
        {
            ZDO zdo = m_nview.GetZDO();
            float dt = StationHelper.TakeDeltaTime(zdo, "km_stand_in_fire_time");
            float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            if (fuel > 0f && m_secPerFuel > 0f)
            {
                zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - dt / m_secPerFuel));
            }
        }
        if (m_enabledObject != null)
        {
            bool burning = IsBurning();
            if (m_enabledObject.activeSelf != burning)
            {
                m_enabledObject.SetActive(burning);
            }
        }
    }

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    public void SetFuel(float fuel)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, m_maxFuel));
        }
    }

    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;

    public void RPC_AddFuel(long sender)
    {
        if (m_nview != null && m_nview.IsOwner())
        {
            float fuel = GetFuel();
            if (fuel < m_maxFuel)
            {
                SetFuel(fuel + 1f);
                m_fuelAddedEffects?.Create(transform.position, transform.rotation);
            }
        }
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + " ( $piece_fire_fuel " + Mathf.CeilToInt(GetFuel()) + "/" + (int)m_maxFuel + " )");

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // In this stub a held key adds one fuel on every call, since hold and m_holdRepeatInterval
        // are ignored. The game spaces held use by m_holdRepeatInterval, and it also lets a fire
        // with m_canTurnOff be switched on and off.
        if (user == null || m_fuelItem == null || m_infiniteFuel)
        {
            return false;
        }
        Inventory inventory = user.GetInventory();
        string fuelName = m_fuelItem.m_itemData.m_shared.m_name;
        if (GetFuel() > m_maxFuel - 1f || inventory == null || !inventory.HaveItem(fuelName))
        {
            return false;
        }
        inventory.RemoveItem(fuelName, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    /// <summary>Adds the item as fuel when it is this fire's fuel.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || m_fuelItem == null || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name)
        {
            return false;
        }
        if (GetFuel() > m_maxFuel - 1f)
        {
            return false;
        }
        user?.GetInventory()?.RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }
}

/// <summary>Puffs smoke above a fire.</summary>
public partial class SmokeSpawner : MonoBehaviour
{
}

/// <summary>A cooking station: items are put into slots and cook over time; done items are taken out.</summary>
public partial class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public const int StatusCooking = 0;
    public const int StatusDone = 1;
    public const int StatusBurnt = 2;

    public string m_name = "CookingStation";
    public string m_addItemTooltip = "$piece_cstand_cook";
    public Switch m_addFoodSwitch;
    public Switch m_addFuelSwitch;
    public Transform m_spawnPoint;
    public Transform[] m_slots = new Transform[0];
    public ParticleSystem[] m_donePS = new ParticleSystem[0];
    public ParticleSystem[] m_burntPS = new ParticleSystem[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public List<ItemDrop> m_incompatibleItems = new List<ItemDrop>();
    public ItemDrop m_overCookedItem;
    public bool m_canOvercookItems = true;
    public bool m_requireFire = true;
    public Transform[] m_fireCheckPoints = new Transform[0];
    public float m_fireCheckRadius = 0.25f;
    public bool m_useFuel;
    public bool m_useFueldWhileEmpty;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_secPerFuel = 5000;
    public GameObject m_haveFuelObject;
    public GameObject m_haveFireObject;

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public GameObject[] m_slotVisuals;
    [NonSerialized]
    public string[] m_slotVisualItems;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<Vector3, int>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
        if (m_addFoodSwitch != null)
        {
            m_addFoodSwitch.m_onUse = OnAddFoodSwitch;
            m_addFoodSwitch.m_onHover = GetHoverText;
        }
        if (m_addFuelSwitch != null)
        {
            m_addFuelSwitch.m_onUse = OnAddFuelSwitch;
            m_addFuelSwitch.m_onHover = GetFuelHoverText;
        }
    }

    public virtual void Update()
    {
        UpdateCooking();
        UpdateVisual();
    }

    /// <summary>Each slot shows the item that lies in it (a new visual when the item changes, none when empty); the
    /// fuel shows while there is fuel, the fire while the station burns (fuel and something cooking, or a fire beneath).</summary>
    public void UpdateVisual()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        // This stub never plays m_donePS or m_burntPS. The game shows those particles over a slot
        // whose item is done or burnt.
        bool fuel = m_useFuel && GetFuel() > 0f;
        bool burning = m_useFuel ? fuel && (m_useFueldWhileEmpty || IsCooking()) : IsFireLit();
        if (m_haveFuelObject != null && m_haveFuelObject.activeSelf != fuel)
        {
            m_haveFuelObject.SetActive(fuel);
        }
        if (m_haveFireObject != null && m_haveFireObject.activeSelf != burning)
        {
            m_haveFireObject.SetActive(burning);
        }
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = m_nview.GetZDO().GetString("slot" + i, "");
            if (m_slotVisualItems == null || m_slotVisualItems.Length != m_slots.Length || m_slotVisualItems[i] != item)
            {
                SetSlotVisual(i, item);
            }
        }
    }

    /// <summary>Puts the item's visual parts (the children of its prefab that show) under the slot, in place of
    /// what the slot showed before.</summary>
    public void SetSlotVisual(int slot, string itemName)
    {
        if (m_slotVisualItems == null || m_slotVisualItems.Length != m_slots.Length)
        {
            m_slotVisuals = new GameObject[m_slots.Length];
            m_slotVisualItems = new string[m_slots.Length];
        }
        if (m_slotVisuals[slot] != null)
        {
            Destroy(m_slotVisuals[slot]);
        }
        m_slotVisuals[slot] = null;
        m_slotVisualItems[slot] = itemName;
        GameObject prefab = itemName != "" && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemName) : null;
        if (prefab == null || m_slots[slot] == null)
        {
            return;
        }
        var visual = new GameObject(itemName);
        visual.transform.SetParent(m_slots[slot], false);
        for (int i = 0; i < prefab.transform.childCount; i++)
        {
            Transform part = prefab.transform.GetChild(i);
            if (part.GetComponentInChildren<Renderer>(true) != null)
            {
                Instantiate(part.gameObject, visual.transform, false);
            }
        }
        m_slotVisuals[slot] = visual;
    }

    /// <summary>Seconds since the last cooking step (game clock); the time of the step is kept in the ZDO (ticks).</summary>
    public float GetDeltaTime()
    {
        long now = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;
        long last = m_nview.GetZDO().GetLong(ZDOVars.s_startTime, now);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, now);
        return Mathf.Max(0f, (float)((double)(now - last) / TimeSpan.TicksPerSecond));
    }

    /// <summary>Whether a slot holds something that still cooks here.</summary>
    private bool IsCooking()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = m_nview.GetZDO().GetString("slot" + i, "");
            ItemConversion conversion = item != "" ? GetItemConversion(item) : null;
            if (conversion != null && StationHelper.PrefabName(conversion.m_from) == item)
            {
                return true;
            }
        }
        return false;
    }

    public bool IsFireLit()
    {
        if (!m_requireFire)
        {
            return true;
        }
        foreach (Transform point in m_fireCheckPoints)
        {
            if (point != null && EffectArea.IsPointInsideArea(point.position, EffectArea.Type.Burning, m_fireCheckRadius))
            {
                return true;
            }
        }
        return false;
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);

    public void SetFuel(float fuel) => m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);

    /// <summary>One cooking step: every filled slot cooks for the time passed while there is heat.</summary>
    public void UpdateCooking()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        float dt = GetDeltaTime();
        bool heat = m_useFuel ? GetFuel() > 0f : IsFireLit();
        if (!heat)
        {
            return;
        }
        bool cooking = false;
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = zdo.GetString("slot" + i, "");
            if (item == "")
            {
                continue;
            }
            float time = zdo.GetFloat("slot" + i, 0f) + dt;
            int status = zdo.GetInt("slotstatus" + i, StatusCooking);
            ItemConversion conversion = GetItemConversion(item);
            if (conversion != null && StationHelper.PrefabName(conversion.m_from) == item)
            {
                cooking = true;
                if (time > conversion.m_cookTime)
                {
                    item = StationHelper.PrefabName(conversion.m_to);
                    status = StatusDone;
                    time = 0f;
                }
            }
            else if (conversion != null && m_canOvercookItems && m_overCookedItem != null && time > conversion.m_cookTime)
            {
                item = StationHelper.PrefabName(m_overCookedItem);
                status = StatusBurnt;
            }
            zdo.Set("slot" + i, item);
            zdo.Set("slot" + i, time);
            zdo.Set("slotstatus" + i, status);
        }
        if (m_useFuel && (cooking || m_useFueldWhileEmpty) && m_secPerFuel > 0)
        {
            SetFuel(Mathf.Max(0f, GetFuel() - dt / m_secPerFuel));
        }
    }

    /// <summary>The conversion that cooks the item, or whose result it is (by prefab name).</summary>
    public ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion != null && (StationHelper.PrefabName(conversion.m_from) == itemName || StationHelper.PrefabName(conversion.m_to) == itemName))
            {
                return conversion;
            }
        }
        return null;
    }

    /// <summary>Whether the item is a finished result (a conversion's product or the overcooked item).</summary>
    public bool IsItemDone(string itemName)
    {
        if (m_overCookedItem != null && StationHelper.PrefabName(m_overCookedItem) == itemName)
        {
            return true;
        }
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion != null && StationHelper.PrefabName(conversion.m_to) == itemName)
            {
                return true;
            }
        }
        return false;
    }

    public bool IsItemAllowed(ItemDrop.ItemData item)
    {
        if (item == null || item.m_dropPrefab == null)
        {
            return false;
        }
        string name = Utils.GetPrefabName(item.m_dropPrefab);
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion != null && StationHelper.PrefabName(conversion.m_from) == name)
            {
                return true;
            }
        }
        return false;
    }

    public int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            if (m_nview.GetZDO().GetString("slot" + i, "") == "")
            {
                return i;
            }
        }
        return -1;
    }

    public void RPC_AddItem(long sender, string itemName)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        int slot = GetFreeSlot();
        if (slot < 0)
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slot" + slot, 0f);
        zdo.Set("slotstatus" + slot, StatusCooking);
        SetSlotVisual(slot, itemName);
    }

    public void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner() && GetFuel() < m_maxFuel)
        {
            SetFuel(GetFuel() + 1f);
        }
    }

    /// <summary>Takes the first done (or burnt) item out: spawns the given amount next to the user.</summary>
    public void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = zdo.GetString("slot" + i, "");
            if (item == "" || zdo.GetInt("slotstatus" + i, StatusCooking) == StatusCooking)
            {
                continue;
            }
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Vector3 at = m_spawnPoint != null ? m_spawnPoint.position : transform.position + Vector3.up;
            StationHelper.SpawnItem(drop, Vector3.MoveTowards(at, userPoint, 0.5f), amount);
            zdo.Set("slot" + i, "");
            zdo.Set("slot" + i, 0f);
            zdo.Set("slotstatus" + i, StatusCooking);
            return;
        }
    }

    public bool HaveDoneItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            if (m_nview.GetZDO().GetString("slot" + i, "") != "" && m_nview.GetZDO().GetInt("slotstatus" + i, StatusCooking) != StatusCooking)
            {
                return true;
            }
        }
        return false;
    }

    public bool OnAddFoodSwitch(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null)
        {
            if (HaveDoneItem())
            {
                m_nview.InvokeRPC("RPC_RemoveDoneItem", user != null ? user.transform.position : transform.position, 1);
                return true;
            }
            // With nothing in hand and nothing done, this stub does nothing. The game's cooking
            // station takes a cookable item from the user's inventory and puts it into a free
            // slot.
            return false;
        }
        return UseItem(user, item);
    }

    public bool OnAddFuelSwitch(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null || user == null)
        {
            return false;
        }
        string fuelName = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuelName)
        {
            return false;
        }
        Inventory inventory = user.GetInventory();
        if (inventory == null || !inventory.HaveItem(fuelName) || GetFuel() > m_maxFuel - 1)
        {
            return false;
        }
        inventory.RemoveItem(fuelName, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>1-8</b></color>] " + m_addItemTooltip);

    /// <summary>What the fuel switch shows: the fuel held (a piece that burns counts whole) and the most it holds.</summary>
    public string GetFuelHoverText() => Localization.instance.Localize(m_name + " ( " + (m_fuelItem != null ? m_fuelItem.m_itemData.m_shared.m_name : "")
        + " " + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + " )");

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !HaveDoneItem())
        {
            return false;
        }
        m_nview.InvokeRPC("RPC_RemoveDoneItem", user != null ? user.transform.position : transform.position, 1);
        return true;
    }

    /// <summary>Puts the item into a free slot when the station cooks it.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!IsItemAllowed(item) || GetFreeSlot() < 0)
        {
            return false;
        }
        user?.GetInventory()?.RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddItem", Utils.GetPrefabName(item.m_dropPrefab));
        return true;
    }
}

/// <summary>A fermenter: one item goes in, after the fermentation time the products are tapped.</summary>
public partial class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    /// <summary>
    /// This stub has no Exposed state and never checks cover. The game's fermenter stops and
    /// reports itself exposed when it stands without enough cover.
    /// </summary>
    public enum Status
    {
        Empty,
        Fermenting,
        Ready
    }

    public string m_name = "Fermentation barrel";
    public float m_fermentationDuration = 2400f;
    public float m_tapDelay = 1.5f;
    public GameObject m_fermentingObject;
    public GameObject m_readyObject;
    public GameObject m_topObject;
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    [NonSerialized]
    public ZNetView m_nview;

    private static readonly int s_contentKey = "Content".GetStableHashCode();

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register<int, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
    }

    /// <summary>Hash of the prefab name of what is inside (0 = empty).</summary>
    public int GetContent() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(s_contentKey, 0) : 0;

    public ItemConversion GetConversion(int contentHash)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion != null && conversion.m_from != null && StationHelper.PrefabName(conversion.m_from).GetStableHashCode() == contentHash)
            {
                return conversion;
            }
        }
        return null;
    }

    public double GetFermentationTime()
    {
        long start = m_nview.GetZDO().GetLong(ZDOVars.s_startTime, 0L);
        if (start == 0L || ZNet.instance == null)
        {
            return -1d;
        }
        return TimeSpan.FromTicks(ZNet.instance.GetTime().Ticks - start).TotalSeconds;
    }

    public Status GetStatus()
    {
        if (GetContent() == 0)
        {
            return Status.Empty;
        }
        return GetFermentationTime() > m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    /// <summary>Shows the lid while something is inside and the tap when it is ready.</summary>
    public void SlowUpdate()
    {
        // In this stub only the add and tap RPCs call this, so the ready parts don't appear on
        // their own when fermentation ends. The game's fermenter calls it on a repeating timer.
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        Status status = GetStatus();
        if (m_topObject != null)
        {
            m_topObject.SetActive(status != Status.Empty);
        }
        if (m_fermentingObject != null)
        {
            m_fermentingObject.SetActive(status == Status.Fermenting);
        }
        if (m_readyObject != null)
        {
            m_readyObject.SetActive(status == Status.Ready);
        }
    }

    /// <summary>Fills the fermenter with the item of the given prefab hash (when empty and convertible).</summary>
    public void RPC_AddItem(long sender, int itemHash, bool flag)
    {
        if (!m_nview.IsOwner() || GetContent() != 0 || GetConversion(itemHash) == null)
        {
            return;
        }
        m_nview.GetZDO().Set(s_contentKey, itemHash);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
        SlowUpdate();
    }

    /// <summary>Taps a ready fermenter: spawns the products and empties it.</summary>
    public void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Ready)
        {
            return;
        }
        ItemConversion conversion = GetConversion(GetContent());
        m_nview.GetZDO().Set(s_contentKey, 0);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, 0L);
        // This stub empties the fermenter and spawns the products in one step. The game spawns the
        // tapped products only after m_tapDelay.
        if (conversion != null && conversion.m_to != null)
        {
            Vector3 at = m_outputPoint != null ? m_outputPoint.position : transform.position + Vector3.up;
            StationHelper.SpawnItem(conversion.m_to, at, conversion.m_producedItems);
        }
        SlowUpdate();
    }

    public string GetHoverText() => Localization.instance.Localize(m_name);

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || GetStatus() != Status.Ready)
        {
            return false;
        }
        m_nview.InvokeRPC("RPC_Tap");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || item.m_dropPrefab == null || GetContent() != 0)
        {
            return false;
        }
        int hash = Utils.GetPrefabName(item.m_dropPrefab).GetStableHashCode();
        if (GetConversion(hash) == null)
        {
            return false;
        }
        user?.GetInventory()?.RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddItem", hash, false);
        return true;
    }
}

/// <summary>A smelter, kiln or mill: turns ore into bars.</summary>
public partial class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    [NonSerialized]
    public ZNetView m_nview;

    public virtual void Awake()
    {
        // This stub takes no ore or fuel and produces nothing; only the conversion lookup works.
        // The game's smelter fills, burns fuel and turns out bars over time.
        m_nview = GetComponent<ZNetView>();
    }

    public ItemConversion GetItemConversion(string itemName)
    {
        return m_conversion.Find(c => c != null && StationHelper.PrefabName(c.m_from) == itemName);
    }
}

/// <summary>A beehive: makes honey over time in its biome.</summary>
public partial class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = string.Empty;
    public string m_areaText = string.Empty;
    public Transform m_coverPoint;
    public Transform m_spawnPoint;
    public GameObject m_beeEffect;
    public float m_maxCover = 0.25f;
    public Heightmap.Biome m_biome;
    public float m_secPerUnit = 10f;
    public int m_maxHoney = 4;
    public ItemDrop m_honeyItem;
    public EffectList m_spawnEffect = new EffectList();

    [NonSerialized]
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register("RPC_Extract", RPC_Extract);
            InvokeRepeating(nameof(UpdateBees), 0f, UpdateInterval);
        }
    }

    /// <summary>Seconds of game time between two looks at the bees (UpdateBees).</summary>
    public const float UpdateInterval = 10f;

    public int GetHoneyLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;

    public bool CheckBiome() => (Heightmap.FindBiome(transform.position) & m_biome) != 0;

    public bool HaveFreeSpace()
    {
        Cover.GetCoverForPoint(m_coverPoint != null ? m_coverPoint.position : transform.position, out float cover, out _, 0.5f);
        return cover <= m_maxCover;
    }

    /// <summary>Adds honey for the time passed while the hive is in its biome and free.</summary>
    public void UpdateBees()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        // The time of the last look, kept in the ZDO as ticks of the network time.
        long now = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;
        long last = zdo.GetLong(ZDOVars.s_lastTime, 0L);
        zdo.Set(ZDOVars.s_lastTime, now);
        float dt = last == 0L ? 0f : Mathf.Max(0f, (float)TimeSpan.FromTicks(now - last).TotalSeconds);
        bool working = CheckBiome() && HaveFreeSpace();
        if (m_beeEffect != null)
        {
            m_beeEffect.SetActive(working);
        }
        if (!working || m_secPerUnit <= 0f)
        {
            return;
        }
        float product = zdo.GetFloat(ZDOVars.s_product, 0f) + dt;
        int level = GetHoneyLevel();
        while (product > m_secPerUnit)
        {
            product -= m_secPerUnit;
            level = Mathf.Min(level + 1, m_maxHoney);
        }
        zdo.Set(ZDOVars.s_product, product);
        zdo.Set(ZDOVars.s_level, level);
    }

    public void RPC_Extract(long caller)
    {
        int level = GetHoneyLevel();
        if (level <= 0 || m_honeyItem == null)
        {
            return;
        }
        m_spawnEffect?.Create(transform.position, Quaternion.identity);
        Vector3 at = m_spawnPoint != null ? m_spawnPoint.position : transform.position + Vector3.up;
        // This stub spawns all the honey as one stack at the spawn point. The game spawns each
        // unit of honey as a separate item, spread a little around that point.
        StationHelper.SpawnItem(m_honeyItem, at, level);
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
    }

    public string GetHoverText()
    {
        int level = GetHoneyLevel();
        string text = m_name;
        if (!CheckBiome())
        {
            text += "\n" + m_areaText;
        }
        else if (level > 0)
        {
            text += " ( " + m_honeyItem?.m_itemData.m_shared.m_name + " x " + level + " )";
        }
        else
        {
            text += " ( $piece_container_empty )";
        }
        return Localization.instance.Localize(text);
    }

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || GetHoneyLevel() <= 0)
        {
            return false;
        }
        m_nview.InvokeRPC("RPC_Extract");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// Stand-in for the game's building pieces (Piece with its requirements, PieceTable, WearNTear, doors, ladders,
// chairs, switches, signs, station extensions, wards): only what the plug-in calls. A piece destroyed by damage leaves
// part of what it was built from.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Something that can be built.</summary>
public partial class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc = 0,
        Building = 1,
        Furniture = 2,
        Max = 3,
        All = 100
    }

    /// <summary>Kinds of comfort: of the pieces of one group near a player only the best counts.</summary>
    public enum ComfortGroup
    {
        None = 0,
        Fire = 1,
        Bed = 2,
        Seat = 3,
        Table = 4,
        Rug = 5
    }

    [Flags]
    public enum UsageTagFlags
    {
        None = 0,
        Building = 1 << 0,
        Hoe = 1 << 1,
        Decor = 1 << 3
    }

    /// <summary>One resource a piece or recipe needs.</summary>
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        /// <summary>Whether the resource is one an upgrade needs (shown at the upgrade station).</summary>
        public bool m_upgraderResource;

        /// <summary>
        /// Amount needed to make quality 1, or to upgrade to the given quality: the amount per level for each level up
        /// to quality 4 (quality 3 counts 2 levels, quality 4 counts 4), half of it for each level above (rounded
        /// down); an upgrade resource adds its base amount on top.
        /// </summary>
        public int GetAmount(int qualityLevel)
        {
            if (qualityLevel <= 1)
            {
                return m_amount;
            }
            float levels = qualityLevel >= 4 ? 4f + (qualityLevel - 4) / 2f : qualityLevel - 1;
            return (int)Math.Floor(levels * m_amountPerLevel + (m_upgraderResource ? m_amount : 0));
        }
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = string.Empty;
    public string m_description = string.Empty;
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category = PieceCategory.Misc;
    public UsageTagFlags m_usage = UsageTagFlags.None;
    public int m_comfort;
    public ComfortGroup m_comfortGroup = ComfortGroup.None;
    public GameObject m_comfortObject;
    public bool m_groundPiece;
    public bool m_cultivatedGroundOnly;
    public bool m_clipGround;
    public bool m_repairPiece;
    public bool m_removePiece;
    public bool m_allowedInDungeons;
    public bool m_notOnFloor;
    public bool m_inCeilingOnly;
    public Heightmap.Biome m_onlyInBiome = Heightmap.Biome.None;
    public string m_dlc = string.Empty;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public long m_creator;

    public virtual void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_creator == 0L)
        {
            m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
        }
    }

    public virtual void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    /// <summary>All loaded pieces within the radius of the point.</summary>
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (piece != null && piece.gameObject.activeInHierarchy && Vector3.Distance(p, piece.transform.position) < radius)
            {
                pieces.Add(piece);
            }
        }
    }

    public static List<Piece> GetAllPieces() => s_allPieces;

    /// <summary>Who built it: read from the ZDO when the piece wakes, set by SetCreator.</summary>
    public long GetCreator() => m_creator;

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
        }
    }

    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    /// <summary>The piece's snap points: the children tagged "snappoint" (active or not).</summary>
    public void GetSnapPoints(List<Transform> points)
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform child = transform.GetChild(i);
            if (child.CompareTag("snappoint"))
            {
                points.Add(child);
            }
        }
    }
}

/// <summary>The pieces a build tool offers.</summary>
public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_canRemovePieces = true;
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();

    /// <summary>The pieces the player can build now (filled by <see cref="UpdateAvailable"/>).</summary>
    public List<Piece> m_availablePieces = new List<Piece>();

    /// <summary>Collects the enabled pieces that are known (all of them without placement cost or when unavailable ones are shown).</summary>
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled)
            {
                continue;
            }
            if (noPlacementCost || !hideUnavailable || knownRecipies == null || knownRecipies.Contains(piece.m_name))
            {
                m_availablePieces.Add(piece);
            }
        }
    }

    /// <summary>Display name of a category: its label in this table, else its name.</summary>
    public string GetCategoryLabel(Piece.PieceCategory category)
    {
        int index = m_categories.IndexOf(category);
        return index >= 0 && index < m_categoryLabels.Count ? m_categoryLabels[index] : category.ToString();
    }
}

/// <summary>Health, wear and support of a built piece.</summary>
public partial class WearNTear : MonoBehaviour
{
    public enum MaterialType
    {
        Wood,
        Iron
    }

    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public GameObject m_snow;
    public GameObject m_snowWorn;
    public GameObject m_snowBroken;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public MaterialType m_materialType = MaterialType.Wood;
    public Vector3 m_comOffset = Vector3.zero;
    public bool m_burnable = true;
    public bool m_ashDamageImmune;
    public bool m_snowDamageImmune;
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public GameObject[] m_fragmentRoots = new GameObject[0];
    public List<Renderer> m_nonSolidRenderers = new List<Renderer>();

    [NonSerialized]
    public ZNetView m_nview;

    /// <summary>Health left as a fraction of full health.</summary>
    [NonSerialized]
    public float m_healthPercentage = 1f;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        }
    }

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RPC_Damage", hit);
        }
    }

    /// <summary>Takes the hit's damage from the health in the ZDO; at zero the piece is destroyed.</summary>
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || hit == null)
        {
            return;
        }
        float damage = hit.m_damage.GetTotalDamage();
        if (damage <= 0f)
        {
            return;
        }
        m_hitEffect?.Create(hit.m_point, Quaternion.identity, transform);
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        m_healthPercentage = m_health > 0f ? Mathf.Clamp01(health / m_health) : 0f;
        SetHealthVisual(m_healthPercentage, true);
        if (health <= 0f)
        {
            m_destroyedEffect?.Create(transform.position, transform.rotation, transform);
            DropResources();
            DestructionHelper.Remove(gameObject, m_nview);
        }
    }

    /// <summary>What a destroyed piece leaves: of each resource it gives back a third of its amount (at least one).</summary>
    private void DropResources()
    {
        Piece piece = GetComponent<Piece>();
        if (piece == null)
        {
            return;
        }
        foreach (Piece.Requirement resource in piece.m_resources)
        {
            if (resource == null || resource.m_resItem == null || !resource.m_recover)
            {
                continue;
            }
            ItemDrop.ItemData item = resource.m_resItem.m_itemData.Clone();
            item.m_dropPrefab = resource.m_resItem.gameObject;
            ItemDrop.DropItem(item, Mathf.Max(1, resource.m_amount / 3), transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
    }

    /// <summary>Shows the new, worn or broken look for the health fraction.</summary>
    public void SetHealthVisual(float health, bool triggerEffects)
    {
        bool isNew = health > 0.75f;
        bool isWorn = !isNew && health > 0.25f;
        bool isBroken = !isNew && !isWorn;
        if (m_new != null)
        {
            m_new.SetActive(isNew || (m_worn == null && isWorn) || (m_broken == null && m_worn == null));
        }
        if (m_worn != null)
        {
            m_worn.SetActive(isWorn || (m_broken == null && isBroken));
        }
        if (m_broken != null)
        {
            m_broken.SetActive(isBroken);
        }
    }

    public float GetHealthPercentage()
    {
        if (m_nview == null || !m_nview.IsValid() || m_health <= 0f)
        {
            return 1f;
        }
        return Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health);
    }
}

/// <summary>A door (opens and closes through the "UseDoor" RPC).</summary>
public partial class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
    public bool m_checkGuardStone = true;
    [NonSerialized]
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<bool>("UseDoor", RPC_UseDoor);
        }
    }

    /// <summary>0 closed, 1 open forward, -1 open backward.</summary>
    public int GetState() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_state) : 0;

    public void RPC_UseDoor(long uid, bool forward)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        int state = GetState();
        if (state == 0)
        {
            state = forward ? 1 : -1;
        }
        else if (!m_canNotBeClosed)
        {
            state = 0;
        }
        m_nview.GetZDO().Set(ZDOVars.s_state, state);
    }

    public string GetHoverText() => Localization.instance.Localize(m_name);

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        bool forward = character == null || Vector3.Dot(transform.forward, character.transform.position - transform.position) < 0f;
        m_nview.InvokeRPC("UseDoor", forward);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>Moves a player to a target point.</summary>
public partial class Ladder : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_targetPos;
    public string m_name = "Ladder";
    public float m_useDistance = 2f;

    public string GetHoverText() => Localization.instance.Localize(m_name);

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null || m_targetPos == null)
        {
            return false;
        }
        character.transform.position = m_targetPos.position;
        character.transform.rotation = m_targetPos.rotation;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A seat.</summary>
public partial class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;

    public string GetHoverText() => Localization.instance.Localize(m_name);

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && character != null;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A clickable part of a station (add food, add fuel ...): forwards to its callbacks.</summary>
public partial class Switch : MonoBehaviour, Hoverable, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);

    public delegate string TooltipCallback();

    [NonSerialized]
    public Callback m_onUse;
    [NonSerialized]
    public TooltipCallback m_onHover;
    public string m_hoverText = string.Empty;
    public string m_name = string.Empty;
    public float m_holdRepeatInterval = -1f;

    public string GetHoverText() => m_onHover != null ? m_onHover() : Localization.instance.Localize(m_hoverText);

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold && m_holdRepeatInterval <= 0f)
        {
            return false;
        }
        return m_onUse != null && m_onUse(this, character, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
}

/// <summary>An add-on that raises a nearby crafting station's level.</summary>
public partial class StationExtension : MonoBehaviour
{
    public static List<StationExtension> m_allExtensions = new List<StationExtension>();

    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public bool m_stack;

    public virtual void Awake()
    {
        m_allExtensions.Add(this);
    }

    public virtual void OnDestroy()
    {
        m_allExtensions.Remove(this);
    }

    /// <summary>Connected to the given station: same station type and in reach.</summary>
    public bool IsConnectedTo(CraftingStation station)
    {
        return station != null && m_craftingStation != null && station.m_name == m_craftingStation.m_name
            && Vector3.Distance(station.transform.position, transform.position) <= m_maxStationDistance;
    }
}

/// <summary>A sign with text.</summary>
public partial class Sign : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Sign";
    public string m_defaultText = string.Empty;
    [NonSerialized]
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_text, m_defaultText) : m_defaultText;

    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_text, text ?? string.Empty);
        }
        else
        {
            m_defaultText = text ?? string.Empty;
        }
    }

    public string GetHoverText() => GetText();

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt) => false;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A ward: keeps others out of the area.</summary>
public partial class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius = 10f;

    public virtual void Awake()
    {
        s_allAreas.Add(this);
    }

    public virtual void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    /// <summary>Whether the local player may use things at the point (on one machine: always, the player owns every ward).</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true;
}

/// <summary>Something that shows a text when looked at.</summary>
public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}

/// <summary>Something a player can use.</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);

    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>Something that can be hit and destroyed.</summary>
public interface IDestructible
{
    DestructibleType GetDestructibleType();

    void Damage(HitData hit);
}

/// <summary>Kinds of destructible things.</summary>
[Flags]
public enum DestructibleType
{
    None = 0,
    Default = 1 << 0,
    Tree = 1 << 1
}

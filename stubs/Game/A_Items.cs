// Stand-in for the game's items (ItemDrop, ItemDrop.ItemData, its SharedData) and recipes: only what the
// plug-in calls.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>An item lying in the world; its ItemData is what inventories hold.</summary>
public partial class ItemDrop : MonoBehaviour
{
    /// <summary>Every live item in the world.</summary>
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    /// <summary>Whether a player who comes near picks it up by itself.</summary>
    public bool m_autoPickup = true;

    /// <summary>Seconds an item lies in the world before a player near it picks it up by itself.</summary>
    public const float AutoPickupDelay = 0.5f;

    [NonSerialized]
    public ZNetView m_nview;
    /// <summary>The game time when the item came into the world.</summary>
    [NonSerialized]
    public float m_spawnTime;

    /// <summary>
    /// The game's Awake also reads stack, quality, durability and other state back from the
    /// object's ZDO. This stub never loads anything from the ZDO, so a spawned copy keeps the
    /// m_itemData it was instantiated with.
    /// </summary>
    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        if (m_itemData == null)
        {
            m_itemData = new ItemData();
        }
        // The prefab this item comes from: the registered item prefab of the same name (none for an object that is
        // not a registered item, or not yet).
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab)
        {
            m_itemData.m_dropPrefab = prefab;
        }
        else if (m_itemData.m_dropPrefab == gameObject)
        {
            m_itemData.m_dropPrefab = null;
        }
        if (!s_instances.Contains(this))
        {
            s_instances.Add(this);
        }
    }

    public virtual void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        if (m_nview != null && m_nview.IsValid())
        {
            SaveToZDO(m_itemData, m_nview.GetZDO());
        }
    }

    public void SetQuality(int quality)
    {
        m_itemData.m_quality = quality;
        if (m_nview != null && m_nview.IsValid())
        {
            SaveToZDO(m_itemData, m_nview.GetZDO());
        }
    }

    /// <summary>Writes the item's state into the object's ZDO.</summary>
    public static void SaveToZDO(ItemData itemData, ZDO zdo)
    {
        if (itemData == null || zdo == null)
        {
            return;
        }
        // Only these six values are written here. The game's SaveToZDO also stores the world
        // level, the picked-up flag and the custom data entries, so those never reach the ZDO in
        // this stub.
        zdo.Set("durability", itemData.m_durability);
        zdo.Set("stack", itemData.m_stack);
        zdo.Set("quality", itemData.m_quality);
        zdo.Set("variant", itemData.m_variant);
        zdo.Set("crafterID", itemData.m_crafterID);
        zdo.Set("crafterName", itemData.m_crafterName ?? string.Empty);
    }

    /// <summary>Marks a freshly spawned item as new in the world: its state goes into its ZDO.</summary>
    public static void OnCreateNew(GameObject go, bool pickedUp = false)
    {
        ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
        if (drop)
        {
            OnCreateNew(drop, pickedUp);
        }
    }

    public static void OnCreateNew(ItemDrop item, bool pickedUp = false)
    {
        if (!item)
        {
            return;
        }
        item.m_itemData.m_pickedUp = pickedUp;
        ZNetView view = item.m_nview ? item.m_nview : item.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            SaveToZDO(item.m_itemData, view.GetZDO());
        }
    }

    /// <summary>Spawns an item of the given data into the world.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null)
        {
            return null;
        }
        ItemDrop drop = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (!drop)
        {
            return null;
        }
        drop.m_itemData = item.Clone();
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }
        OnCreateNew(drop, false);
        return drop;
    }

    /// <summary>What inventories hold: one stack of one item.</summary>
    [Serializable]
    public partial class ItemData
    {
        /// <summary>
        /// The members and their numbers differ from the game's ItemType, which has more kinds
        /// (such as Bow, Torch and Trophy) in another order. An ItemType cast to or from int
        /// therefore does not match the game's value.
        /// </summary>
        public enum ItemType { None, Material, Consumable, Misc, Ammo, Helmet, Chest, Legs, Shoulder, Utility, TwoHandedWeapon, OneHandedWeapon, Tool, Shield }

        public enum AnimationState { Unarmed, OneHanded, Atgeir }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = string.Empty;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();

        [NonSerialized]
        public GameObject m_dropPrefab;
        [NonSerialized]
        public Vector2i m_gridPos;
        [NonSerialized]
        public bool m_equipped;
        [NonSerialized]
        public bool m_pickedUp;

        /// <summary>A copy of this stack; the shared data stays shared, as between all items of a kind.</summary>
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public bool IsEquipable()
        {
            ItemType type = m_shared.m_itemType;
            return type == ItemType.Helmet || type == ItemType.Chest || type == ItemType.Legs
                || type == ItemType.Shoulder || type == ItemType.Utility || type == ItemType.TwoHandedWeapon
                || type == ItemType.Ammo || type == ItemType.Tool || type == ItemType.Shield || IsWeapon();
        }

        /// <summary>
        /// The game's IsWeapon goes by item type alone. This stub also counts any item that is
        /// neither consumable nor material and has a primary attack animation.
        /// </summary>
        public bool IsWeapon()
        {
            return m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.OneHandedWeapon
                || (m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation)
                    && m_shared.m_itemType != ItemType.Consumable && m_shared.m_itemType != ItemType.Material);
        }

        public bool HavePrimaryAttack()
        {
            return m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);
        }

        public bool HaveSecondaryAttack()
        {
            return m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0)
            {
                return null;
            }
            // The game indexes m_icons by m_variant directly, so an out-of-range variant throws
            // there. Here the variant is clamped into range, and an empty or null icon array gives
            // null.
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public float GetWeight(int stackOverride = -1)
        {
            return m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        }

        public float GetMaxDurability()
        {
            return GetMaxDurability(m_quality);
        }

        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }

        public float GetArmor()
        {
            return GetArmor(m_quality, m_worldLevel);
        }

        public float GetArmor(int quality, float worldLevel)
        {
            // worldLevel is ignored here. The game's GetArmor also adds armor for the world level.
            return m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        }

        public float GetBaseBlockPower()
        {
            return GetBaseBlockPower(m_quality);
        }

        public float GetBaseBlockPower(int quality)
        {
            return m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        }

        public HitData.DamageTypes GetDamage()
        {
            return GetDamage(m_quality, m_worldLevel);
        }

        /// <summary>The damage at a quality: base damage plus the per-level damage for each level above 1.</summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel = 0f)
        {
            // worldLevel is ignored here. The game's GetDamage also raises the damage for the
            // world level.
            HitData.DamageTypes damages = m_shared.m_damages;
            if (quality > 1)
            {
                damages.Add(m_shared.m_damagesPerLevel, quality - 1);
            }
            return damages;
        }

        /// <summary>A plain text tooltip of the item at the given quality.</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false)
        {
            // The game's tooltip shows more than this text, for example the crafter's name and set
            // bonuses.
            if (item == null || item.m_shared == null)
            {
                return string.Empty;
            }
            SharedData shared = item.m_shared;
            StringBuilder text = new StringBuilder();
            if (!appending)
            {
                text.Append(shared.m_description);
                text.Append("\n");
                if (!string.IsNullOrEmpty(shared.m_subtitle))
                {
                    text.Append("\n" + shared.m_subtitle);
                }
            }
            if (shared.m_dlc != null && shared.m_dlc.Length > 0)
            {
                text.Append("\n$item_dlc");
            }
            if (shared.m_maxStackSize > 1)
            {
                int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
                text.AppendFormat("\n$item_stack: {0}/{1}", stack, shared.m_maxStackSize);
            }
            if (shared.m_maxQuality > 1 && !crafting)
            {
                text.AppendFormat("\n$item_quality: {0}", qualityLevel);
            }
            text.AppendFormat("\n$item_weight: {0:0.0}", shared.m_weight * (stackOverride >= 0 ? stackOverride : item.m_stack));
            if (shared.m_value > 0)
            {
                text.AppendFormat("\n$item_value: {0}", shared.m_value);
            }
            if (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f)
            {
                text.AppendFormat("\n$item_food_health: {0:0}", shared.m_food);
                text.AppendFormat("\n$item_food_stamina: {0:0}", shared.m_foodStamina);
                if (shared.m_foodEitr > 0f)
                {
                    text.AppendFormat("\n$item_food_eitr: {0:0}", shared.m_foodEitr);
                }
                text.AppendFormat("\n$item_food_duration: {0:0}s", shared.m_foodBurnTime);
                text.AppendFormat("\n$item_food_regen: {0:0} hp/tick", shared.m_foodRegen);
            }
            if (shared.m_useDurability)
            {
                float max = item.GetMaxDurability(qualityLevel);
                text.AppendFormat("\n$item_durability: {0:0}/{1:0}", crafting ? max : item.m_durability, max);
            }
            if (shared.m_itemType == ItemType.TwoHandedWeapon || item.HavePrimaryAttack())
            {
                HitData.DamageTypes damage = item.GetDamage(qualityLevel, worldLevel);
                string damages = damage.GetTooltipString();
                if (damages.Length > 0)
                {
                    text.Append(damages);
                }
            }
            if (shared.m_blockPower > 0f)
            {
                text.AppendFormat("\n$item_blockpower: {0:0}", item.GetBaseBlockPower(qualityLevel));
            }
            if (shared.m_armor > 0f)
            {
                text.AppendFormat("\n$item_armor: {0:0}", item.GetArmor(qualityLevel, worldLevel));
            }
            if (shared.m_consumeStatusEffect != null)
            {
                text.AppendFormat("\n{0}", shared.m_consumeStatusEffect.GetTooltipString());
            }
            if (shared.m_equipStatusEffect != null)
            {
                text.AppendFormat("\n{0}", shared.m_equipStatusEffect.GetTooltipString());
            }
            return text.ToString();
        }

        public string GetTooltip(int stackOverride = -1)
        {
            return GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);
        }

        /// <summary>The data all items of one kind share.</summary>
        [Serializable]
        public partial class SharedData
        {
            public string m_name = string.Empty;
            public string m_dlc = string.Empty;
            public ItemType m_itemType = ItemType.Misc;
            public ItemType m_attachOverride;
            public Sprite[] m_icons = new Sprite[0];
            public int m_variants;
            public string m_description = string.Empty;
            public string m_subtitle = string.Empty;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public int m_toolTier;
            public PieceTable m_buildPieces;

            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public bool m_isDrink;
            public float m_foodEatAnimTime = 1f;

            public string m_setName = string.Empty;
            public int m_setSize;
            public StatusEffect m_setStatusEffect;

            public string m_ammoType = string.Empty;
            public float m_upgradeChance;
            public float m_breakChance;
            public float m_breakReturnIngreientsAmount;

            public float m_armor;
            public float m_armorPerLevel;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_durabilityDrain = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_canBeReparied = true;
            public bool m_destroyBroken = true;

            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();

            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
        }
    }
}

/// <summary>How to craft an item: the item, the amount, the station and the resources.</summary>
public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    /// <summary>How many items one craft makes. For a recipe that needs only one of its ingredients, also which one:
    /// the first the local player has enough of (the held stack and the amount it takes).</summary>
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = 0;
        singleReqItem = null;
        if (m_requireOnlyOneIngredient)
        {
            Player player = Player.m_localPlayer;
            foreach (Piece.Requirement resource in m_resources)
            {
                if (resource == null || resource.m_resItem == null)
                {
                    continue;
                }
                int count = resource.GetAmount(quality) * craftMultiplier;
                if (count <= 0)
                {
                    continue;
                }
                string name = resource.m_resItem.m_itemData.m_shared.m_name;
                if (player != null && player.GetInventory().CountItems(name) < count)
                {
                    continue;
                }
                need = count;
                singleReqItem = resource.m_resItem.m_itemData;
                if (player != null)
                {
                    foreach (ItemDrop.ItemData held in player.GetInventory().GetAllItems())
                    {
                        if (held.m_shared.m_name == name)
                        {
                            singleReqItem = held;
                            break;
                        }
                    }
                }
                break;
            }
        }
        return m_amount * craftMultiplier;
    }

    /// <summary>The station level needed to craft the given quality: the minimum level plus one per level above 1.</summary>
    public int GetRequiredStationLevel(int quality)
    {
        return Mathf.Max(1, m_minStationLevel) + Mathf.Max(0, quality - 1);
    }
}

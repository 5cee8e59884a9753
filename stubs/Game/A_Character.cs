// Stand-in for the game's characters (creature parts: Character, Humanoid, drops, levels, taming, breeding,
// animation sync): only what the plug-in calls. A humanoid runs its attack in its Update (see Attack, A_Combat.cs) and
// wears the items in its hands each frame; a set worn in full (as many items of one set name as its size) runs its
// set effect. A creature new in the world gets its spawn time (Character.Awake); on timers a tame creature breeds
// (Procreation.Procreate) while fewer of its kind and its young than its cap stand near, and a young one grows into its
// grown form once older than its grow time (Growup.GrowUpdate).
// A tame mount carries its saddle (Sadle): Interact mounts it, and the rider's Ride skill is raised each second.
// Patch targets reached here:
//   Humanoid.DrainEquipedItemDurability (GlassPatches) <- each frame for the items in hand (Humanoid.UpdateEquipment)
//   Character.Damage (RitesPatches) <- a swing or shot that hits a character (Attack, A_Combat.cs; a monster's swing,
//     MonsterAI.UpdateAttack, A_AI.cs)
//   SEMan.AddStatusEffect (Patches BlockStatus) <- a hit with poison or fire (Character.Damage: the Poison or Burning
//     status)
//   Humanoid.UseItem (SecretPatches, RitesPatches) <- the player uses an item (a right click in the inventory, B_UI.cs)
//   Player.CanConsumeItem, Player.ConsumeItem (Patches, HuginPatches, EasterEggPatches, RitesPatches), Player.EatFood
//     (SeasoningPatches) <- Humanoid.UseItem of a food or drink (ConsumeItem)
//   CharacterDrop.GenerateDropList (Patches, MysteryPatches, HuntMeads) <- a creature's death (Character.OnDeath,
//     CharacterDrop.OnDeath), e.g. killed by a hit
//   Player.RaiseSkill (MysteryPatches: the girth by riding) <- each second while a player rides a saddle (Sadle.Update)
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A living creature or player: health, faction, status effects, hits.</summary>
public partial class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = string.Empty;
    public string m_group = string.Empty;
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public float m_health = 10f;
    public float m_runSpeed = 10f;
    public float m_speed = 2f;
    public float m_turnSpeed = 300f;
    public float m_runTurnSpeed = 300f;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public Transform m_eye;
    public Transform m_head;

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public Animator m_animator;
    [NonSerialized]
    public Rigidbody m_body;
    [NonSerialized]
    public BaseAI m_baseAI;
    [NonSerialized]
    public SEMan m_seman;
    [NonSerialized]
    public HitData m_lastHit;
    [NonSerialized]
    public Vector3 m_moveDir = Vector3.zero;
    [NonSerialized]
    public Vector3 m_lookDir = Vector3.forward;
    [NonSerialized]
    public bool m_run;
    [NonSerialized]
    public bool m_blocking;
    [NonSerialized]
    public float m_maxAirAltitude;
    [NonSerialized]
    public float m_currentHealth = -1f;
    [NonSerialized]
    public int m_level = 1;
    [NonSerialized]
    public bool m_tamed;
    [NonSerialized]
    public bool m_dead;

    public virtual void Awake()
    {
        if (!s_characters.Contains(this))
        {
            s_characters.Add(this);
        }
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_animator = GetComponentInChildren<Animator>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        m_lookDir = transform.forward;
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo != null)
        {
            m_level = zdo.GetInt(ZDOVars.s_level, 1);
            m_tamed = zdo.GetBool("tamed", m_tamed);
            // A creature new in the world (its data has no spawn time yet) is born now.
            if (zdo.GetLong(ZDOVars.s_spawnTime, 0L) == 0L && ZNet.instance != null)
            {
                zdo.Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
            }
        }
        if (m_currentHealth < 0f)
        {
            m_currentHealth = zdo != null ? zdo.GetFloat(ZDOVars.s_health, GetMaxHealth()) : GetMaxHealth();
        }
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public virtual void Update()
    {
        m_seman?.Update(Time.deltaTime);
    }

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    public ZDOID GetZDOID()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    }

    public virtual bool IsPlayer() => false;

    public bool IsBoss() => m_boss;

    public BaseAI GetBaseAI() => m_baseAI ? m_baseAI : GetComponent<BaseAI>();

    public SEMan GetSEMan() => m_seman;

    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_level, m_level);
        }
        SetHealth(GetMaxHealth());
        LevelEffects levels = GetComponentInChildren<LevelEffects>();
        if (levels)
        {
            levels.SetupLevelVisualization(m_level);
        }
    }

    public bool IsTamed() => m_tamed;

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("tamed", tamed);
        }
    }

    public virtual string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    public virtual bool IsDead() => m_dead;

    /// <summary>Max health: the prefab's health, scaled by level (each star doubles it).</summary>
    public virtual float GetMaxHealth()
    {
        return m_health * Mathf.Max(1, m_level);
    }

    public float GetHealth()
    {
        return m_currentHealth < 0f ? GetMaxHealth() : m_currentHealth;
    }

    public float GetHealthPercentage()
    {
        float max = GetMaxHealth();
        return max > 0f ? GetHealth() / max : 0f;
    }

    public virtual void SetHealth(float health)
    {
        m_currentHealth = Mathf.Min(health, GetMaxHealth());
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, m_currentHealth);
        }
        if (m_currentHealth <= 0f && !m_dead)
        {
            OnDeath();
        }
    }

    public virtual bool InGodMode() => false;

    public virtual bool InGhostMode() => false;

    /// <summary>Resistances of the character with those its status effects add.</summary>
    public virtual HitData.DamageModifiers GetDamageModifiers(Transform weakspot = null)
    {
        HitData.DamageModifiers modifiers = m_damageModifiers;
        m_seman?.ApplyDamageMods(ref modifiers);
        return modifiers;
    }

    /// <summary>A hit lands: resistances apply, health drops, the AI takes note; no health left means death. Poison and
    /// fire do not hurt at once: they start the Poison and Burning statuses, which deal them over time.</summary>
    public void Damage(HitData hit)
    {
        if (hit == null || m_dead)
        {
            return;
        }
        m_lastHit = hit;
        HitData.DamageTypes damage = hit.m_damage;
        damage.ApplyResistance(GetDamageModifiers());
        float total = damage.GetTotalDamage();
        BaseAI ai = GetBaseAI();
        if (ai)
        {
            ai.OnDamaged(total, hit.GetAttacker());
        }
        if (hit.m_statusEffectHash != 0 && m_seman != null)
        {
            m_seman.AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel);
        }
        if (InGodMode() || total <= 0f)
        {
            return;
        }
        AddPoisonDamage(damage.m_poison);
        AddFireDamage(damage.m_fire);
        SetHealth(GetHealth() - (total - damage.m_poison - damage.m_fire));
    }

    /// <summary>Poison still to come: the Poison status (from ObjectDB) starts or goes on, and takes the damage.</summary>
    public void AddPoisonDamage(float damage)
    {
        AddDamageOverTime(SEMan.s_statusEffectPoison, damage);
    }

    /// <summary>Fire still to come: the Burning status (from ObjectDB) starts or goes on, and takes the damage.</summary>
    public void AddFireDamage(float damage)
    {
        AddDamageOverTime(SEMan.s_statusEffectBurning, damage);
    }

    private void AddDamageOverTime(int status, float damage)
    {
        if (damage > 0f && m_seman != null && m_seman.AddStatusEffect(status, true) is SE_Poison effect)
        {
            effect.AddDamage(damage);
        }
    }

    /// <summary>Death: drops are spawned and the object goes.</summary>
    public virtual void OnDeath()
    {
        m_dead = true;
        CharacterDrop drops = GetComponent<CharacterDrop>();
        if (drops)
        {
            drops.OnDeath();
        }
        if (ZNetScene.instance)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    public Vector3 GetCenterPoint()
    {
        return transform.position + Vector3.up;
    }

    public Vector3 GetEyePoint()
    {
        return m_eye ? m_eye.position : transform.position + Vector3.up * 1.6f;
    }

    public Vector3 GetVelocity()
    {
        return m_body ? m_body.linearVelocity : Vector3.zero;
    }

    public bool IsOnGround() => true;

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir;
    }

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude > 0f)
        {
            m_lookDir = dir.normalized;
        }
    }

    public void SetRun(bool run)
    {
        m_run = run;
    }

    public virtual bool IsBlocking() => m_blocking;

    public virtual bool InAttack() => false;

    /// <summary>Whether the character has the stamina for an action; only players run out of it.</summary>
    public virtual bool HaveStamina(float amount = 0f) => true;

    public virtual void UseStamina(float v)
    {
    }

    /// <summary>A message to the character; only players show it.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
    }

    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
    }
}

/// <summary>A character with an inventory and equipment.</summary>
public partial class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public ItemDrop m_unarmedWeapon;

    [NonSerialized]
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    [NonSerialized]
    public VisEquipment m_visEquipment;
    [NonSerialized]
    public ItemDrop.ItemData m_rightItem;
    [NonSerialized]
    public ItemDrop.ItemData m_leftItem;
    [NonSerialized]
    public ItemDrop.ItemData m_chestItem;
    [NonSerialized]
    public ItemDrop.ItemData m_legItem;
    [NonSerialized]
    public ItemDrop.ItemData m_helmetItem;
    [NonSerialized]
    public ItemDrop.ItemData m_shoulderItem;
    [NonSerialized]
    public ItemDrop.ItemData m_utilityItem;
    [NonSerialized]
    public ItemDrop.ItemData m_ammoItem;
    [NonSerialized]
    public ItemDrop.ItemData m_hiddenRightItem;
    [NonSerialized]
    public ItemDrop.ItemData m_hiddenLeftItem;
    [NonSerialized]
    public Attack m_currentAttack;
    /// <summary>The set effects running because a set is worn in full (see <see cref="UpdateEquipmentStatusEffects"/>).</summary>
    [NonSerialized]
    public List<StatusEffect> m_setEffects = new List<StatusEffect>();

    public override void Awake()
    {
        m_inventory = new Inventory("Inventory", null, 8, 4);
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    /// <summary>The first frame: what it carries from the start (its default items, such as a creature's own attack)
    /// goes into its inventory and into its hands.</summary>
    public virtual void Start()
    {
        GiveDefaultItems();
    }

    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems)
        {
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                continue;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            if (m_inventory.AddItem(item))
            {
                EquipItem(item, false);
            }
        }
    }

    /// <summary>Each frame: status effects, the running attack (its hit lands a few frames after it started), and the
    /// wear of what is held.</summary>
    public override void Update()
    {
        base.Update();
        m_currentAttack?.Update(Time.deltaTime);
        UpdateEquipment(Time.deltaTime);
    }

    /// <summary>The items in hand that wear go through <see cref="DrainEquipedItemDurability"/> each frame.</summary>
    public void UpdateEquipment(float dt)
    {
        if (m_rightItem != null && m_rightItem.m_shared.m_useDurability)
        {
            DrainEquipedItemDurability(m_rightItem, dt);
        }
        if (m_leftItem != null && m_leftItem.m_shared.m_useDurability)
        {
            DrainEquipedItemDurability(m_leftItem, dt);
        }
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    public ItemDrop.ItemData GetLeftItem() => m_leftItem;

    /// <summary>The weapon in hand: the right item, else the left one (when it is a weapon), else bare hands.</summary>
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon())
        {
            return m_rightItem;
        }
        if (m_leftItem != null && m_leftItem.IsWeapon())
        {
            return m_leftItem;
        }
        return m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null;
    }

    public virtual GameObject GetHoverObject() => null;

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem
            || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_ammoItem);
    }

    /// <summary>Puts the item into its slot (by item type); what was there is taken off.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !item.IsEquipable())
        {
            return false;
        }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, false);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, false);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, false);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, false);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, false);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, false);
                m_ammoItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
                {
                    UnequipItem(m_rightItem, false);
                }
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            default:
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
        }
        item.m_equipped = true;
        if (m_hiddenRightItem == item)
        {
            m_hiddenRightItem = null;
        }
        if (item.m_shared.m_equipStatusEffect != null)
        {
            m_seman?.AddStatusEffect(item.m_shared.m_equipStatusEffect);
        }
        UpdateEquipmentStatusEffects();
        if (item.m_shared.m_buildPieces != null && this is Player builder)
        {
            builder.SetPlaceMode(item.m_shared.m_buildPieces);
        }
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        if (m_rightItem == item) m_rightItem = null;
        else if (m_leftItem == item) m_leftItem = null;
        else if (m_chestItem == item) m_chestItem = null;
        else if (m_legItem == item) m_legItem = null;
        else if (m_helmetItem == item) m_helmetItem = null;
        else if (m_shoulderItem == item) m_shoulderItem = null;
        else if (m_utilityItem == item) m_utilityItem = null;
        else if (m_ammoItem == item) m_ammoItem = null;
        else return;
        item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect != null)
        {
            m_seman?.RemoveStatusEffect(item.m_shared.m_equipStatusEffect, true);
        }
        UpdateEquipmentStatusEffects();
        if (item.m_shared.m_buildPieces != null && this is Player builder && builder.m_buildPieces == item.m_shared.m_buildPieces)
        {
            builder.SetPlaceMode(null);
        }
        SetupEquipment();
    }

    /// <summary>A worn item's set effect runs while as many items of its set (same set name) are worn as its set size.</summary>
    public void UpdateEquipmentStatusEffects()
    {
        var worn = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem,
            m_shoulderItem, m_utilityItem, m_ammoItem })
        {
            if (item != null)
            {
                worn.Add(item);
            }
        }
        var sets = new List<StatusEffect>();
        foreach (ItemDrop.ItemData item in worn)
        {
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            if (shared.m_setStatusEffect != null && shared.m_setSize > 0 && !string.IsNullOrEmpty(shared.m_setName)
                && worn.FindAll(i => i.m_shared.m_setName == shared.m_setName).Count >= shared.m_setSize
                && !sets.Contains(shared.m_setStatusEffect))
            {
                sets.Add(shared.m_setStatusEffect);
            }
        }
        foreach (StatusEffect effect in m_setEffects)
        {
            if (!sets.Contains(effect))
            {
                m_seman?.RemoveStatusEffect(effect, true);
            }
        }
        foreach (StatusEffect effect in sets)
        {
            if (!m_setEffects.Contains(effect))
            {
                m_seman?.AddStatusEffect(effect);
            }
        }
        m_setEffects = sets;
    }

    public void UnequipAllItems()
    {
        UnequipItem(m_rightItem, false);
        UnequipItem(m_leftItem, false);
        UnequipItem(m_chestItem, false);
        UnequipItem(m_legItem, false);
        UnequipItem(m_helmetItem, false);
        UnequipItem(m_shoulderItem, false);
        UnequipItem(m_utilityItem, false);
        UnequipItem(m_ammoItem, false);
    }

    /// <summary>Stows the hand items (they come back with ShowHandItems).</summary>
    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem != null)
        {
            ItemDrop.ItemData right = m_rightItem;
            UnequipItem(right, false);
            m_hiddenRightItem = right;
        }
        if (!onlyRightHand && m_leftItem != null)
        {
            ItemDrop.ItemData left = m_leftItem;
            UnequipItem(left, false);
            m_hiddenLeftItem = left;
        }
    }

    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData right = m_hiddenRightItem;
        ItemDrop.ItemData left = m_hiddenLeftItem;
        m_hiddenRightItem = null;
        if (right != null)
        {
            EquipItem(right, false);
        }
        if (!onlyRightHand)
        {
            m_hiddenLeftItem = null;
            if (left != null)
            {
                EquipItem(left, false);
            }
        }
    }

    /// <summary>Writes what is worn into the character's ZDO (prefab name hashes), as the visuals read it.</summary>
    public void SetupEquipment()
    {
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo == null)
        {
            return;
        }
        zdo.Set(ZDOVars.s_rightItem, ItemHash(m_rightItem));
        zdo.Set(ZDOVars.s_chestItem, ItemHash(m_chestItem));
        zdo.Set(ZDOVars.s_legItem, ItemHash(m_legItem));
        zdo.Set(ZDOVars.s_helmetItem, ItemHash(m_helmetItem));
        zdo.Set(ZDOVars.s_shoulderItem, ItemHash(m_shoulderItem));
    }

    private static int ItemHash(ItemDrop.ItemData item)
    {
        return item != null && item.m_dropPrefab ? item.m_dropPrefab.name.GetStableHashCode() : 0;
    }

    /// <summary>Using an item from an inventory: offered to what is hovered (unless used from the inventory screen),
    /// else consumables are consumed and equipment is put on or taken off.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null)
        {
            return;
        }
        if (inventory == null)
        {
            inventory = m_inventory;
        }
        if (!inventory.ContainsItem(item))
        {
            return;
        }
        if (!fromInventoryGui)
        {
            GameObject hover = GetHoverObject();
            Interactable target = hover ? hover.GetComponentInParent<Interactable>() : null;
            if (target != null && target.UseItem(this, item))
            {
                return;
            }
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            ConsumeItem(inventory, item, false);
            return;
        }
        if (item.IsEquipable())
        {
            if (IsItemEquiped(item))
            {
                UnequipItem(item);
            }
            else
            {
                EquipItem(item);
            }
        }
    }

    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        return false;
    }

    /// <summary>Worn-out time: an equipped item that drains loses durability; a broken one that is destroyed on
    /// breaking goes.</summary>
    public void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        if (item == null || !item.m_shared.m_useDurability)
        {
            return;
        }
        item.m_durability = Mathf.Max(0f, item.m_durability - item.m_shared.m_durabilityDrain * dt);
        if (item.m_durability <= 0f && item.m_shared.m_destroyBroken)
        {
            UnequipItem(item, false);
            m_inventory.RemoveItem(item);
        }
    }

    public virtual void ShowPickupMessage(ItemDrop.ItemData item, int amount)
    {
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());
    }

    public virtual void ShowRemovedMessage(ItemDrop.ItemData item, int amount)
    {
        Message(MessageHud.MessageType.TopLeft, "$msg_removed " + item.m_shared.m_name, amount, item.GetIcon());
    }

    /// <summary>
    /// Starts the attack (primary or secondary) of the weapon in hand; see <see cref="Attack"/>. False while another attack
    /// runs, without such an attack, with a worn-out weapon, or when the attack cannot start (stamina, ammo).
    /// </summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead())
        {
            return false;
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || !(secondaryAttack ? weapon.HaveSecondaryAttack() : weapon.HavePrimaryAttack())
            || (weapon.m_shared.m_useDurability && weapon.m_durability <= 0f))
        {
            return false;
        }
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, weapon))
        {
            return false;
        }
        m_currentAttack = attack;
        return true;
    }

    public override bool InAttack() => m_currentAttack != null;

    public float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem })
        {
            if (item != null)
            {
                armor += item.GetArmor();
            }
        }
        if (m_seman != null)
        {
            foreach (StatusEffect effect in m_seman.GetStatusEffects())
            {
                if (effect is SE_Stats stats)
                {
                    armor += stats.m_addArmor;
                }
            }
        }
        return armor;
    }
}

/// <summary>The visual equipment of a humanoid (models in hands and on the body).</summary>
public partial class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_helmet;
    public SkinnedMeshRenderer m_bodyModel;

    [NonSerialized]
    public GameObject m_leftItemInstance;
    [NonSerialized]
    public GameObject m_rightItemInstance;
    [NonSerialized]
    public GameObject m_helmetItemInstance;
    [NonSerialized]
    public List<GameObject> m_chestItemInstances;
    [NonSerialized]
    public List<GameObject> m_legItemInstances;
    [NonSerialized]
    public List<GameObject> m_shoulderItemInstances;
    [NonSerialized]
    public List<GameObject> m_utilityItemInstances;
    [NonSerialized]
    public GameObject m_rightBackItemInstance;
    [NonSerialized]
    public GameObject m_leftBackItemInstance;
    [NonSerialized]
    public int m_currentRightItemHash;
    [NonSerialized]
    public int m_currentRightBackItemHash;
    [NonSerialized]
    public Player m_playerComponent;
    [NonSerialized]
    public int m_modelIndex;

    public int GetModelIndex() => m_modelIndex;
}

/// <summary>Syncs animator parameters over the network.</summary>
public partial class ZSyncAnimation : MonoBehaviour
{
    [NonSerialized]
    public Dictionary<int, bool> m_syncBools = new Dictionary<int, bool>();
    [NonSerialized]
    public Dictionary<int, float> m_syncFloats = new Dictionary<int, float>();
    [NonSerialized]
    public Dictionary<int, int> m_syncInts = new Dictionary<int, int>();
    [NonSerialized]
    public Animator m_animator;

    public virtual void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
        m_syncBools = new Dictionary<int, bool>();
        m_syncFloats = new Dictionary<int, float>();
        m_syncInts = new Dictionary<int, int>();
    }

    public void SetTrigger(string name)
    {
        RPC_SetTrigger(0L, name);
    }

    public void RPC_SetTrigger(long sender, string name)
    {
        if (m_animator)
        {
            m_animator.SetTrigger(name);
        }
    }

    public void SetBool(string name, bool value)
    {
        m_syncBools[name.GetStableHashCode()] = value;
        if (m_animator)
        {
            m_animator.SetBool(name, value);
        }
    }

    public void SetFloat(string name, float value)
    {
        m_syncFloats[name.GetStableHashCode()] = value;
        if (m_animator)
        {
            m_animator.SetFloat(name, value);
        }
    }

    public void SetInt(string name, int value)
    {
        m_syncInts[name.GetStableHashCode()] = value;
        if (m_animator)
        {
            m_animator.SetInteger(name, value);
        }
    }
}

/// <summary>Receives the animation events of a character model.</summary>
public partial class CharacterAnimEvent : MonoBehaviour
{
    public bool m_femaleHack;
    public Transform m_leftShoulder;
    public Transform m_rightShoulder;
    public float m_femaleOffset;
    public float m_maleOffset;

    [NonSerialized]
    public Character m_character;

    public virtual void Awake()
    {
        m_character = GetComponentInParent<Character>();
    }

    public void OnAttackTrigger()
    {
    }

    public void Hit()
    {
    }

    public void TrailOn()
    {
    }

    public void TrailOff()
    {
    }

    public void FootStep(AnimationEvent e)
    {
    }
}

/// <summary>Footstep effects of a character.</summary>
public partial class FootStep : MonoBehaviour
{
    [Serializable]
    public class StepEffect
    {
        public string m_name = string.Empty;
        public GameObject[] m_effectPrefabs = new GameObject[0];
    }

    public List<StepEffect> m_effects = new List<StepEffect>();
}

/// <summary>The body a dead creature leaves.</summary>
public partial class Ragdoll : MonoBehaviour
{
    public Vector3 GetAverageBodyPosition()
    {
        Rigidbody[] bodies = GetComponentsInChildren<Rigidbody>();
        if (bodies.Length == 0)
        {
            return transform.position;
        }
        Vector3 sum = Vector3.zero;
        foreach (Rigidbody body in bodies)
        {
            sum += body.transform.position;
        }
        return sum / bodies.Length;
    }
}

/// <summary>How a creature looks at each level (stars): scale, colour shift, extra objects.</summary>
public partial class LevelEffects : MonoBehaviour
{
    [Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f;
        public float m_hue;
        public float m_saturation;
        public float m_value;
        public bool m_setEmissiveColor;
        public Color m_emissiveColor = Color.white;
        public GameObject m_enableObject;
    }

    public Renderer m_mainRender;
    public GameObject m_baseEnableObject;
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();

    [NonSerialized]
    public Character m_character;

    public virtual void Start()
    {
        m_character = GetComponentInParent<Character>();
        if (m_character)
        {
            SetupLevelVisualization(m_character.GetLevel());
        }
    }

    /// <summary>Level 1 shows the base object; higher levels enable their setup's object and scale.</summary>
    public void SetupLevelVisualization(int level)
    {
        if (level <= 1 || m_levelSetups.Count < level - 1)
        {
            return;
        }
        LevelSetup setup = m_levelSetups[level - 2];
        transform.localScale = new Vector3(setup.m_scale, setup.m_scale, setup.m_scale);
        if (setup.m_enableObject)
        {
            if (m_baseEnableObject)
            {
                m_baseEnableObject.SetActive(false);
            }
            setup.m_enableObject.SetActive(true);
        }
    }
}

/// <summary>Picks one of several material sets for a renderer.</summary>
public partial class MaterialVariation : MonoBehaviour
{
    [Serializable]
    public class MaterialEntry
    {
        public Material m_material;
    }

    public List<MaterialEntry> m_materials = new List<MaterialEntry>();
}

/// <summary>What a creature drops when it dies.</summary>
public partial class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_dontScale;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();

    [NonSerialized]
    public Character m_character;

    public virtual void Start()
    {
        m_character = GetComponent<Character>();
    }

    /// <summary>Rolls each drop against its chance; the amount is picked between min and max (max exclusive when
    /// they differ) and multiplied by the level when the drop scales with it.</summary>
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> result = new List<KeyValuePair<GameObject, int>>();
        Character character = m_character ? m_character : GetComponent<Character>();
        int level = character ? Mathf.Max(1, character.GetLevel()) : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop == null || drop.m_prefab == null)
            {
                continue;
            }
            float chance = drop.m_chance;
            if (drop.m_levelMultiplier)
            {
                chance *= level;
            }
            if (UnityEngine.Random.value > chance)
            {
                continue;
            }
            int amount = drop.m_amountMax > drop.m_amountMin
                ? UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax)
                : drop.m_amountMin;
            if (drop.m_levelMultiplier)
            {
                amount *= level;
            }
            if (drop.m_onePerPlayer)
            {
                amount = 1;
            }
            if (amount > 0)
            {
                result.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
            }
        }
        return result;
    }

    /// <summary>Spawns the rolled drops where the creature died.</summary>
    public void OnDeath()
    {
        Vector3 position = transform.position + m_spawnOffset;
        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
        {
            ItemDrop item = drop.Key.GetComponent<ItemDrop>();
            int left = drop.Value;
            int maxStack = item ? Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize) : 1;
            while (left > 0)
            {
                int stack = Mathf.Min(left, maxStack);
                left -= stack;
                GameObject spawned = Instantiate(drop.Key, position + Vector3.up * 0.5f, Quaternion.identity);
                ItemDrop spawnedItem = spawned.GetComponent<ItemDrop>();
                if (spawnedItem)
                {
                    spawnedItem.SetStack(stack);
                    ItemDrop.OnCreateNew(spawnedItem, false);
                }
                if (!item)
                {
                    left = 0;
                }
            }
        }
    }
}

/// <summary>Taming by feeding: a fed creature grows tame over its taming time; a tame one stays fed for its fed
/// duration after eating, and a mount carries its saddle. Hovering it shows its name and state.</summary>
public partial class Tameable : MonoBehaviour, Hoverable
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public bool m_startsTamed;
    /// <summary>A mount's saddle (a child object): there while the creature is tame.</summary>
    public Sadle m_saddle;

    /// <summary>When set, gives the hover text of the tame creature (null: the game's own text).</summary>
    [NonSerialized]
    public Func<string> m_tameTextGetter;

    [NonSerialized]
    public Character m_character;
    [NonSerialized]
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        if (m_startsTamed && m_character)
        {
            m_character.SetTamed(true);
        }
        if (m_saddle)
        {
            m_saddle.gameObject.SetActive(m_character && m_character.IsTamed());
        }
    }

    /// <summary>While fed and not yet tame, the taming time runs down; at its end the creature is tame.</summary>
    public virtual void Update()
    {
        if (m_character == null || m_character.IsTamed() || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()
            || IsHungry())
        {
            return;
        }
        float left = GetRemainingTime() - Time.deltaTime;
        m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, Mathf.Max(0f, left));
        if (left <= 0f)
        {
            Tame();
        }
    }

    /// <summary>Seconds of feeding still needed to tame it.</summary>
    public float GetRemainingTime()
    {
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) : m_tamingTime;
    }

    /// <summary>How far taming has come (0 to 1).</summary>
    public float GetTameness()
    {
        return m_tamingTime > 0f ? Mathf.Clamp01(1f - GetRemainingTime() / m_tamingTime) : 1f;
    }

    public string GetHoverName() => m_character ? m_character.GetHoverName() : string.Empty;

    /// <summary>The name with the state: a tame creature's text comes from the text getter when it gives one,
    /// else tame and fed or hungry; a wild one shows how tame it is and whether it is hungry.</summary>
    public string GetHoverText()
    {
        if (m_character == null)
        {
            return string.Empty;
        }
        string hunger = IsHungry() ? "$hud_tamehungry" : "$hud_tamehappy";
        if (m_character.IsTamed())
        {
            string text = m_tameTextGetter?.Invoke();
            return text ?? Localization.instance.Localize(GetHoverName() + " ( $hud_tame, " + hunger + " )");
        }
        int tameness = Mathf.RoundToInt(GetTameness() * 100f);
        return Localization.instance.Localize(GetHoverName() + " ( $hud_tameness " + tameness + "%, " + hunger + " )");
    }

    /// <summary>Hungry when the last feeding is longer ago than the fed duration.</summary>
    public bool IsHungry()
    {
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo == null || ZNet.instance == null)
        {
            return true;
        }
        DateTime fed = new DateTime(zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L));
        return (ZNet.instance.GetTime() - fed).TotalSeconds > m_fedDuration;
    }

    public void ResetFeedingTimer()
    {
        if (m_nview != null && m_nview.IsValid() && ZNet.instance != null)
        {
            m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
        }
    }

    /// <summary>The creature ate: it is fed again.</summary>
    public void OnConsumedItem(ItemDrop item)
    {
        ResetFeedingTimer();
    }

    public void Tame()
    {
        if (m_character && !m_character.IsTamed())
        {
            m_character.SetTamed(true);
            BaseAI ai = m_character.GetBaseAI();
            if (ai)
            {
                ai.SetAlerted(false);
            }
            if (m_saddle)
            {
                m_saddle.gameObject.SetActive(true);
            }
        }
    }
}

/// <summary>The saddle of a tame mount: Interact mounts it (and gets the rider off again); while a player rides, the
/// game raises the rider's Ride skill each second. The mount and rider stand still (movement stays out).</summary>
public partial class Sadle : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>Seconds of riding between two raises of the Ride skill.</summary>
    public float m_raiseSkillInterval = 1f;

    [NonSerialized]
    public Character m_character;
    [NonSerialized]
    public Player m_rider;
    [NonSerialized]
    public float m_raiseSkillTimer;

    public virtual void Awake()
    {
        m_character = GetComponentInParent<Character>();
    }

    public string GetHoverName() => m_character ? m_character.GetHoverName() : string.Empty;

    public string GetHoverText() =>
        Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $hud_ride");

    /// <summary>A player mounts the free saddle of a tame creature; its rider gets off.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        if (hold || player == null)
        {
            return false;
        }
        if (m_rider == player)
        {
            m_rider = null;
            return true;
        }
        if (m_rider || !m_character || m_character.IsDead() || !m_character.IsTamed())
        {
            return false;
        }
        m_rider = player;
        m_raiseSkillTimer = 0f;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>Each frame while ridden: every interval the rider's Ride skill is raised.</summary>
    public virtual void Update()
    {
        if (!m_rider || m_rider.IsDead())
        {
            m_rider = null;
            return;
        }
        m_raiseSkillTimer += Time.deltaTime;
        while (m_raiseSkillTimer >= m_raiseSkillInterval && m_rider)
        {
            m_raiseSkillTimer -= m_raiseSkillInterval;
            m_rider.RaiseSkill(Skills.SkillType.Ride, 1f);
        }
    }
}

/// <summary>Breeding of tame creatures.</summary>
public partial class Procreation : MonoBehaviour
{
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public GameObject m_offspring;
    public int m_minOffspringLevel;
    public float m_spawnOffset = 2f;
    public float m_updateInterval = 10f;
    public EffectList m_birthEffects = new EffectList();
    public EffectList m_loveEffects = new EffectList();

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public Character m_character;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    /// <summary>The creature thinks of breeding on a timer.</summary>
    public virtual void Start()
    {
        InvokeRepeating(nameof(Procreate), UnityEngine.Random.Range(m_updateInterval, 2f * m_updateInterval),
            m_updateInterval);
    }

    /// <summary>A tame creature: when pregnant long enough it gives birth (the young is tame too); otherwise, with a
    /// partner of its kind nearby and room for more (fewer than <see cref="m_maxCreatures"/> of its kind and its young,
    /// itself among them, within <see cref="m_totalCheckRange"/>), it may become pregnant.</summary>
    public void Procreate()
    {
        if (m_nview == null)
        {
            m_nview = GetComponent<ZNetView>();
        }
        if (m_character == null)
        {
            m_character = GetComponent<Character>();
        }
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null || m_character == null || !m_character.IsTamed())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        long pregnant = zdo.GetLong(ZDOVars.s_pregnant, 0L);
        if (pregnant != 0L)
        {
            if ((ZNet.instance.GetTime() - new DateTime(pregnant)).TotalSeconds < m_pregnancyDuration)
            {
                return;
            }
            zdo.Set(ZDOVars.s_pregnant, 0L);
            if (m_offspring == null)
            {
                return;
            }
            Vector3 at = transform.position - transform.forward * m_spawnOffset;
            GameObject young = Instantiate(m_offspring, at, Quaternion.LookRotation(-transform.forward, Vector3.up));
            Character youngCharacter = young.GetComponent<Character>();
            if (youngCharacter)
            {
                youngCharacter.SetTamed(true);
                youngCharacter.SetLevel(Mathf.Max(m_minOffspringLevel, m_character.GetLevel()));
            }
            m_birthEffects.Create(at, Quaternion.identity);
            return;
        }
        string kind = Utils.GetPrefabName(gameObject);
        string offspring = m_offspring != null ? Utils.GetPrefabName(m_offspring) : null;
        int nearby = 0;
        bool partner = false;
        foreach (Character other in Character.GetAllCharacters())
        {
            string otherKind = other ? Utils.GetPrefabName(other.gameObject) : null;
            if (otherKind == null || (otherKind != kind && otherKind != offspring))
            {
                continue;
            }
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance <= m_totalCheckRange)
            {
                nearby++;
            }
            if (other != m_character && otherKind == kind && distance <= m_partnerCheckRange)
            {
                partner = true;
            }
        }
        if (partner && nearby < m_maxCreatures && UnityEngine.Random.value <= m_pregnancyChance)
        {
            zdo.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);
            m_loveEffects.Create(transform.position, Quaternion.identity);
        }
    }
}

/// <summary>A young creature that grows into its grown prefab after a time.</summary>
public partial class Growup : MonoBehaviour
{
    [Serializable]
    public class GrownEntry
    {
    }

    public float m_growTime = 60f;
    public bool m_inheritTame = true;
    public GameObject m_grownPrefab;
    public List<GrownEntry> m_altGrownPrefabs;

    [NonSerialized]
    public BaseAI m_baseAI;
    [NonSerialized]
    public ZNetView m_nview;

    /// <summary>The young looks at its age on a timer (GrowUpdate).</summary>
    public virtual void Start()
    {
        m_baseAI = GetComponent<BaseAI>();
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating(nameof(GrowUpdate), UnityEngine.Random.Range(10f, 15f), 10f);
    }

    /// <summary>When the creature has lived the grow time, the grown prefab takes its place (tame if it was).</summary>
    public void GrowUpdate()
    {
        if (m_nview == null)
        {
            m_nview = GetComponent<ZNetView>();
        }
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null || m_grownPrefab == null)
        {
            return;
        }
        DateTime born = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks));
        if ((ZNet.instance.GetTime() - born).TotalSeconds <= m_growTime)
        {
            return;
        }
        Character young = GetComponent<Character>();
        GameObject grown = Instantiate(m_grownPrefab, transform.position, transform.rotation);
        Character adult = grown.GetComponent<Character>();
        if (adult && young)
        {
            if (m_inheritTame)
            {
                adult.SetTamed(young.IsTamed());
            }
            adult.SetLevel(young.GetLevel());
        }
        m_nview.Destroy();
    }
}

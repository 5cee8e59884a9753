// Stand-in for the game's combat parts (HitData and its damage types, Attack, Projectile): only what the
// plug-in calls. An attack (Humanoid.StartAttack) pays its stamina and ammo, and lands a frame later without animation:
// a swing hits what stands within reach in front, a shot lets go of its projectile or hits the first thing on its way.
// Patch targets reached here:
//   Attack.GetAttackStamina (ForgePatches), Player.UseStamina (Patches) <- Humanoid.StartAttack (Attack.Start)
//   Attack.UseAmmo (MysteryPatches) <- Humanoid.StartAttack with a bow (Attack.Start)
//   Player.RaiseSkill (MysteryPatches) <- an attack that hits (Attack.OnAttackTrigger)
//   Character.Damage (RitesPatches), TreeBase.Damage (ForgePatches), Destructible.Damage (OrchardPatches),
//   MineRock5.Damage (ForgePatches) and what they lead to (B_Trees.cs, B_Rocks.cs) <- an attack's hit (Attack.Hit)
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>One hit: damage per type, where and how, and who struck.</summary>
public partial class HitData
{
    public enum DamageType { Blunt, Slash, Pierce, Fire, Frost, Lightning, Poison, Spirit }

    public enum DamageModifier { Normal, Resistant, SlightlyResistant, VeryResistant, Immune, Ignore, VeryWeak }

    public enum HitType { Undefined, PlayerHit }

    /// <summary>Damage per damage type.</summary>
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        /// <summary>Adds another set of damages, multiplied.</summary>
        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        /// <summary>Scales every damage.</summary>
        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        /// <summary>The damage a character takes: all types except chop and pickaxe (those hit trees and rocks).</summary>
        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        /// <summary>Applies resistances: immune/ignore drop a type, resistant halves, weak raises it.</summary>
        public void ApplyResistance(DamageModifiers modifiers)
        {
            m_blunt = Apply(m_blunt, modifiers.m_blunt);
            m_slash = Apply(m_slash, modifiers.m_slash);
            m_pierce = Apply(m_pierce, modifiers.m_pierce);
            m_chop = Apply(m_chop, modifiers.m_chop);
            m_pickaxe = Apply(m_pickaxe, modifiers.m_pickaxe);
            m_fire = Apply(m_fire, modifiers.m_fire);
            m_frost = Apply(m_frost, modifiers.m_frost);
            m_lightning = Apply(m_lightning, modifiers.m_lightning);
            m_poison = Apply(m_poison, modifiers.m_poison);
            m_spirit = Apply(m_spirit, modifiers.m_spirit);
        }

        private static float Apply(float damage, DamageModifier modifier)
        {
            switch (modifier)
            {
                case DamageModifier.Immune:
                case DamageModifier.Ignore:
                    return 0f;
                case DamageModifier.VeryResistant:
                    return damage * 0.25f;
                case DamageModifier.Resistant:
                    return damage * 0.5f;
                case DamageModifier.SlightlyResistant:
                    return damage * 0.75f;
                case DamageModifier.VeryWeak:
                    return damage * 2f;
                default:
                    return damage;
            }
        }

        /// <summary>One line per damage type that is not zero.</summary>
        public string GetTooltipString()
        {
            StringBuilder text = new StringBuilder();
            void Line(string token, float value)
            {
                if (value != 0f)
                {
                    text.AppendFormat("\n{0}: {1:0.#}", token, value);
                }
            }
            Line("$inventory_damage", m_damage);
            Line("$inventory_blunt", m_blunt);
            Line("$inventory_slash", m_slash);
            Line("$inventory_pierce", m_pierce);
            Line("$inventory_chop", m_chop);
            Line("$inventory_pickaxe", m_pickaxe);
            Line("$inventory_fire", m_fire);
            Line("$inventory_frost", m_frost);
            Line("$inventory_lightning", m_lightning);
            Line("$inventory_poison", m_poison);
            Line("$inventory_spirit", m_spirit);
            return text.ToString();
        }
    }

    /// <summary>A resistance per damage type.</summary>
    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return DamageModifier.Normal;
            }
        }

        /// <summary>Takes over each pair's resistance for its type (Normal leaves the type as it is).</summary>
        public void Apply(List<DamageModPair> modifiers)
        {
            if (modifiers == null)
            {
                return;
            }
            foreach (DamageModPair pair in modifiers)
            {
                if (pair.m_modifier == DamageModifier.Normal)
                {
                    continue;
                }
                switch (pair.m_type)
                {
                    case DamageType.Blunt: m_blunt = pair.m_modifier; break;
                    case DamageType.Slash: m_slash = pair.m_modifier; break;
                    case DamageType.Pierce: m_pierce = pair.m_modifier; break;
                    case DamageType.Fire: m_fire = pair.m_modifier; break;
                    case DamageType.Frost: m_frost = pair.m_modifier; break;
                    case DamageType.Lightning: m_lightning = pair.m_modifier; break;
                    case DamageType.Poison: m_poison = pair.m_modifier; break;
                    case DamageType.Spirit: m_spirit = pair.m_modifier; break;
                }
            }
        }
    }

    /// <summary>A resistance for one damage type.</summary>
    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public DamageTypes m_damage;
    public bool m_ranged;
    public short m_toolTier;
    public short m_itemLevel;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public Collider m_hitCollider;
    public float m_radius;
    public HitType m_hitType;
    /// <summary>The status effect the hit puts on a character it hurts (the weapon's attack effect; 0: none).</summary>
    public int m_statusEffectHash;

    // The attacker itself, for characters without a networked id.
    private Character m_attackerCharacter;

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
        m_attackerCharacter = attacker;
    }

    /// <summary>The character whose ZDO id struck, if it is still here.</summary>
    public Character GetAttacker()
    {
        if (m_attacker == ZDOID.None)
        {
            return m_attackerCharacter ? m_attackerCharacter : null;
        }
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character && character.GetZDOID() == m_attacker)
            {
                return character;
            }
        }
        return null;
    }

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    /// <summary>Whether the tool of this hit is good enough for a target that needs the given tier.</summary>
    public bool CheckToolTier(int minToolTier, bool alwaysAllowTierZero = false)
    {
        if (alwaysAllowTierZero && minToolTier == 0)
        {
            return true;
        }
        return m_toolTier >= minToolTier;
    }

}

/// <summary>
/// A weapon's attack: its animation, kind, reach and stamina cost. Started by <see cref="Humanoid.StartAttack"/> (stamina
/// and ammo paid), it lands <see cref="TriggerFrames"/> frames later without animation (<see cref="OnAttackTrigger"/>): a
/// swing hits what stands within reach in front of the attacker, a shot lets go of its projectile or, without one, hits
/// the first thing along the aim.
/// </summary>
[Serializable]
public partial class Attack
{
    public enum AttackType { Horizontal, Projectile }

    /// <summary>Frames from the start of an attack to its hit (there is no animation to wait for).</summary>
    public const int TriggerFrames = 1;

    /// <summary>How far a shot without a projectile flies before it is spent.</summary>
    public const float ShotRange = 50f;

    public AttackType m_attackType;
    public string m_attackAnimation = string.Empty;
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public float m_attackStamina = 20f;
    /// <summary>Reach of a swing from the attacker's hit height, the height, and the width of the arc in front (degrees).</summary>
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 1f;
    public float m_attackAngle = 90f;
    public bool m_bowDraw;
    public float m_drawDurationMin;
    public float m_drawStaminaDrain;
    public string m_drawAnimationState = string.Empty;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_projectileAccuracy = 10f;
    public string m_ammoType = string.Empty;

    [NonSerialized]
    public Humanoid m_character;
    [NonSerialized]
    public ItemDrop.ItemData m_weapon;
    [NonSerialized]
    public ItemDrop.ItemData m_ammoItem;
    [NonSerialized]
    public int m_frames;
    [NonSerialized]
    public bool m_triggered;

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    /// <summary>The stamina one swing costs.</summary>
    public float GetAttackStamina()
    {
        return m_attackStamina;
    }

    /// <summary>Starts the attack of the weapon: refused without the stamina it costs or without its ammo; else the ammo
    /// is used and the stamina paid.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        m_frames = 0;
        m_triggered = false;
        float stamina = GetAttackStamina();
        if (!character.HaveStamina(stamina))
        {
            return false;
        }
        if (!string.IsNullOrEmpty(m_ammoType) && !UseAmmo(out _))
        {
            return false;
        }
        character.UseStamina(stamina);
        return true;
    }

    /// <summary>A frame of the running attack: its hit lands once <see cref="TriggerFrames"/> frames have passed, and it ends.</summary>
    public void Update(float dt)
    {
        m_frames++;
        if (m_frames >= TriggerFrames)
        {
            OnAttackTrigger();
            Stop();
        }
    }

    /// <summary>Finds the ammunition for this weapon in the character's inventory and uses one; false when there is none.</summary>
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        if (string.IsNullOrEmpty(m_ammoType) || m_character == null)
        {
            return true;
        }
        Inventory inventory = m_character.GetInventory();
        if (inventory == null)
        {
            return false;
        }
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && item.m_shared.m_name == m_ammoType)
            {
                ammoItem = item;
                break;
            }
        }
        if (ammoItem == null)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && item.m_shared.m_ammoType == m_ammoType)
                {
                    ammoItem = item;
                    break;
                }
            }
        }
        if (ammoItem == null)
        {
            return false;
        }
        m_ammoItem = ammoItem;
        inventory.RemoveItem(ammoItem, 1);
        return true;
    }

    /// <summary>The moment the attack lands (once): the weapon wears by its use, then the swing or the shot; a hit
    /// trains the weapon's skill.</summary>
    public void OnAttackTrigger()
    {
        if (m_triggered || m_character == null || m_weapon == null)
        {
            return;
        }
        m_triggered = true;
        ItemDrop.ItemData.SharedData shared = m_weapon.m_shared;
        if (shared.m_useDurability && m_character.IsPlayer())
        {
            m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - shared.m_useDurabilityDrain);
        }
        bool hit = m_attackType == AttackType.Projectile ? Shoot() : Swing();
        if (hit)
        {
            m_character.RaiseSkill(shared.m_skillType, 1f);
        }
    }

    public void Stop()
    {
        if (m_character != null && m_character.m_currentAttack == this)
        {
            m_character.m_currentAttack = null;
        }
    }

    /// <summary>The layers a blow or shot meets: the world's solid things and the characters (not items lying about).</summary>
    private static int HitMask => LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
        "terrain", "vehicle", "character");

    /// <summary>The level direction the attacker looks in.</summary>
    private Vector3 Aim()
    {
        Vector3 dir = m_character.m_lookDir;
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f)
        {
            dir = m_character.transform.forward;
            dir.y = 0f;
        }
        return dir.normalized;
    }

    /// <summary>What a collider belongs to that a hit can hurt: another character, else something destructible; null
    /// for the attacker itself and for things that take no hits.</summary>
    private Component Target(Collider collider)
    {
        Character character = collider.GetComponentInParent<Character>();
        if (character != null)
        {
            return character == m_character ? null : character;
        }
        return collider.GetComponentInParent<IDestructible>() as Component;
    }

    /// <summary>
    /// The swing: everything that reaches into the sphere of the attack's range around the hit height, within the arc in
    /// front, is hit once, on its collider nearest to the attacker. True when anything was hit.
    /// </summary>
    private bool Swing()
    {
        Vector3 origin = m_character.transform.position + Vector3.up * m_attackHeight;
        Vector3 forward = Aim();
        var nearest = new Dictionary<Component, (Collider Collider, Vector3 Point, float Distance)>();
        foreach (Collider collider in Physics.OverlapSphere(origin, m_attackRange, HitMask, QueryTriggerInteraction.Ignore))
        {
            Component target = Target(collider);
            if (target == null)
            {
                continue;
            }
            Bounds box = collider.bounds;
            Vector3 point = Vector3.Max(box.min, Vector3.Min(box.max, origin));
            Vector3 side = point - origin;
            side.y = 0f;
            if (side.sqrMagnitude > 0.0001f && Vector3.Angle(forward, side) > m_attackAngle / 2f)
            {
                continue;
            }
            float distance = (point - origin).sqrMagnitude;
            if (!nearest.TryGetValue(target, out var best) || distance < best.Distance)
            {
                nearest[target] = (collider, point, distance);
            }
        }
        foreach (KeyValuePair<Component, (Collider Collider, Vector3 Point, float Distance)> entry in nearest)
        {
            Hit(entry.Key, entry.Value.Collider, entry.Value.Point, forward, false);
        }
        return nearest.Count > 0;
    }

    /// <summary>
    /// The shot: the attack's projectile (else the ammo's) is let go from the eye along the aim with the attack's speed,
    /// set up with its owner, weapon and ammo; without one the shot flies straight and the first thing it meets takes the
    /// hit. True when it hit something.
    /// </summary>
    private bool Shoot()
    {
        Vector3 dir = Aim();
        Vector3 origin = m_character.GetEyePoint();
        GameObject prefab = m_attackProjectile != null ? m_attackProjectile
            : m_ammoItem?.m_shared.m_attack?.m_attackProjectile;
        if (prefab != null)
        {
            GameObject go = UnityEngine.Object.Instantiate(prefab, origin + dir * 0.5f, Quaternion.LookRotation(dir));
            // It knows who let it go and with what: the weapon (a rod, whose float goes when it is put away) and the ammo.
            go.GetComponent<IProjectile>()?.Setup(m_character, dir * m_projectileVel, 0f, null, m_weapon, m_ammoItem);
            return false;
        }
        foreach (RaycastHit ray in Physics.RaycastAll(origin, dir, ShotRange, HitMask, QueryTriggerInteraction.Ignore))
        {
            if (ray.collider.GetComponentInParent<Character>() == m_character)
            {
                continue;
            }
            Component target = Target(ray.collider);
            if (target != null)
            {
                Hit(target, ray.collider, ray.point, dir, true);
            }
            return target != null;
        }
        return false;
    }

    /// <summary>
    /// One hit of the weapon (with its ammo's damage) on a target: its damage at its quality, tool tier, level and skill,
    /// struck by the attacker; on a character also the weapon's attack effect by its chance.
    /// </summary>
    private void Hit(Component target, Collider collider, Vector3 point, Vector3 dir, bool ranged)
    {
        ItemDrop.ItemData.SharedData shared = m_weapon.m_shared;
        var hit = new HitData
        {
            m_damage = m_weapon.GetDamage(),
            m_point = point,
            m_dir = dir,
            m_hitCollider = collider,
            m_toolTier = (short)shared.m_toolTier,
            m_itemLevel = (short)m_weapon.m_quality,
            m_skill = shared.m_skillType,
            m_skillLevel = m_character.GetSkillLevel(shared.m_skillType),
            m_ranged = ranged,
            m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.Undefined,
        };
        if (m_ammoItem != null)
        {
            hit.m_damage.Add(m_ammoItem.GetDamage());
        }
        hit.SetAttacker(m_character);
        if (target is Character character)
        {
            if (shared.m_attackStatusEffect != null && shared.m_attackStatusEffectChance > 0f
                && UnityEngine.Random.value <= shared.m_attackStatusEffectChance)
            {
                hit.m_statusEffectHash = shared.m_attackStatusEffect.NameHash();
            }
            character.Damage(hit);
        }
        else if (target is IDestructible destructible)
        {
            destructible.Damage(hit);
        }
    }
}

/// <summary>What an attack lets go, and what a projectile leaves where it lands: set up by whoever let it go.</summary>
public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

/// <summary>
/// A flying projectile: once let go (Setup, or a velocity given) it flies each fixed step, falling as it goes, until it meets something
/// solid (the ground, a piece, a tree, a rock, a character other than its owner) or the water (where the ground lies
/// below the water level); there it leaves what it spawns on a hit (a rod's float, set up with the same owner, weapon
/// and ammo) and goes. One that meets nothing within its time to live goes too.
/// </summary>
public partial class Projectile : MonoBehaviour, IProjectile
{
    public GameObject m_spawnOnHit;
    public float m_gravity = 10f;
    public float m_ttl = 10f;

    [NonSerialized]
    public Vector3 m_vel = Vector3.zero;
    [NonSerialized]
    public Character m_owner;
    [NonSerialized]
    public HitData m_originalHitData;
    [NonSerialized]
    public ItemDrop.ItemData m_weapon;
    [NonSerialized]
    public ItemDrop.ItemData m_ammo;
    [NonSerialized]
    public float m_hitNoise;
    [NonSerialized]
    public bool m_didHit;
    [NonSerialized]
    public float m_flightTime;

    private static int s_rayMask;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitNoise = hitNoise;
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
        if (velocity.sqrMagnitude > 0f)
        {
            transform.rotation = Quaternion.LookRotation(velocity);
        }
    }

    public virtual void FixedUpdate()
    {
        if (m_didHit || m_vel.sqrMagnitude == 0f)
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        m_flightTime += dt;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 from = transform.position;
        Vector3 to = from + m_vel * dt;
        if (s_rayMask == 0)
        {
            s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "character", "vehicle");
        }
        Collider struck = null;
        Vector3 point = to;
        float nearest = float.MaxValue;
        foreach (RaycastHit hit in Physics.RaycastAll(from, to - from, Vector3.Distance(from, to), s_rayMask, QueryTriggerInteraction.Ignore))
        {
            if (hit.distance < nearest && (!m_owner || !hit.collider.transform.IsChildOf(m_owner.transform))
                && !hit.collider.transform.IsChildOf(transform))
            {
                nearest = hit.distance;
                struck = hit.collider;
                point = hit.point;
            }
        }
        ZoneSystem zones = ZoneSystem.instance;
        if (!struck && zones && to.y <= zones.m_waterLevel && zones.GetGroundHeight(to) < zones.m_waterLevel)
        {
            // Into the water: it lands on the surface.
            float share = from.y > to.y ? (from.y - zones.m_waterLevel) / (from.y - to.y) : 1f;
            point = Vector3.Lerp(from, to, Mathf.Clamp01(share));
            OnHit(point);
            return;
        }
        if (struck)
        {
            OnHit(point);
            return;
        }
        transform.position = to;
        if (m_flightTime > m_ttl)
        {
            m_didHit = true;
            Remove();
        }
    }

    /// <summary>Lands at the point: what it spawns on a hit is left there.</summary>
    private void OnHit(Vector3 point)
    {
        m_didHit = true;
        transform.position = point;
        if (m_spawnOnHit)
        {
            GameObject spawned = Instantiate(m_spawnOnHit, point, Quaternion.identity);
            spawned.GetComponent<IProjectile>()?.Setup(m_owner, m_vel, m_hitNoise, m_originalHitData, m_weapon, m_ammo);
        }
        Remove();
    }

    private void Remove()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            view.Destroy();
        }
        else
        {
            Destroy(gameObject);
        }
    }
}

/*
 * Defines and registers Njord's rod, a stronger fishing rod, together with its crafting part and
 * its equip buff. Set describes the line item, the buff that adds +10 Fishing, and a Haldor quest:
 * handing him Fish3 sets QuestKey, and that key unlocks Njord's line in his shop. Register clones
 * and strengthens the vanilla float and its projectile, builds the rod from FishingRod at a
 * level-3 workbench, points its attack at the new projectile and attaches the buff. TryBless is
 * the catch-time roll that raises a fish's quality, with a better chance in storms as judged by
 * IsStorm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Elvatec.Content;

// Njord's Rod: a fishing rod strung with Njord's line from Haldor, two Leviathan
// pearls, a serpent trophy and six serpent scales make the best fishing gear the
// mod offers – and blessings are rolls, not guarantees.
internal static class NjordsRod
{
    public const string Rod = "KM_NjordsRod";
    public const string Line = "KM_NjordsLine";
    public const string RodEffect = "KM_SE_NjordsRod";
    public const string Float = "KM_NjordFloat";
    public const string FloatProjectile = "KM_NjordFloatProjectile";
    public const string QuestKey = "km_haldor_njord";

    public const float StaminaFactor = 0.6f;
    public const float ExtraBite = 0.1f;
    /// <summary>
    /// TryBless blesses when a roll in [0,1] falls below this value, or below StormBlessingChance
    /// while IsStorm holds.
    /// </summary>
    public const float BlessingChance = 0.25f;
    public const float StormBlessingChance = 0.5f; // Njord shows up stormy

    private static readonly Color FloatGold = Biomes.Make.Hex("E8C860");
    private static readonly Color LineBlue = Biomes.Make.Hex("A8DCE8");
    private static readonly Color Glow = Biomes.Make.Hex("8FD0E0");

    /// <summary>
    /// The line can only be bought once QuestKey is set, and the tuna request to Haldor is what
    /// sets it.
    /// </summary>
    public static readonly ContentSet Set = new ContentSet
    {
        Name = "Njord",
        Items = new[]
        {
            new ItemDef
            {
                Id = Line, CloneFrom = "LinenThread",
                NameEn = "Njord's line",
                DescEn = "Sea-silk line, blue as a fjord in summer. Haldor swears Rán's daughters spun it. String a fishing rod with it at the workbench – with two Leviathan pearls, a serpent trophy and six serpent scales – and you hold Njord's rod.",
                Paint = Biomes.Make.PaintKeep("thread", Biomes.Make.Hex("8FD0E0")),
                Weight = 0.2f, StackSize = 10
            }
        },
        Buffs = new[]
        {
            Biomes.Make.Buff(RodEffect, "Njord's favour",
                "Fishing +10. Faster reel, 40 % less stamina against fish, more bites. One catch in four comes up a size bigger – one in two in a storm.",
                0f, null, null,
                se => { se.m_skillLevel = Skills.SkillType.Fishing; se.m_skillLevelModifier = 10f; }),
        },
        Requests = new[]
        {
            new TraderRequestDef
            {
                Trader = "Haldor", Item = "Fish3", SetsKey = QuestKey,
                DialogEn = "A tuna, on your own line? Ha! You fish like a son of Njord. For you I open my chest: Njord's line is for sale now.",
                DialogAgainEn = "You already showed me your tuna, friend. Njord's line is in my shop.",
            },
        },
        Offers = new[]
        {
            new TraderOfferDef { Trader = "Haldor", Item = Line, Price = 600, RequiredKey = QuestKey },
        },
        Talk = new[]
        {
            new TraderTalkDef
            {
                Trader = "Haldor",
                TextEn = "They say Njord himself once spun a line for the fishermen of old. Bring me a tuna from the open sea, and I might remember where I put mine.",
            },
        },
    };
    /// <summary>
    /// Supplies the $km_ keys that Register's ItemConfig and TryBless's messages refer to.
    /// </summary>
    public static void AddTranslations(Dictionary<string, string> english)
    {
        english["km_njordsrod"] = "Njord's rod";
        english["km_njordsrod_desc"] = "Njords spö: a fishing rod strung with Njord's line – it shimmers like moonlight on a fjord. Njord rules wind, sea and catch – it casts a third further, reels half again as fast and fighting fish costs 40 % less stamina. Fish bite almost twice as often, and one catch in four comes up a size bigger – one in two while a storm rages. Fishing +10 while held.";
        english["km_msg_njordblessing"] = "Njord's blessing: the catch is bigger than it looked!";
        english["km_msg_njordstorm"] = "Njord rides the storm: the catch is bigger than it looked!";
    }

    public static bool IsNjordFloat(UnityEngine.Component component)
    {
        // Strips the "(Clone)" suffix Unity adds to instantiated objects, so spawned floats match
        // the prefab name.
        return component && component.name.Replace("(Clone)", string.Empty).Trim() == Float;
    }
    public static void Register()
    {
        // Rod parts keep their own hue: golden float, blue line.
        var floatPaint = new Dictionary<string, MaterialPaint> { ["Float"] = MaterialPaint.Keep(FloatGold), ["fishingline"] = MaterialPaint.Keep(LineBlue) };

        // Clone both the float and its projectile.
        var floatPrefab = PrefabManager.Instance.CreateClonedPrefab(Float, "FishingRodFloat");
        var floatComponent = floatPrefab ? floatPrefab.GetComponent<FishingFloat>() : null;
        var projectilePrefab = PrefabManager.Instance.CreateClonedPrefab(FloatProjectile, "FishingRodFloatProjectile");
        var projectile = projectilePrefab ? projectilePrefab.GetComponent<Projectile>() : null;
        // If either clone is missing, it logs the problem and returns before any prefab or item is
        // registered.
        if (!floatComponent || !projectile)
        {
            Jotunn.Logger.LogError("Njords Angel: Vorlagen FishingRodFloat/FishingRodFloatProjectile fehlen");
            return;
        }

        // The float runs the same FishingFloat code as vanilla: ride the line
        // in faster and fight the fish harder once it is on it…
        floatComponent.m_pullLineSpeed *= 1.5f;
        floatComponent.m_pullLineSpeedMaxSkill *= 1.33f;
        floatComponent.m_moveForce *= 1.6f;
        floatComponent.m_breakDistance *= 1.5f;
        // Raises the maximum line distance to at least 50 without lowering a larger vanilla value.
        floatComponent.m_maxDistance = Mathf.Max(floatComponent.m_maxDistance, 50f);

        Visuals.Apply(floatPrefab, null, floatPaint);
        // Points the projectile at the strengthened float, so a cast spawns it instead of the
        // vanilla one.
        projectile.m_spawnOnHit = floatPrefab;

        Visuals.Apply(projectilePrefab, null, floatPaint);
        PrefabManager.Instance.AddPrefab(floatPrefab);
        PrefabManager.Instance.AddPrefab(projectilePrefab);

        var info = new ItemConfig
        {
            Name = "$km_njordsrod",
            Description = "$km_njordsrod_desc",
            CraftingStation = CraftingStations.Workbench,
            MinStationLevel = 3,
        };
        info.AddRequirement("FishingRod", 1);
        info.AddRequirement(Line, 1);
        info.AddRequirement("KM_LeviathanPearl", 2);
        info.AddRequirement("TrophySerpent", 1);
        info.AddRequirement("SerpentScale", 6);

        // A missing FishingRod template stops registration here, after the float prefabs have
        // already been added.
        var item = new CustomItem(Rod, "FishingRod", info);
        if (!item.ItemPrefab)
        {
            Jotunn.Logger.LogError("Njords Angel: Vorlage FishingRod fehlt");
            return;
        }

        var shared = item.ItemDrop.m_itemData.m_shared;
        var attack = shared.m_attack;
        // Swaps the rod's cast projectile for the cloned one, which links the rod to the tuned
        // float.
        attack.m_attackProjectile = projectilePrefab;
        attack.m_projectileVel *= 1.2f;     // casts a third further
        attack.m_projectileVelMin *= 1.2f;
        attack.m_projectileAccuracy *= 0.4f;
        // Cuts the minimum draw time and draw stamina drain to 60 % and 50 % of the template's
        // values.
        attack.m_drawDurationMin *= 0.6f;
        attack.m_drawStaminaDrain *= 0.5f;

        var effect = ContentLoader.GetStatusEffect(RodEffect);
        shared.m_equipStatusEffect = effect;
        DressRod(item.ItemPrefab);

        // The rendered icon replaces the item's icons and, when the buff exists, becomes the
        // buff's icon too.
        var icon = Visuals.RenderIcon(item.ItemPrefab);
        if (icon)
        {
            shared.m_icons = new[] { icon };
            if (effect)
                effect.m_icon = icon;
        }
        ItemManager.Instance.AddItem(item);
    }

    private static void DressRod(GameObject prefab)
    {
        Visuals.Apply(prefab, Biomes.Make.Rgb(0.82f, 0.95f, 1f), null);
        // Make the rod's materials glow.
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            switch (renderer)
            {
                // Particle renderers are left out of the emission change.
                case ParticleSystemRenderer: continue;
            }
            for (var index = 0; index < renderer.sharedMaterials.Length; index++)
            {
                var material = renderer.sharedMaterials[index];
                // Editing sharedMaterials changes the material objects themselves, so every
                // renderer using the same material gets the emission.
                if (!material || !material.HasProperty("_EmissionColor"))
                    continue;
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", Glow * 0.4f);
            }
        }
        // A small light at the rod's tip.
        var top = prefab.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "_RodTop");
        // The light is only added when a "_RodTop" transform exists, and it uses that transform's
        // layer and casts no shadows.
        if (top)
        {
            var child = new GameObject("km_glow") { layer = top.gameObject.layer };
            child.transform.SetParent(top, false);
            var light = child.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Glow;
            light.range = 2.5f;
            light.intensity = 1.3f;
            light.shadows = LightShadows.None;
        }
    }

    private static bool IsStorm()
    {
        var env = EnvMan.instance;
        if (!env)
            return false;
        // Counts as stormy in the ThunderStorm environment or whenever the wind intensity is at
        // least 0.8.
        return env.GetCurrentEnvironment()?.m_name == "ThunderStorm" || env.GetWindIntensity() >= 0.8f;
    }

    // True while the character holds the rod as its current weapon.
    public static bool Wields(Character character)
    {
        var weapon = (character as Humanoid)?.GetCurrentWeapon();
        // Compares the drop prefab name, so this matches any weapon item whose prefab is named
        // after Rod.
        return weapon is not null && weapon.m_dropPrefab
            && weapon.m_dropPrefab.name == Rod;
    }

    // Rolls a bigger serving for a caught fish: the item's own quality steps up
    // one level. chanceOverride replaces the built-in chance.
    public static bool TryBless(Fish fish, Character owner, float? chanceOverride = null)
    {
        var drop = fish ? fish.GetComponent<ItemDrop>() : null;
        var view = fish ? fish.GetComponent<ZNetView>() : null;
        // Only the client that owns the fish's network object may change it, and others return
        // false.
        if (!drop || !view || !view.IsValid() || !view.IsOwner())
            return false;

        var item = drop.m_itemData;
        // At the highest quality nothing happens; a maxQuality of 0 or 1 is treated as 1, so such
        // fish are never blessed.
        if (item.m_quality >= Mathf.Max(1, item.m_shared.m_maxQuality))
            return false;

        var storm = IsStorm();
        // Example: a stormy catch with no override needs a roll below 0.5, so a roll of 0.3
        // blesses it. An override replaces both chances, but the message still follows IsStorm.
        if (UnityEngine.Random.value >= (chanceOverride ?? (storm ? StormBlessingChance : BlessingChance)))
            return false;

        drop.SetQuality(item.m_quality + 1);
        // Writing the quality to the ZDO is what makes other clients and saves see the bigger
        // fish.
        ItemDrop.SaveToZDO(item, view.GetZDO());
        owner?.Message(MessageHud.MessageType.Center, storm ? "$km_msg_njordstorm" : "$km_msg_njordblessing");
        return true;
    }
}

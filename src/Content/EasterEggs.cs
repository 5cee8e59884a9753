/*
 * Adds small reactions to eating and drinking. A Harmony postfix on a successful consume calls
 * AfterConsume, which checks the consumed item's prefab name against several independent rules and
 * grants status effects, centre messages and speech bubbles. Drinks write a network timestamp to
 * the player's ZDO and start a coroutine that polls for another player with a close timestamp
 * while standing by a fire. Ales in a thunder environment, midnight dishes, every fourteenth
 * semla, dishes on their feast day, and meat near tamed animals of the matching kind each have
 * their own reaction. Set exposes the buffs, one item and two trader requests, and AddTranslations
 * supplies the English text behind every message token.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;

namespace Elvatec.Content;
using System.Globalization;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Make = Elvatec.Content.Biomes.Make;

/// <summary>
/// Die alltäglichen Ostereier.
///   – «Skål!»: Zwei Wikinger trinken zusammen am Feuer.
///   – Thors Runde: Bier bei Gewitter.
///   – «Vickning»: um Mitternacht ist das Essen am besten. Vier Gerichte,
///     die nur um Mitternacht wirken.
///   – Semla: nach der vierzehnten kommt die Matkoma.
///   – Feiertage und Tiere, die ihr eigenes Fleisch auf dem Teller erkennen.
/// </summary>
internal static class EasterEggs
{
    /// <summary>
    /// These ids are used both to define the buffs in Set and to look them up in AddEffect, so the
    /// two uses must stay identical.
    /// </summary>
    public const string SkalBuff = "KM_SE_Skal";
    public const string ThorBuff = "KM_SE_ThorsRound";
    public const string VickningBuff = "KM_SE_Vickning";
    public const string FoodComaBuff = "KM_SE_FoodComa";
    public const string FeastDayBuff = "KM_SE_FeastDay";
    public const string IdunsApple = "KM_IdunsApple";
    public const string AppleTree = "KM_CrabAppleTree";
    public const string Semla = "KM_Semla";

    /// <summary>
    /// IsToast uses this as the largest allowed gap between two drink stamps, converted to
    /// milliseconds. WaitForToast also uses it, together with SkalGrace, as the polling window.
    /// </summary>
    public const float SkalSeconds = 6f;
    /// <summary>
    /// The maximum distance between the two drinkers, while SkalFireRange is the radius passed to
    /// the heat-area check on the local player's position only.
    /// </summary>
    public const float SkalRange = 10f;
    public const float SkalFireRange = 4f;
    /// <summary>
    /// Extends polling past SkalSeconds, so WaitForToast keeps checking for 6 + 3 = 9 seconds after
    /// a drink.
    /// </summary>
    private const float SkalGrace = 3f;

    public const string ToastEmote = "toast";
    /// <summary>
    /// The pause between a successful toast and the emote, in seconds.
    /// </summary>
    private const float ToastDelay = 1.2f;
    /// <summary>
    /// The ZDO key for the drink time in milliseconds. NearbyDrinkers reads other players' ZDOs
    /// with the same key.
    /// </summary>
    public static readonly int SkalStamp = "km_skal".GetStableHashCode();

    // Wer sonst noch trinkt. Austauschbar, damit sich die Regel ohne zweite
    // Spielerin prüfen lässt; Produktion liest die anderen Spielerinnen.
    internal static Func<Player, IEnumerable<(Vector3 pos, long stamp, GameObject go)>> Drinkers =
        NearbyDrinkers;

    /// <summary>
    /// Exact prefab names, which trigger Thor's round only during thunder.
    /// </summary>
    public static readonly string[] Ales =
    {
        "KM_VikingAle", "KM_BogMyrtleAle",
    };

    // --- Vickning und die Mitternacht --------------------------------------

    public static readonly string[] MidnightDishes =
    {
        "KM_Janssons", "KM_Polsa", "KM_BurdockHash", "KM_SillSmorgas",
    };

    /// <summary>
    /// The coma triggers whenever the running count is a multiple of this, that is at 14, 28, 42
    /// and so on.
    /// </summary>
    public const int KingsSemlor = 14;
    /// <summary>
    /// The player custom-data key holding the semla count as an invariant-culture string.
    /// </summary>
    public const string SemlaKey = "km_semlor";

    // --- Iduns Apfel --------------------------------------------------------

    public const float IdunChance = 0.02f;

    // --- Feiertage ---------------------------------------------------------

    internal static Func<DateTime> Today = () => DateTime.Now;

    // --- Tiere -------------------------------------------------------------

    private const float AnimalRange = 8f;
    /// <summary>
    /// At most this many creatures speak per matching reaction, for each meal.
    /// </summary>
    private const int AnimalBubbles = 3;

    /// <summary>
    /// An entry's index in Animals and a line's index in Lines together form its translation token.
    /// Reordering either array therefore changes which key a line uses.
    /// </summary>
    private sealed class AnimalReaction
    {
        public string[] Creatures;
        public string[] Dishes;
        public string[] Lines;
    }
    private static readonly AnimalReaction[] Animals =
    {
        new()
        {
            // These are compared against Utils.GetPrefabName of each creature, so they must be
            // exact prefab names.
            Creatures = new[] { "Boar", "Boar_piggy" },
            Dishes = new[] { "KM_Bacon", "KM_BaconAndEggs", "KM_BurdockHash",
                "KM_SaltPork", "KM_RotmosFlask", "KM_Julskinka", "BoarJerky" },
            Lines = new[] { "Oink?!", "...Uncle Sæhrímnir?", "*stares at your plate*" },
        },
        new()
        {
            Creatures = new[] { "Wolf", "Wolf_cub" },
            Dishes = new[] { "KM_WolfSausage", "KM_WolfSausageOnion",
                "KM_WolfRoastRowan", "KM_ThymeWolf", "KM_WolfLiverOnions",
                "CookedWolfMeat", "WolfMeatSkewer", "WolfJerky" },
            Lines = new[] { "*whimpers*", "*sniffs. Looks at you. Sniffs again.*", "Awoo...?" },
        },
        new()
        {
            Creatures = new[] { "Hen", "Chicken" },
            Dishes = new[] { "KM_MugwortChicken", "KM_SloeChicken",
                "CookedChickenMeat", "HoneyGlazedChicken" },
            Lines = new[] { "Bawk?!", "*counts the flock*", "*pretends to be a rock*" },
        },
    };

    /// <summary>
    /// Key forms the greeting token "km_egg_day_" + Key, and IsToday decides from a date whether
    /// the feast applies.
    /// </summary>
    private sealed class FeastDay
    {
        public string Key;
        public string GreetingEn;
        public string[] Dishes;
        public Func<DateTime, bool> IsToday;
    }
    /// <summary>
    /// Dates come from Today, which is the local clock unless replaced. The semla feast is Easter
    /// Sunday minus 47 days, which is always a Tuesday, since 47 = 6·7 + 5. Midsummer and the
    /// surströmming day are the single Friday or Thursday inside a seven-day window.
    /// </summary>
    private static readonly FeastDay[] FeastDays =
    {
        new()
        {
            Key = "waffle", GreetingEn = "Glad våffeldag! Waffles today, as custom demands.",
            Dishes = new[] { "KM_Waffles", "KM_WafflesCloudberry" },
            IsToday = d => d.Month == 3 && d.Day == 25,
        },
        new()
        {
            Key = "semla", GreetingEn = "Fettisdagen! Today even a king may have one more.",
            Dishes = new[] { Semla },
            IsToday = d => d.Date == Easter(d.Year).AddDays(-47),
        },
        new()
        {
            Key = "midsummer", GreetingEn = "Glad midsommar! Herring, strawberries and a song about small frogs.",
            Dishes = new[] { "KM_InlagdSill", "KM_SillSmorgas", "KM_Sillsallad", "KM_HoneyedStrawberries" },
            IsToday = d => d.Month == 6 && d.Day >= 19 && d.Day <= 25
                && d.DayOfWeek == DayOfWeek.Friday,
        },
        new()
        {
            Key = "surstromming", GreetingEn = "Surströmmingspremiär! Open it outdoors. Far outdoors.",
            Dishes = new[] { "KM_Surstromming" },
            IsToday = d => d.Month == 8 && d.Day >= 15 && d.Day <= 21
                && d.DayOfWeek == DayOfWeek.Thursday,
        },
        new()
        {
            Key = "bun", GreetingEn = "Kanelbullens dag! Cardamom is close enough.",
            Dishes = new[] { "KM_CardamomBun", "KM_YggBun" },
            IsToday = d => d.Month == 10 && d.Day == 4,
        },
        new()
        {
            Key = "lucia", GreetingEn = "Sankta Lucia! Saffron buns against the longest night.",
            Dishes = new[] { "KM_Lussekatt" },
            IsToday = d => d.Month == 12 && d.Day == 13,
        },
        new()
        {
            Key = "jul", GreetingEn = "God jul!",
            Dishes = new[] { "KM_Julgrot", "KM_Julskinka", "KM_Pepparkakor", "KM_MeadHildirGlogg" },
            IsToday = d => d.Month == 12 && d.Day == 24,
        },
    };

    /// <summary>
    /// Defines five buffs, the golden apple item and two trader requests. The buff ids match the
    /// constants above that AddEffect looks up.
    /// </summary>
    public static readonly ContentSet Set = new ContentSet
    {
        Name = "Ostereier",
        Buffs = new[]
        {
            Make.Buff(SkalBuff, "Skål!",
                "Mead tastes better shared. +10 % stamina regeneration.", 5f,
                "KM_VikingAle", null,
                se => se.m_staminaRegenMultiplier = 1.1f),
            Make.Buff(ThorBuff, "Thor's round",
                "Thunder rolls and Thor drinks with you. He would hate to see it spilled: resistant to lightning.",
                5f, "KM_VikingAle", null,
                se => se.m_mods.Add(Make.Resist(HitData.DamageType.Lightning, HitData.DamageModifier.Resistant))),
            Make.Buff(VickningBuff, "Vickning",
                "The meal after the feast, when the night is old. +10 % health and stamina regeneration.",
                10f, "KM_Janssons", null,
                se =>
                {
                    se.m_healthRegenMultiplier = 1.1f;
                    se.m_staminaRegenMultiplier = 1.1f;
                }),
            Make.Buff(FoodComaBuff, "Matkoma",
                "Fourteen semlor. King Adolf Fredrik managed no more either. −10 % movement speed.",
                0.5f, Semla, null,
                se => se.m_speedModifier = -0.1f),
            Make.Buff(FeastDayBuff, "Högtid",
                "The right treat on the right day. +10 % health and stamina regeneration.",
                20f, "KM_Lussekatt", null,
                se =>
                {
                    se.m_healthRegenMultiplier = 1.1f;
                    se.m_staminaRegenMultiplier = 1.1f;
                }),
        },
        Items = new[]
        {
            new ItemDef
            {
                Id = IdunsApple, CloneFrom = "Raspberry", NameEn = "Idun's apple",
                Weight = 0.3f, StackSize = 10, Value = 40,
                Model = Make.Model("crabapple", 1.6f,
                    ("skin", "E8B422"), ("stem", "6A4A1E"), ("leaf", "D8C25A")),
                DescEn = "A golden apple among the red ones. Idun grows these " +
                         "to keep the gods young – this one must have rolled off " +
                         "her cart. Eat it, or find out what Haldor pays for gold " +
                         "you can bite.",
                Food = Make.Food(50f, 50f, 4f, 40f, 0),
            },
        },
        Requests = new[]
        {
            new TraderRequestDef { Trader = "Haldor", Item = "KM_Fugu", Removes = false,
                DialogEn = "Fugu? I sell things, friend. I do not die for them. You first – I'll watch." },
            new TraderRequestDef { Trader = "BogWitch", Item = "KM_Surstromming",
                Removes = false, DialogEn = "Mmm. Now THAT is a ferment. Finally someone in this swamp with a nose for the good things." },
        },
    };

    /// <summary>
    /// Overwrites any existing entries with the same keys. The feast and animal keys built here
    /// must match the ones that FeastDayFor and AnimalsReact produce.
    /// </summary>
    public static void AddTranslations(Dictionary<string, string> english)
    {
        english["km_egg_skal"] = "Skål!";
        english["km_egg_thor"] = "Thunder rolls. Somewhere above, Thor raises his horn to yours.";
        english["km_egg_vickning"] = "Vickning! Nothing tastes like a hot dish after midnight.";
        english["km_egg_semla"] = "That was your fourteenth semla. King Adolf Fredrik sends his regards.";
        foreach (FeastDay day in FeastDays)
            english["km_egg_day_" + day.Key] = day.GreetingEn;
        for (int animal = 0; animal < Animals.Length; animal++)
            for (int line = 0; line < Animals[animal].Lines.Length; line++)
                english[AnimalToken(animal, line)] = Animals[animal].Lines[line];
    }

    private static string AnimalToken(int animal, int line) => $"km_egg_animal_{animal}_{line}";

    /// <summary>
    /// Runs only for the local player and needs a drop prefab, because every rule keys on its name.
    /// The rules are not exclusive: KM_SillSmorgas eaten at midnight on Midsummer grants both
    /// Vickning and the feast buff.
    /// </summary>
    public static void AfterConsume(Player player, ItemDrop.ItemData item)
    {
        if (!player || player != Player.m_localPlayer || item?.m_shared == null || !item.m_dropPrefab)
            return;
        string id = item.m_dropPrefab.name;

        // The toast only starts the waiting. The buff comes later, from TryToast, once a partner
        // is found.
        if (IsDrink(item, id))
            StartToast(player);

        if (Ales.Contains(id) && IsThunder())
        {
            AddEffect(player, ThorBuff);
            player.Message(MessageHud.MessageType.Center, "$km_egg_thor");
        }

        // Skipped without an EnvMan instance, since the day fraction cannot be read.
        if (MidnightDishes.Contains(id) && EnvMan.instance && IsMidnight(EnvMan.instance.GetDayFraction()))
        {
            AddEffect(player, VickningBuff);
            player.Message(MessageHud.MessageType.Center, "$km_egg_vickning");
        }

        // Because of &&, CountSemla only runs, and so only increments the stored count, when the
        // item really is a semla.
        if (id == Semla && CountSemla(player) % KingsSemlor == 0)
        {
            AddEffect(player, FoodComaBuff);
            player.Message(MessageHud.MessageType.Center, "$km_egg_semla");
        }

        // Today is a replaceable delegate, so feast days can be tested without changing the clock.
        string feast = FeastDayFor(id, Today());
        if (feast != null)
        {
            // When the item has icons, the applied effect's icon is swapped for the consumed
            // dish's icon.
            StatusEffect effect = AddEffect(player, FeastDayBuff);
            if (effect && item.m_shared.m_icons != null && item.m_shared.m_icons.Length > 0)
                effect.m_icon = item.GetIcon();
            player.Message(MessageHud.MessageType.Center, "$" + feast);
        }

        AnimalsReact(player, id);
    }

    /// <summary>
    /// Returns null when the content loader has no effect with this id, so callers must check the
    /// result.
    /// </summary>
    private static StatusEffect AddEffect(Player player, string id)
    {
        SE_Stats effect = ContentLoader.GetStatusEffect(id);
        return effect ? player.GetSEMan().AddStatusEffect(effect, true) : null;
    }

    /// <summary>
    /// Counts the game's drink flag, BarleyWine, and any name starting with "Mead", except names
    /// starting with "MeadBase". So "MeadTasty" counts and "MeadBaseTasty" does not.
    /// </summary>
    private static bool IsDrink(ItemDrop.ItemData item, string id) =>
        item.m_shared.m_isDrink || id == "BarleyWine"
        || (id.StartsWith("Mead", StringComparison.Ordinal) && !id.StartsWith("MeadBase", StringComparison.Ordinal));

    /// <summary>
    /// Only the owner of the player's ZDO writes the stamp. Network time in milliseconds lets other
    /// peers compare stamps. The coroutine runs on the player, so it stops with the player object.
    /// </summary>
    private static void StartToast(Player player)
    {
        ZNetView nview = player.m_nview;
        ZDO zdo = nview && nview.IsValid() && nview.IsOwner() ? nview.GetZDO() : null;
        if (zdo == null || !ZNet.instance)
            return;
        long stamp = (long)(ZNet.instance.GetTimeSeconds() * 1000d);
        zdo.Set(SkalStamp, stamp);
        player.StartCoroutine(WaitForToast(player, stamp));
    }

    /// <summary>
    /// Polls every half second until TryToast asks to stop, the window of SkalSeconds + SkalGrace
    /// ends, or the player is gone.
    /// </summary>
    private static IEnumerator WaitForToast(Player player, long stamp)
    {
        float until = Time.time + SkalSeconds + SkalGrace;
        while (player && Time.time < until)
        {
            // A true result ends polling, either after a toast or after an error. False means keep
            // waiting.
            if (TryToast(player, stamp, out bool toasted))
            {
                if (toasted)
                {
                    yield return new WaitForSeconds(ToastDelay);
                    // The emote is skipped if the player is already in one after the delay.
                    if (player && !player.InEmote())
                        player.StartEmote(ToastEmote, true);
                }
                yield break;
            }
            yield return new WaitForSeconds(0.5f);
        }
    }

    /// <summary>
    /// Only the first qualifying partner is toasted. An exception is logged and reported as true,
    /// so the coroutine stops instead of logging every half second.
    /// </summary>
    private static bool TryToast(Player player, long stamp, out bool toasted)
    {
        toasted = false;
        try
        {
            Vector3 position = player.transform.position;
            if (!NearFire(position))
                return false;
            // Drinkers is a replaceable delegate, so a test can supply partners without a second
            // player.
            foreach (var (otherPos, otherStamp, partner) in Drinkers(player))
            {
                if (!IsToast(position, stamp, otherPos, otherStamp))
                    continue;
                Toast(player, partner);
                toasted = true;
                return true;
            }
            return false;
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogWarning($"Skål: {e.Message}");
            return true;
        }
    }

    /// <summary>
    /// Lazily yields every other player with a valid ZDO, including those whose stamp is still 0.
    /// IsToast filters those out.
    /// </summary>
    private static IEnumerable<(Vector3 pos, long stamp, GameObject go)> NearbyDrinkers(Player me)
    {
        foreach (Player other in Player.GetAllPlayers())
        {
            ZNetView nview = other && other != me ? other.m_nview : null;
            ZDO zdo = nview && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo != null)
                yield return (other.transform.position, zdo.GetLong(SkalStamp, 0L), other.gameObject);
        }
    }

    /// <summary>
    /// A stamp of 0 means the other player has not drunk. For example, stamps of 100000 and 105500
    /// differ by 5500 ≤ 6000, which is a toast if the two are within 10 m, while 106500 would be
    /// too late. Each client runs this for itself, so each player grants only their own buff.
    /// </summary>
    internal static bool IsToast(Vector3 me, long myStamp, Vector3 other, long otherStamp) =>
        otherStamp != 0L
        && Math.Abs(otherStamp - myStamp) <= (long)(SkalSeconds * 1000)
        && Vector3.Distance(me, other) <= SkalRange;

    internal static bool NearFire(Vector3 position) =>
        EffectArea.IsPointInsideArea(position, EffectArea.Type.Heat, SkalFireRange);

    /// <summary>
    /// The buff and message go to the local player only. The bubbles appear over both players, at a
    /// height of 2.1.
    /// </summary>
    private static void Toast(Player player, GameObject partner)
    {
        AddEffect(player, SkalBuff);
        player.Message(MessageHud.MessageType.Center, "$km_egg_skal");
        Bubble(player.gameObject, "$km_egg_skal", 2.1f);
        if (partner)
            Bubble(partner, "$km_egg_skal", 2.1f);
    }

    /// <summary>
    /// Does nothing without a live target, Chat and Hud.
    /// </summary>
    private static void Bubble(GameObject over, string text, float height)
    {
        if (!over || !Chat.instance || !Hud.instance)
            return;
        Chat.instance.SetNpcText(over, Vector3.up * height, 25f, 5f, string.Empty, text, false);
    }

    /// <summary>
    /// Matches any environment whose name contains "thunder", ignoring case.
    /// </summary>
    private static bool IsThunder()
    {
        EnvSetup env = EnvMan.instance ? EnvMan.instance.GetCurrentEnvironment() : null;
        return env?.m_name != null
            && env.m_name.IndexOf("thunder", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Day fraction 0 is midnight, so a window of 0.08 on each side covers roughly 10:05 pm to
    /// 1:55 am of game time. The window wraps past the day boundary, which is why the two
    /// conditions are joined with OR.
    /// </summary>
    internal static bool IsMidnight(float dayFraction) => dayFraction >= 0.92f || dayFraction <= 0.08f;

    /// <summary>
    /// A missing or unparsable value counts as 0. The count is incremented and written back before
    /// returning, so the first semla returns 1.
    /// </summary>
    private static int CountSemla(Player player)
    {
        Dictionary<string, string> data = player.m_customData;
        int count = data.TryGetValue(SemlaKey, out string stored)
            && int.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
            ? parsed : 0;
        count++;
        data[SemlaKey] = count.ToString(CultureInfo.InvariantCulture);
        return count;
    }

    /// <summary>
    /// Returns the token of the first feast, in array order, that lists the item and matches the
    /// date, without the "$" that the caller adds.
    /// </summary>
    internal static string FeastDayFor(string item, DateTime date)
    {
        foreach (FeastDay day in FeastDays)
        {
            if (day.Dishes.Contains(item) && day.IsToday(date))
                return "km_egg_day_" + day.Key;
        }
        return null;
    }

    /// <summary>
    /// Computes the Gregorian Easter Sunday with integer arithmetic only; every division truncates,
    /// so all intermediate values must stay int. Example: for 2024 golden = 10, century = 20, epact
    /// = 4, weekday = 5 and correction = 0, which gives month 3 and day 31, so 31 March 2024.
    /// </summary>
    internal static DateTime Easter(int year)
    {
        int golden = year % 19;
        int century = year / 100;
        int yearInCentury = year % 100;
        int skippedLeaps = century / 4;
        int centuryRest = century % 4;
        int moonCorrection = (century + 8) / 25;
        int moonShift = (century - moonCorrection + 1) / 3;
        int epact = (19 * golden + century - skippedLeaps - moonShift + 15) % 30;
        int leapQuarters = yearInCentury / 4;
        int yearRest = yearInCentury % 4;
        int weekday = (32 + 2 * centuryRest + 2 * leapQuarters - epact - yearRest) % 7;
        int correction = (golden + 11 * epact + 22 * weekday) / 451;
        int month = (epact + weekday - 7 * correction + 114) / 31;
        int day = (epact + weekday - 7 * correction + 114) % 31 + 1;
        return new DateTime(year, month, day);
    }

    /// <summary>
    /// For each reaction that lists the dish, picks tamed creatures within AnimalRange whose prefab
    /// name matches. Each one gets a random line, up to AnimalBubbles per reaction.
    /// </summary>
    private static void AnimalsReact(Player player, string dish)
    {
        for (int animal = 0; animal < Animals.Length; animal++)
        {
            AnimalReaction reaction = Animals[animal];
            if (!reaction.Dishes.Contains(dish))
                continue;
            Vector3 position = player.transform.position;
            int bubbles = 0;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (!character || !character.IsTamed()
                    || Vector3.Distance(character.transform.position, position) > AnimalRange
                    || !reaction.Creatures.Contains(Utils.GetPrefabName(character.gameObject)))
                    continue;
                // The integer Random.Range excludes its upper bound, so the line index is always
                // between 0 and Lines.Length - 1.
                int line = UnityEngine.Random.Range(0, reaction.Lines.Length);
                Bubble(character.gameObject, "$" + AnimalToken(animal, line), 1.2f);
                if (++bubbles >= AnimalBubbles)
                    break;
            }
        }
    }
}

/// <summary>
/// Postfix on Player.ConsumeItem. It does nothing when the consume failed, and logs any exception
/// so that an easter egg error does not spread into consuming the item.
/// </summary>
[HarmonyPatch]
internal static class EasterEggPatches
{
    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem)), HarmonyPostfix]
    private static void AfterConsume(Player __instance, ItemDrop.ItemData item, bool __result)
    {
        if (!__result) return;
        try { EasterEggs.AfterConsume(__instance, item); }
        catch (Exception e) { Jotunn.Logger.LogWarning($"Ostereier: {e.Message}"); }
    }
}

/*
 * Defines the game's seven hidden items and the hooks that hand them out, built with Jotunn from
 * existing game prefabs. Register clones and tunes four items and trims three that are defined by
 * the content set, with each step guarded so that one failure skips only that item. The public
 * methods are called from outside: Morning trades porridge for the tomte cap, Practised counts
 * cooking and riding toward the ladle and girth in the player's custom data, Cook rewrites drop
 * lists after a ladle hit, StockChest and ReturnArrow serve the bow, and CheckIdeas with
 * AddKnownIdeas unlock two disabled forge recipes. Unique keys on the player record each reward so
 * it is given once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Elvatec.Content.Biomes;
using UnityEngine;

namespace Elvatec.Content;

/// <summary>
/// Hidden things. Nobody tells you they exist.
/// </summary>
internal static class Mysteries
{
  public const string Cap = "KM_TomteCap";
  public const string CapBuff = "KM_SE_TomteThanks";

  public const string Ladle = "KM_CooksLadle";

  public const string GusirBow = "KM_GusirsBow";

  public const string SunShield = "KM_Svalinn";
  public const string SunBuff = "KM_SE_SvalinnShade";

  public const string Girth = "KM_SleipnirsGirth";
  public const string GirthBuff = "KM_SE_EightLegs";

  public const string Cloak = "KM_RatatoskCoat";
  public const string CloakBuff = "KM_SE_SquirrelLeap";

  public const string Fetter = "KM_Gleipnir";
  public const string FetterEffect = "KM_SE_Fettered";

  /// <summary>Dishes the tomte comes for.</summary>
  public static readonly HashSet<string> Porridge = new HashSet<string>
  {
    "KM_GoosefootGruel", "KM_Julgrot", "KM_MossPorridge", "KM_PlumPorridge",
    "KM_NorthPorridge", "YggdrasilPorridge"
  };

  /// <summary>Cooking practice at a cauldron before the ladle turns up.</summary>
  public const int LadleStirs = 120;

  /// <summary>
  /// Becomes the ladle's only damage: AddLadle replaces the club's whole damage set with blunt at
  /// this value.
  /// </summary>
  public const float LadleDamage = 30f;

  /// <summary>
  /// StockChest adds the bow only when the caller's roll is below this; for a roll uniform in [0,1)
  /// that is one troll cave chest in five.
  /// </summary>
  public const float GusirChance = 0.2f;

  /// <summary>
  /// In the troll cave chest.
  /// </summary>
  public const string GusirChest = "TreasureChest_trollcave";

  /// <summary>A little softer than a finewood bow – in exchange, arrows find their way back.</summary>
  public const float ArrowReturn = 0.4f;
  /// <summary>
  /// ArrowReturn is compared the same way in ReturnArrow, so a roll of 0.39 returns an arrow and
  /// 0.4 does not; GusirPierce replaces all of the bow's damage.
  /// </summary>
  public const float GusirPierce = 28f;

  /// <summary>
  /// Block power for Svalinn, written over the silver shield template's value.
  /// </summary>
  public const float SunBlock = 48f;

  /// <summary>
  /// Practised adds one per Ride call, so the goal is 300 calls, not a measured time.
  /// </summary>
  public const int GallopSeconds = 300;
  /// <summary>
  /// Used as m_speedModifier of the girth buff; 0.08 is what the texts show as 8 %.
  /// </summary>
  public const float GirthSpeed = 0.08f;

  /// <summary>
  /// Each shoot name becomes one MineDropDef in Set, each with a 4 % chance of dropping the cloak.
  /// </summary>
  public static readonly string[] CloakTrees = { "YggaShoot1", "YggaShoot2", "YggaShoot3" };
  public const float CloakChance = 0.04f;
  /// <summary>
  /// Fills only the vertical part of the jump modifier; the same buff also sets jump stamina use to
  /// -0.5.
  /// </summary>
  public const float CloakJump = 0.25f;

  /// <summary>
  /// Speed modifier and lifetime of the fettered status built in AddFetter; FetterPierce is the
  /// spear's only damage.
  /// </summary>
  public const float FetterSlow = -0.7f;
  public const float FetterSeconds = 8f;
  public const float FetterPierce = 15f;

  /// <summary>
  /// The Key strings are unique keys marking a reward as given; the Count strings hold a running
  /// total in m_customData as invariant-culture integers, removed once the reward is delivered.
  /// </summary>
  public const string LadleKey = "km_myst_2";
  public const string LadleCount = "km_myst_2n";
  public const string GirthKey = "km_myst_5";
  public const string GirthCount = "km_myst_5n";

  /// <summary>
  /// A recipe that stays hidden until the player carries every Held item at the same time; Key
  /// marks it as learned and Number matches the item's entry in All.
  /// </summary>
  internal sealed class Idea
  {
    public int Number;
    public string Item;
    public string Key;
    public string[] Held;              // carried at once
    public string Station;
    public int StationLevel;
    /// <summary>
    /// Each tuple is (item, amount, amount per level), passed as is to RequirementConfig by Recipe.
    /// </summary>
    public (string, int, int)[] Cost;  // recipe
  }

  public static readonly Idea[] Ideas =
  {
    new Idea
    {
      // Svalinn needs a level 2 forge and its materials rise per upgrade level; Gleipnir needs
      // level 1 and has no per-level amounts.
      Number = 4, Item = SunShield, Key = "km_myst_4",
      Station = CraftingStations.Forge, StationLevel = 2,
      Held = new[] { "KM_RowanWood", "Silver", "SurtlingCore", "FreezeGland" },
      Cost = new[]
      {
        ("KM_RowanWood", 10, 5), ("Silver", 6, 3), ("SurtlingCore", 2, 1), ("FreezeGland", 2, 1)
      }
    },
    new Idea
    {
      Number = 7, Item = Fetter, Key = "km_myst_7",
      Station = CraftingStations.Forge, StationLevel = 1,
      Held = new[]
      {
        "WolfClaw", "LinenThread", "Obsidian", "BjornPaw", "KM_SerpentRoe", "Feathers"
      },
      Cost = new[]
      {
        ("WolfClaw", 2, 0), ("LinenThread", 10, 0), ("Obsidian", 5, 0), ("BjornPaw", 1, 0),
        ("KM_SerpentRoe", 2, 0), ("Feathers", 6, 0)
      }
    }
  };

  /// <summary>
  /// The buffs here are the equip effects that the wears and AddSunShield look up by id; the cap's
  /// buff has an empty setup and gets ComfortBonus 1 through With.
  /// </summary>
  public static readonly ContentSet Set = new ContentSet
  {
    Name = "Mysteries",
    Hidden = true,

    Buffs = new[]
    {
      With(Make.Buff(CapBuff, "Hustomtens tack", "Someone remembered the house spirit. Comfort +1.", 0f, null, null,
        se => { }), buff => buff.ComfortBonus = 1),
      Make.Buff(SunBuff, "Svalinn's shade", "It stands between you and the fire. Resistant to fire.", 0f, null, null,
        se => se.m_mods.Add(Make.Resist(HitData.DamageType.Fire, HitData.DamageModifier.Resistant))),
      Make.Buff(GirthBuff, "Eightfold stride", "You move 8 % faster – one for each leg.", 0f, null, null,
        se => se.m_speedModifier = GirthSpeed),
      Make.Buff(CloakBuff, "Squirrel's leap", "You jump a quarter higher, and jumping costs half the stamina.", 0f, null, null,
        se => { se.m_jumpModifier = new Vector3(0f, CloakJump, 0f); se.m_jumpStaminaUseModifier = -0.5f; })
    },

    Wears = new[]
    {
      new WearDef
      {
        // Wears are cloned from game gear and carry their buff by id; Register later trims them
        // with Trim.
        Id = Cap, CloneFrom = "HelmetYule", NameEn = "Tomteluva", EquipBuff = CapBuff,
        DescEn = "The red cap of a hustomte, left in thanks for a bowl of porridge. A house where someone remembers the tomte is a good house: while you wear it, comfort +1. The animals in the byre seem oddly well brushed."
      },
      new WearDef
      {
        Id = Girth, CloneFrom = "BeltStrength", Tint = new Color(0.72f, 0.8f, 0.95f),
        NameEn = "Sleipnir's girth", EquipBuff = GirthBuff,
        DescEn = "A saddle strap far too long for any steed with only four legs. Whoever rides hard enough finds it one day in the grass, as if it had dropped from the sky. Buckled around your own waist it makes you 8 % faster – one for each leg."
      },
      new WearDef
      {
        Id = Cloak, CloneFrom = "CapeDeerHide", Tint = new Color(0.95f, 0.45f, 0.25f),
        NameEn = "Ratatoskr's winter coat", EquipBuff = CloakBuff,
        DescEn = "The squirrel Ratatoskr runs up and down the World Tree, carrying insults between the eagle and the serpent. Once a year he sheds his coat, and now and then it falls out of a Yggdrasil shoot. Wear it and you jump a quarter higher for half the effort. Gossip not included."
      }
    },

    MineDrops = CloakTrees.Select(t => new MineDropDef { Source = t, Item = Cloak, Chance = CloakChance }).ToArray()
  };

  /// <summary>
  /// AddTranslations reads DescEn with every NamesEn key, so an entry added here needs a matching
  /// description or the lookup throws.
  /// </summary>
  private static readonly Dictionary<string, string> NamesEn = new Dictionary<string, string>
  {
    { Ladle, "Andhrímnir's ladle" },
    { GusirBow, "Gusisnaut" },
    { SunShield, "Svalinn" },
    { Fetter, "Gleipnir" }
  };

  private static readonly Dictionary<string, string> DescEn = new Dictionary<string, string>
  {
    { Ladle,
      "The ladle of Andhrímnir, cook of the gods, who boils the boar Sæhrímnir every evening so that it may be eaten again tomorrow. It turns up only in the pot of a cook who has stood at the fire long enough. Whatever you strike down with it is done to a turn: its meat falls already cooked. It never wears out. As a weapon it is, frankly, a ladle."
    },

    { GusirBow,
      "The bow of Gusir, king of the Finns. His three arrows always flew home to the string, and the bow has not forgotten the trick: two arrows in five find their way back to your quiver. It hits a little softer than a finewood bow, and it never wears out." },

    { SunShield,
      "Svalinn stands before the sun; mountain and sea would burn if it fell. This is not that shield – but rowan, silver, a spark of Surt and a drake's cold breath make a fair likeness. It stops less than a silver shield, and fire troubles its bearer only half as much." },

    { Fetter,
      "The fetter that holds the wolf Fenrir. The dwarves made it of six things: the footfall of a cat, the beard of a woman, the roots of a mountain, the sinews of a bear, the breath of a fish and the spittle of a bird – which is why none of those can be found any more, and you made do. Throw it: whatever it strikes can barely move for eight heartbeats. The lords of the land shrug it off." }
  };

  /// <summary>
  /// Number and id of each mystery; the numbers match the km_myst_N keys used for the cap message
  /// (1), the ladle (2), the girth (5) and the two ideas (4, 7).
  /// </summary>
  public static readonly (int, string)[] All =
  {
    (1, Cap), (2, Ladle), (3, GusirBow), (4, SunShield), (5, Girth), (6, Cloak), (7, Fetter)
  };

  /// <summary>
  /// Built anew on each access and may repeat entries, since buff ids and names come from Set next
  /// to the item ids.
  /// </summary>
  public static IEnumerable<string> SecretWords =>
    All.Select(a => a.Item2)
      .Concat(NamesEn.Values)
      .Concat(Set.Wears.Select(w => w.NameEn))
      .Concat(Set.Buffs.Select(b => b.NameEn))
      .Concat(Set.Buffs.Select(b => b.Id))
      .Concat(new[] { FetterEffect, "Fettered" });

  /// <summary>
  /// Applies a change to a BuffDef and returns the same object, so it can sit inside the Buffs
  /// array initializer.
  /// </summary>
  private static BuffDef With(BuffDef buff, Action<BuffDef> change) { change(buff); return buff; }

  /// <summary>Only the first failure is logged.</summary>
  private static bool errorLogged;
  /// <summary>
  /// The flag is static and never reset, so after the first warning every later call returns at
  /// once, whatever the location.
  /// </summary>
  public static void Report(string where, Exception e)
  {
    if (errorLogged) return;
    errorLogged = true;
    Jotunn.Logger.LogWarning($"Verborgenes ({where}): {e}");
  }

  /// <summary>
  /// Entries are written with the indexer, so existing keys in the dictionary are overwritten
  /// rather than rejected.
  /// </summary>
  public static void AddTranslations(Dictionary<string, string> english)
  {
    foreach (KeyValuePair<string, string> item in NamesEn)
    {
      // The same token Clone puts behind "$" for the item name, and with "_desc" for its
      // description.
      string token = ContentLoader.Token(item.Key);

      english[token] = item.Value;
      english[token + "_desc"] = DescEn[item.Key];
    }

    // These tokens match the m_name and m_tooltip that AddFetter sets on the fettered status.
    english[ContentLoader.Token(FetterEffect)] = "Fettered";
    english[ContentLoader.Token(FetterEffect) + "_tooltip"] = "Bound hand and foot. Can barely move.";
    // The message keys are used with a "$" prefix by TomteVisit, Practised and CheckIdeas.
    english["km_myst_1_msg"] = "Someone was here in the night. The bowl is licked clean.";
    english["km_myst_2_msg"] = "Something clinks against the bottom of the pot.";
    english["km_myst_5_msg"] = "Something long and silver lies in the grass, as if dropped from the sky.";
    english["km_myst_idea"] = "An odd thought will not leave you. The forge might make something of what you carry.";
  }

  /// <summary>
  /// Trim works on items fetched through ContentLoader.GetItem, so the three wears must exist by
  /// the time this runs; if one is missing, Trim returns without any change.
  /// </summary>
  public static void Register()
  {
    Guard(Ladle, AddLadle);
    Guard(GusirBow, AddGusirBow);
    Guard(SunShield, AddSunShield);
    Guard(Fetter, AddFetter);

    // Cap and cloak get armor 1 and the girth weight 1, on top of the shared trimming.
    Guard(Cap, () => Trim(Cap, shared => shared.m_armor = 1f));
    Guard(Girth, () => Trim(Girth, shared => shared.m_weight = 1f));
    Guard(Cloak, () => Trim(Cloak, shared => shared.m_armor = 1f));
  }

  /// <summary>One failure costs the one item, never the mod.</summary>
  private static void Guard(string id, Action add)
  {
    // Any exception from the builder is logged with the item id and swallowed, so Register goes on
    // with the next item.
    try { add(); }
    catch (Exception e) { Jotunn.Logger.LogError($"Verborgenes {id}: {e}"); }
  }

  private static void Trim(string id, Action<ItemDrop.ItemData.SharedData> change)
  {
    // Only a missing item is tolerated here; an item without ItemDrop would throw, and Guard would
    // catch it.
    ItemDrop.ItemData.SharedData shared = ContentLoader.GetItem(id)?.ItemDrop.m_itemData.m_shared;
    if (shared == null) return;
    // Quality is held at 1, and when an equip effect exists it takes the item's first icon so the
    // buff and the item look alike.
    shared.m_maxQuality = 1;
    change(shared);
    if (shared.m_equipStatusEffect && shared.m_icons.Length > 0)
      shared.m_equipStatusEffect.m_icon = shared.m_icons[0];
  }

  private static CustomItem Clone(string id, string template, ItemConfig config = null)
  {
    // The given config is changed in place; name and description become tokens that
    // AddTranslations fills.
    string token = ContentLoader.Token(id);
    config = config ?? new ItemConfig();
    config.Name = "$" + token;
    config.Description = "$" + token + "_desc";

    CustomItem item = new CustomItem(id, template, config);

    // When the template prefab is not found the item is dropped with an error; every caller checks
    // for null.
    if (!item.ItemPrefab)
    {
      Jotunn.Logger.LogError($"Verborgenes {id}: Vorlage {template} fehlt");
      return null;
    }

    return item;
  }

  private static void Finish(CustomItem item, Color? tint, StatusEffect equip = null)
  {
    ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;

    // Tinting is optional; then a fresh icon is rendered, and if rendering fails the template's
    // icons stay.
    if (tint.HasValue) Visuals.Apply(item.ItemPrefab, tint);

    Sprite icon = Visuals.RenderIcon(item.ItemPrefab);
    if (icon)
    {
      // The rendered icon replaces the whole icon list, and variants are set to 0 to match the
      // single sprite.
      shared.m_icons = new[] { icon };
      shared.m_variants = 0;
      if (equip) equip.m_icon = icon;
    }

    // Registration comes last, so every change above is already on the prefab that ItemManager
    // receives.
    ItemManager.Instance.AddItem(item);
  }

  /// <summary>A unique, never-degrading item.</summary>
  private static void Unique(ItemDrop.ItemData.SharedData shared)
  {
    // Durability is turned off, quality held at 1 and per-level damage cleared, so upgrades could
    // add nothing.
    shared.m_useDurability = false;
    shared.m_maxQuality = 1;
    shared.m_damagesPerLevel = new HitData.DamageTypes();
  }

  private static void AddLadle()
  {
    CustomItem item = Clone(Ladle, "Club");
    if (item == null) return;

    ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
    Unique(shared);
    shared.m_damages = new HitData.DamageTypes { m_blunt = LadleDamage };
    shared.m_weight = 1f;

    // The new model hangs on the "attach" child when one exists, otherwise on the prefab root.
    Transform hand = item.ItemPrefab.transform.Find("attach") ?? item.ItemPrefab.transform;
    Models.RemoveOriginal(item.ItemPrefab);

    // The rod is only built if the bowl attached, because of the short-circuit; if either step
    // fails the item is logged and never registered.
    if (Models.Attach(hand, Make.Model("kuksa", 1.3f, ("wood", "8A6A3E"), ("liquid", "C9A24B")),
          new Vector3(0f, 0f, 0.62f), Quaternion.identity) &&
        OrchardBuild.Rod(hand,
          new Color(0.75f, 0.6f, 0.42f), new Vector3(0f, 0f, 0.26f), Vector3.forward, Vector3.up, 0.72f, 0.035f))
      Finish(item, null);
    else
      Jotunn.Logger.LogError("Verborgenes KM_CooksLadle: Modell unvollständig");
  }

  private static void AddGusirBow()
  {
    CustomItem item = Clone(GusirBow, "BowFineWood");
    if (item == null) return;

    // The bow gets pierce damage only and a draw stamina drain of 5; no recipe is given here.
    ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
    Unique(shared);
    shared.m_damages = new HitData.DamageTypes { m_pierce = GusirPierce };
    shared.m_attack.m_drawStaminaDrain = 5f;
    Finish(item, new Color(0.82f, 0.92f, 1f));
  }

  private static ItemConfig Recipe(Idea idea)
  {
    // The recipe starts disabled, so it is left out of normal recipe lists; AddKnownIdeas adds it
    // back for players who have learned the idea.
    ItemConfig config = new ItemConfig
    {
      CraftingStation = idea.Station,
      MinStationLevel = idea.StationLevel,
      Enabled = false
    };

    // For ("KM_RowanWood", 10, 5) the recipe asks for 10 at first craft and 5 more per upgrade
    // level; the true flag marks the materials as recoverable.
    foreach ((string item, int amount, int per) in idea.Cost)
      config.AddRequirement(new RequirementConfig(item, amount, per, true));

    return config;
  }

  private static void AddSunShield()
  {
    // Not made Unique, so the shield keeps its template's durability and upgrade behaviour apart
    // from the new block power.
    CustomItem item = Clone(SunShield, "ShieldSilver", Recipe(Ideas.First(i => i.Item == SunShield)));
    if (item == null) return;

    ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
    shared.m_blockPower = SunBlock;
    // The buff comes from Set; passing it to Finish gives it the rendered icon.
    SE_Stats equip = ContentLoader.GetStatusEffect(SunBuff);
    shared.m_equipStatusEffect = equip;
    Finish(item, new Color(1f, 0.8f, 0.32f), equip);
  }

  private static void AddFetter()
  {
    // The status is built and registered before the spear, so it exists even when the spear
    // template is missing.
    SE_Fetter status = ScriptableObject.CreateInstance<SE_Fetter>();
    status.name = FetterEffect;
    status.m_name = "$" + ContentLoader.Token(FetterEffect);
    status.m_tooltip = "$" + ContentLoader.Token(FetterEffect) + "_tooltip";
    status.m_ttl = FetterSeconds;
    status.m_speedModifier = FetterSlow;

    ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(status, fixReference: false));

    CustomItem item = Clone(Fetter, "SpearChitin", Recipe(Ideas.First(i => i.Item == Fetter)));
    if (item == null) return;

    ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
    shared.m_damages = new HitData.DamageTypes { m_pierce = FetterPierce };
    // Chance 1 means every hit that lands applies the status; durability is capped at 100.
    shared.m_attackStatusEffect = status;
    shared.m_attackStatusEffectChance = 1f;
    shared.m_maxDurability = 100f;
    Finish(item, new Color(0.7f, 0.85f, 1f));

    // The status effect borrows the item's icon: the status is made before the item exists.
    Sprite[] icons = item.ItemDrop.m_itemData.m_shared.m_icons;
    // Read after Finish, so this is the rendered icon, or the template's first icon if rendering
    // failed.
    status.m_icon = icons.Length > 0 ? icons[0] : null;
  }

  // --- the tomte's porridge -------------------------------------------------------

  /// <summary>Under a roof and inside a player base.</summary>
  public static bool TomteLikes(Vector3 point)
  {
    // The roof test starts 0.3 above the item so the item itself sits below it; the base check
    // uses a radius of 1.
    return Cover.IsUnderRoof(point + Vector3.up * 0.3f)
      && EffectArea.IsPointInsideArea(point, EffectArea.Type.PlayerBase, 1f);
  }

  /// <summary>Every bowl of porridge the tomte likes gets a visit.</summary>
  public static int Morning()
  {
    // Iterates over a copy because TomteVisit may destroy instances while the loop runs; only the
    // owner of each item acts, so one client handles each bowl.
    int came = 0;

    foreach (ItemDrop item in ItemDrop.s_instances.ToList())
    {
      ZNetView view = item ? item.m_nview : null;
      if (!view || !view.IsValid() || !view.IsOwner()) continue;
      if (!Porridge.Contains(Utils.GetPrefabName(item.gameObject))) continue;
      if (!TomteLikes(item.transform.position)) continue;
      if (TomteVisit(item)) came++;
    }

    return came;
  }

  /// <summary>Eats one portion and leaves the cap in its place.</summary>
  public static bool TomteVisit(ItemDrop porridge)
  {
    // Without ObjectDB, the cap prefab or ZNetScene the visit is skipped and nothing is eaten.
    GameObject cap = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Cap) : null;
    if (!porridge || !cap || !ZNetScene.instance) return false;

    Vector3 on = porridge.transform.position;

    // A stack of 3 becomes 2; a single portion is destroyed through ZNetScene so the removal is
    // networked.
    if (porridge.m_itemData.m_stack > 1) porridge.SetStack(porridge.m_itemData.m_stack - 1);
    else ZNetScene.instance.Destroy(porridge.gameObject);

    // The cap appears 0.4 above where the porridge lay, turned to a random heading, and
    // OnCreateNew sets up its item data.
    GameObject dropped = UnityEngine.Object.Instantiate(cap, on + Vector3.up * 0.4f,
      Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
    ItemDrop.OnCreateNew(dropped, false);

    // The message reaches everyone within 30 units.
    Player.MessageAllInRange(on, 30f, MessageHud.MessageType.Center,
      "$km_myst_1_msg");
    return true;
  }

  // --- counters -------------------------------------------------------------------

  public static int Counter(Player player, string key)
  {
    string value;
    int count;

    // A missing player, a missing key or an unparsable value all count as 0.
    return player && player.m_customData.TryGetValue(key, out value) &&
      int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) ? count : 0;
  }

  /// <summary>Counts practice and, once a full run is in, hands out the reward.</summary>
  public static bool Practised(Player player, Skills.SkillType skill, float amount)
  {
    // Only the local player's own practice is counted.
    if (!player || player != Player.m_localPlayer) return false;

    switch (skill)
    {
      case Skills.SkillType.Cooking:          // a stir, or the fraction of one
        // Amounts below 0.5 count nothing, 0.5 to 1.49 count one stir and 2.6 counts three; AtPot
        // is passed as the deliver flag, so stirs are counted anywhere but the ladle is only
        // handed out at a cauldron.
        int count = amount < 0.5f ? 0 : Mathf.Max(1, Mathf.RoundToInt(amount));
        return count > 0 && Tally(player, LadleCount, LadleKey, count, LadleStirs, Ladle,
          "$km_myst_2_msg", AtPot(player));

      case Skills.SkillType.Ride:
        // Each Ride call adds one toward 300, and delivery is not tied to a place.
        return Tally(player, GirthCount, GirthKey, 1, GallopSeconds, Girth, "$km_myst_5_msg");
    }

    return false;
  }

  private static bool AtPot(Player player)
  {
    CraftingStation station = player.GetCurrentCraftingStation();
    return station && Make.IsCauldron(Utils.GetPrefabName(station.gameObject));
  }

  /// <summary>Kept in the player's custom data, capped at the goal.</summary>
  private static bool Tally(Player player, string counter, string key, int add, int goal,
    string reward, string message, bool deliver = true)
  {
    // Once the key is set the tally stops for good.
    if (player.HaveUniqueKey(key)) return false;

    // The total is capped at the goal: 118 plus 3 stores 120, not 121.
    int next = Mathf.Min(Counter(player, counter) + add, goal);

    // Below the goal, away from the pot, or with Give failing, the capped total is saved and the
    // reward is tried again on the next call.
    if (next < goal || !deliver || !Give(player, reward))
    {
      player.m_customData[counter] = next.ToString(CultureInfo.InvariantCulture);
      return false;
    }

    // On success the counter is removed, the key is set and the message is shown, in that order.
    player.m_customData.Remove(counter);
    player.AddUniqueKey(key);
    player.Message(MessageHud.MessageType.Center, message);
    return true;
  }

  private static bool Give(Player player, string id)
  {
    if (!ObjectDB.instance || !ObjectDB.instance.GetItemPrefab(id)) return false;
    // A null result is treated as failure, so Tally keeps the counter and tries again later.
    ItemDrop.ItemData item = player.GetInventory().AddItem(id, 1, 1, 0, 0L, string.Empty, new Vector2i(-1, -1));
    if (item == null) return false;

    player.ShowPickupMessage(item, 1);
    return true;
  }

  // --- the ladle cooks ------------------------------------------------------------

  /// <summary>From the game's own cooking stations; found on first use.</summary>
  private static Dictionary<string, GameObject> cooked;

  /// <summary>
  /// Built once and cached; before ZNetScene exists it returns null, and Cook then changes nothing.
  /// </summary>
  private static Dictionary<string, GameObject> Cooked()
  {
    if (cooked != null || !ZNetScene.instance) return cooked;

    cooked = new Dictionary<string, GameObject>();

    foreach (string station in new[] { "piece_cookingstation", "piece_cookingstation_iron" })
    {
      CookingStation cauldron = ZNetScene.instance.GetPrefab(station)?.GetComponent<CookingStation>();

      // Conversions to or from KM_ items are skipped; if both stations list the same input, the
      // second one wins.
      foreach (CookingStation.ItemConversion pair in cauldron ? cauldron.m_conversion : new List<CookingStation.ItemConversion>())
        if (pair.m_from && pair.m_to && !pair.m_from.name.StartsWith("KM_", StringComparison.Ordinal) &&
            !pair.m_to.name.StartsWith("KM_", StringComparison.Ordinal))
          cooked[pair.m_from.name] = pair.m_to.gameObject;
    }

    return cooked;
  }

  /// <summary>Melee hits by a player holding the ladle.</summary>
  public static bool StruckWithLadle(HitData hit)
  {
    // Ranged hits and non-player attackers never count.
    if (hit == null || hit.m_ranged || !(hit.GetAttacker() is Player attacker)) return false;

    ZNetView view = attacker.m_nview;
    ZDO zdo = view && view.IsValid() ? view.GetZDO() : null;

    // Compares the held right-hand item hash from the attacker's ZDO, so it works for any player
    // whose ZDO is available.
    return zdo != null && zdo.GetInt(ZDOVars.s_rightItem, 0) == Ladle.GetStableHashCode();
  }

  /// <summary>Rewrites a drop list in place; amounts are unchanged.</summary>
  public static int Cook(List<KeyValuePair<GameObject, int>> drops)
  {
    // A drop of (raw, 2) whose raw prefab name is a cooking input becomes (cooked, 2); the return
    // value counts replaced entries.
    Dictionary<string, GameObject> lookup = Cooked();
    if (drops == null || lookup == null) return 0;

    int changed = 0;

    for (int i = 0; i < drops.Count; i++)
    {
      GameObject from = drops[i].Key;

      if (from && lookup.TryGetValue(from.name, out GameObject to) && to)
      {
        drops[i] = new KeyValuePair<GameObject, int>(to, drops[i].Value);
        changed++;
      }
    }

    return changed;
  }

  // --- the bow --------------------------------------------------------------------

  public static bool StockChest(Container chest, float roll)
  {
    // Other chests or a roll of 0.2 or more leave the chest alone; true only when AddItem gave
    // back an item.
    if (!chest || roll >= GusirChance || Utils.GetPrefabName(chest.gameObject) != GusirChest) return false;
    return chest.GetInventory()?.AddItem(GusirBow, 1, 1, 0, 0L, string.Empty) != null;
  }

  public static bool ReturnArrow(Humanoid archer, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo, float roll)
  {
    // Only the local player's shots with the bow itself count, matched by drop prefab name.
    if (!archer || archer != Player.m_localPlayer) return false;
    if (weapon?.m_dropPrefab == null || weapon.m_dropPrefab.name != GusirBow) return false;
    // Ammo marked Consumable is never returned.
    if (ammo?.m_dropPrefab == null || ammo.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable ||
        roll >= ArrowReturn) return false;

    // The returned arrow keeps the fired ammo's quality and variant.
    return archer.GetInventory().AddItem(ammo.m_dropPrefab.name, 1, ammo.m_quality, ammo.m_variant, 0L, string.Empty, true) != null;
  }

  // --- ideas ----------------------------------------------------------------------

  /// <summary>Whether the player carries the item.</summary>
  public static bool Holds(Player player, string id)
  {
    // Matches by drop prefab name, so any stack of the item counts.
    return player.GetInventory().GetAllItems().Any(i => i.m_dropPrefab && i.m_dropPrefab.name == id);
  }

  public static int CheckIdeas(Player player)
  {
    if (!player || player != Player.m_localPlayer) return 0;
    int added = 0;

    foreach (Idea idea in Ideas)
    {
      // Each unlearned idea needs all of its Held items in the inventory at once; two ideas can be
      // learned in one call, and the return value counts them.
      if (!player.HaveUniqueKey(idea.Key) && idea.Held.All(id => Holds(player, id)))
      {
        player.AddUniqueKey(idea.Key);
        player.Message(MessageHud.MessageType.Center, "$km_myst_idea");
        added++;
      }
    }

    return added;
  }

  public static Recipe RecipeOf(Idea idea)
  {
    // Picks the first recipe whose item prefab name matches the idea's item; null without
    // ObjectDB.
    return ObjectDB.instance ? ObjectDB.instance.m_recipes
      .FirstOrDefault(r => r && r.m_item && r.m_item.name == idea.Item) : null;
  }

  /// <summary>Known ideas are added to the available recipes.</summary>
  public static void AddKnownIdeas(Player player, List<Recipe> available)
  {
    // For each learned idea, its recipe is added once, and only if the player passes
    // RequiredCraftingStation at quality 1 or has the no-cost cheat on.
    if (!player || available == null) return;

    foreach (Idea idea in Ideas)
    {
      if (!player.HaveUniqueKey(idea.Key)) continue;

      Recipe recipe = RecipeOf(idea);
      if (!recipe || available.Contains(recipe)) continue;
      if (player.RequiredCraftingStation(recipe, 1, false) || player.NoCostCheat())
        available.Add(recipe);
    }
  }
}

// Stand-in for the game's Player (the local player's data: foods, keys, known recipes, skills, messages) and
// the chat and profile: only what the plug-in calls.
// Each frame the player's statuses run, its foods burn down, its stamina comes back and it picks up the items lying
// within reach (AutoPickup); about each second its shelter (Cover) and the statuses of its surroundings are looked at.
//
// The local player's own flows, each frame: it aims along its look direction (SetLookDir; turning its body turns the
// look too) and hovers the nearest collider on its interact layers within its interact distance (FindHoverObject),
// which Interact and UseItem act on; each second the crafting stations within their discover range become known.
// What it carries becomes known when the inventory changes; a newly known material or station makes the recipes, and
// the pieces of every build tool it carries (held or not), whose requirements are now known known
// (UpdateKnownRecipesList). Crafting needs the recipe's station (an
// upgrade station refines the items of every recipe that takes an upgrade resource) and the resources that count there
// (upgrade resources at an upgrade station only, the others elsewhere). Placing a piece needs its biome, its station in
// range and its resources. Equipping a build tool (hammer, cultivator) puts its piece table in the player's hands, with
// the pieces it can build now (SetPlaceMode); putting it away takes it out again.
// Patch targets reached here:
//   Player.Update (Patches, HuntMeads, HerbRemedyPatches) <- the frame loop
//   Player.UpdateFood (SeasoningPatches) <- Player.Update, each frame
//   SEMan.AddStatusEffect (Patches) <- the statuses of the surroundings (UpdateEnvStatusEffects), drinking (ConsumeItem)
//   SE_Rested.Setup, SE_Rested.UpdateTTL (Patches) <- resting in a shelter by a fire (UpdateEnvStatusEffects)
//   Player.OnInventoryChanged (MysteryPatches) <- any change of the player's inventory (also picking up: AutoPickup)
//   Player.HaveRequirements(Recipe,bool,int,int) (SecretPatches, NearbyCraftingPatches) <- discovery
//     (UpdateKnownRecipesList), the crafting screen (B_UI.cs)
//   Player.HaveRequirementItems (NearbyCraftingPatches), Recipe.GetRequiredStationLevel (ForgePatches),
//     CraftingStation.GetLevel (KitchenPatches), Piece.Requirement.GetAmount (ForgePatches, RefiningPatches)
//     <- HaveRequirements, ConsumeResources
//   Player.HaveRequirements(Piece,RequirementMode) (NearbyCraftingPatches) <- discovery, PlacePiece
//   Player.ConsumeResources (NearbyCraftingPatches) <- PlacePiece, crafting (B_UI.cs)
//   Player.GetAvailableRecipes (CookbookPatches, MysteryPatches) <- the crafting screen (B_UI.cs)
//   Player.RaiseSkill (MysteryPatches) <- crafting at a station with a crafting skill (B_UI.cs)
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A player character and what it knows, eats and carries.</summary>
public partial class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown }

    /// <summary>A food in one of the player's food slots.</summary>
    [Serializable]
    public class Food
    {
        /// <summary>The prefab name of the food item.</summary>
        public string m_name = string.Empty;
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;

        /// <summary>A food can be eaten again once half of its time has run out.</summary>
        public bool CanEatAgain()
        {
            return m_item == null || m_time < m_item.m_shared.m_foodBurnTime / 2f;
        }
    }

    /// <summary>The player of this machine.</summary>
    public static Player m_localPlayer;
    public static bool m_enableAutoPickup = true;
    public static string LastEmote = string.Empty;
    public static List<string> s_FilterCraft = new List<string>();

    private static readonly List<Player> s_players = new List<Player>();

    /// <summary>The unique key whose value holds the number of inventory rows.</summary>
    private const string InventoryRowsKey = "invrows";

    public float m_maxInteractDistance = 5f;
    /// <summary>How often (seconds) the stations in discover range are looked for.</summary>
    public float m_stationDiscoverInterval = 1f;
    public float m_maxCarryWeight = 300f;
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public int m_maxFoods = 3;
    public int m_interactMask;
    public EffectList m_skillLevelupEffects = new EffectList();

    [NonSerialized]
    public Skills m_skills;
    [NonSerialized]
    public float m_stamina = 50f;
    [NonSerialized]
    public List<Food> m_foods = new List<Food>();
    [NonSerialized]
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    [NonSerialized]
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    [NonSerialized]
    public Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    [NonSerialized]
    public Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();
    [NonSerialized]
    public HashSet<string> m_shownTutorials = new HashSet<string>();
    [NonSerialized]
    public HashSet<string> m_uniques = new HashSet<string>();
    [NonSerialized]
    public Dictionary<string, string> m_uniqueKeyValues = new Dictionary<string, string>();
    [NonSerialized]
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    /// <summary>Every message shown to this player, in order (type and text).</summary>
    [NonSerialized]
    public List<KeyValuePair<MessageHud.MessageType, string>> m_messageLog = new List<KeyValuePair<MessageHud.MessageType, string>>();
    [NonSerialized]
    public CraftingStation m_currentStation;
    [NonSerialized]
    public PieceTable m_buildPieces;
    [NonSerialized]
    public GameObject m_hovering;
    [NonSerialized]
    public bool m_noPlacementCost;
    [NonSerialized]
    public bool m_godMode;
    [NonSerialized]
    public bool m_ghostMode;
    [NonSerialized]
    public bool m_debugFly;
    [NonSerialized]
    public bool m_sleeping;
    [NonSerialized]
    public bool m_underRoof;
    [NonSerialized]
    public float m_coverPercentage;
    [NonSerialized]
    public bool m_autoRun;
    [NonSerialized]
    public bool m_attack;
    [NonSerialized]
    public bool m_attackHold;
    [NonSerialized]
    public bool m_secondaryAttack;
    [NonSerialized]
    public bool m_secondaryAttackHold;
    [NonSerialized]
    public float m_attackDrawTime;
    [NonSerialized]
    public float m_lookPitch;
    [NonSerialized]
    public Quaternion m_lookYaw = Quaternion.identity;
    [NonSerialized]
    public string m_emote = string.Empty;
    [NonSerialized]
    public long m_playerID;
    [NonSerialized]
    public Quaternion m_bodyRotation = Quaternion.identity;
    [NonSerialized]
    public float m_stationDiscoverTimer;

    public override void Awake()
    {
        m_foods = new List<Food>();
        m_knownRecipes = new HashSet<string>();
        m_knownMaterial = new HashSet<string>();
        m_knownStations = new Dictionary<string, int>();
        m_knownTexts = new Dictionary<string, string>();
        m_shownTutorials = new HashSet<string>();
        m_uniques = new HashSet<string>();
        m_uniqueKeyValues = new Dictionary<string, string>();
        m_customData = new Dictionary<string, string>();
        m_messageLog = new List<KeyValuePair<MessageHud.MessageType, string>>();
        base.Awake();
        m_bodyRotation = transform.rotation;
        m_faction = Faction.Players;
        if (m_playerID == 0L)
        {
            m_playerID = ZDOMan.GetSessionID();
        }
        m_skills = GetComponent<Skills>();
        if (m_skills == null)
        {
            m_skills = gameObject.AddComponent<Skills>();
        }
        m_skills.m_player = this;
        m_stamina = GetMaxStamina();
        AddUniqueKeyValue(InventoryRowsKey, m_inventory.GetHeight().ToString());
        m_inventory.m_onChanged = (Action)Delegate.Combine(m_inventory.m_onChanged, new Action(OnInventoryChanged));
        if (!s_players.Contains(this))
        {
            s_players.Add(this);
        }
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    /// <summary>Each frame: status effects run, foods burn down, stamina comes back, items within reach are picked up,
    /// about each second the shelter and the statuses of the surroundings are looked at; the local player finds what
    /// it aims at and the stations near it.</summary>
    public override void Update()
    {
        base.Update();
        UpdateFood(Time.deltaTime, false);
        UpdateStamina(Time.deltaTime);
        AutoPickup(Time.deltaTime);
        UpdateEnvStatusEffects(Time.deltaTime);
        if (this != m_localPlayer)
        {
            return;
        }
        // A turned body turns the look with it.
        if (transform.rotation != m_bodyRotation)
        {
            m_bodyRotation = transform.rotation;
            m_lookDir = transform.forward;
        }
        FindHoverObject(out m_hovering, out _);
        m_stationDiscoverTimer += Time.deltaTime;
        if (m_stationDiscoverTimer >= m_stationDiscoverInterval)
        {
            m_stationDiscoverTimer = 0f;
            CraftingStation.UpdateKnownStationsInRange(this);
        }
    }

    /// <summary>What the player aims at: the nearest collider on the interact layers along the look direction from the
    /// eye, within the interact distance (the player's own body does not count), and the creature it belongs to.</summary>
    public void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        foreach (RaycastHit hit in Physics.RaycastAll(GetEyePoint(), m_lookDir, m_maxInteractDistance, m_interactMask))
        {
            if (hit.collider.transform.IsChildOf(transform))
            {
                continue;
            }
            hover = hit.collider.gameObject;
            hoverCreature = hover.GetComponentInParent<Character>();
            return;
        }
    }

    public override bool IsPlayer() => true;

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDistance = maxRange;
        foreach (Player player in s_players)
        {
            if (!player)
            {
                continue;
            }
            float distance = Vector3.Distance(player.transform.position, point);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = player;
            }
        }
        return best;
    }

    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        foreach (Player player in s_players)
        {
            if (player && Vector3.Distance(player.transform.position, point) < range)
            {
                return true;
            }
        }
        return false;
    }

    public static void MessageAllInRange(Vector3 point, float range, MessageHud.MessageType type, string msg, Sprite icon = null)
    {
        foreach (Player player in s_players)
        {
            if (player && Vector3.Distance(player.transform.position, point) < range)
            {
                player.Message(type, msg, 0, icon);
            }
        }
    }

    public long GetPlayerID() => m_playerID;

    // ---- messages ----

    /// <summary>Records the message; the local player's messages also go to the HUD.</summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
        m_messageLog.Add(new KeyValuePair<MessageHud.MessageType, string>(type, msg));
        if (this == m_localPlayer && MessageHud.instance)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    // ---- unique keys and tutorials ----

    public void AddUniqueKey(string name)
    {
        m_uniques.Add(name);
    }

    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);

    public bool RemoveUniqueKey(string name) => m_uniques.Remove(name);

    /// <summary>Stores a value under a key; the value of the inventory-rows key is the inventory's height.</summary>
    public void AddUniqueKeyValue(string key, string value)
    {
        m_uniqueKeyValues[key] = value;
        if (key == InventoryRowsKey && int.TryParse(value, out int rows) && rows > 0)
        {
            m_inventory.m_height = rows;
            m_inventory.Changed();
        }
    }

    public bool TryGetUniqueKeyValue(string key, out string value) => m_uniqueKeyValues.TryGetValue(key, out value);

    public bool RemoveUniqueKeyValue(string key) => m_uniqueKeyValues.Remove(key);

    public bool HaveSeenTutorial(string name) => m_shownTutorials.Contains(name);

    public void SetSeenTutorial(string name)
    {
        m_shownTutorials.Add(name);
    }

    public void AddKnownText(string label, string text)
    {
        m_knownTexts[label] = text;
    }

    // ---- recipes, materials, stations ----

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);

    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);

    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (item != null && m_knownMaterial.Add(item.m_shared.m_name) && this == m_localPlayer)
        {
            Message(MessageHud.MessageType.TopLeft, "$msg_newitem", 0, item.GetIcon());
        }
    }

    public void AddKnownRecipe(Recipe recipe)
    {
        if (recipe == null || recipe.m_item == null)
        {
            return;
        }
        if (m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name))
        {
            Message(MessageHud.MessageType.TopLeft, "$msg_newrecipe", 0, recipe.m_item.m_itemData.GetIcon());
        }
    }

    public void AddKnownPiece(Piece piece)
    {
        if (piece != null && m_knownRecipes.Add(piece.m_name))
        {
            Message(MessageHud.MessageType.TopLeft, "$msg_newpiece", 0, piece.m_icon);
            UpdateAvailablePiecesList();
        }
    }

    /// <summary>Holding a build tool (or none: null): its piece table is what the player builds from.</summary>
    public void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        UpdateAvailablePiecesList();
    }

    /// <summary>The pieces of the held build tool that the player can build now: the known ones (all without placement cost).</summary>
    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces != null)
        {
            m_buildPieces.UpdateAvailable(m_knownRecipes, this, true, m_noPlacementCost);
        }
    }

    /// <summary>Knows the station at its level; a new station or level may make recipes known.</summary>
    public void AddKnownStation(CraftingStation station)
    {
        if (station == null)
        {
            return;
        }
        int level = station.GetLevel();
        if (!m_knownStations.TryGetValue(station.m_name, out int known) || known < level)
        {
            m_knownStations[station.m_name] = level;
            UpdateKnownRecipesList();
        }
    }

    public bool KnowStationLevel(string name, int level)
    {
        return m_knownStations.TryGetValue(name, out int known) && known >= level;
    }

    /// <summary>Learns the recipes and pieces whose requirements are now known (discovery).</summary>
    public void UpdateKnownRecipesList()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            m_knownMaterial.Add(item.m_shared.m_name);
        }
        if (ObjectDB.instance)
        {
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe != null && recipe.m_enabled && recipe.m_item != null
                    && !m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name)
                    && HaveRequirements(recipe, true, 0))
                {
                    AddKnownRecipe(recipe);
                }
            }
        }
        // The pieces of every build tool the player carries, held or not.
        var tables = new List<PieceTable>();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            PieceTable table = item.m_shared.m_buildPieces;
            if (table != null && !tables.Contains(table))
            {
                tables.Add(table);
            }
        }
        foreach (PieceTable table in tables)
        {
            foreach (GameObject prefab in table.m_pieces)
            {
                Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
                if (piece != null && piece.m_enabled && !m_knownRecipes.Contains(piece.m_name)
                    && HaveRequirements(piece, RequirementMode.IsKnown))
                {
                    AddKnownPiece(piece);
                }
            }
        }
    }

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public void SetCraftingStation(CraftingStation station)
    {
        m_currentStation = station;
        if (station != null)
        {
            AddKnownStation(station);
        }
    }

    /// <summary>Whether the recipe's station is the current one (and, when asked, at the level the quality needs). An
    /// upgrade station serves every recipe that takes an upgrade resource, at any level.</summary>
    public bool RequiredCraftingStation(Recipe recipe, int qualityLevel, bool checkLevel)
    {
        if (m_currentStation != null && m_currentStation.m_upgrader)
        {
            return Array.Exists(recipe.m_resources, r => r != null && r.m_upgraderResource);
        }
        CraftingStation required = recipe.m_craftingStation;
        if (required == null)
        {
            return true;
        }
        if (m_currentStation == null || m_currentStation.m_name != required.m_name)
        {
            return false;
        }
        return !checkLevel || m_currentStation.GetLevel() >= recipe.GetRequiredStationLevel(qualityLevel);
    }

    public bool NoCostCheat() => m_noPlacementCost;

    /// <summary>Whether a requirement counts at the station: upgrade resources at an upgrade station only, the other
    /// resources everywhere else (with no station too).</summary>
    internal static bool CountsAt(Piece.Requirement requirement, CraftingStation station)
    {
        return station != null ? station.m_upgrader == requirement.m_upgraderResource : !requirement.m_upgraderResource;
    }

    /// <summary>Whether the player has the recipe's resources that count at the current station (discovering: with no
    /// station): in the inventory, or known when discovering.</summary>
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        bool any = false;
        CraftingStation station = discover ? null : m_currentStation;
        foreach (Piece.Requirement resource in piece.m_resources)
        {
            if (resource == null || resource.m_resItem == null || !CountsAt(resource, station))
            {
                continue;
            }
            string name = resource.m_resItem.m_itemData.m_shared.m_name;
            bool have;
            if (discover)
            {
                have = resource.m_amount <= 0 || m_knownMaterial.Contains(name);
            }
            else
            {
                int need = resource.GetAmount(qualityLevel) * amount;
                have = m_inventory.CountItems(name) >= need;
            }
            if (piece.m_requireOnlyOneIngredient)
            {
                if (have && (discover || resource.GetAmount(qualityLevel) > 0))
                {
                    any = true;
                }
            }
            else if (!have)
            {
                return false;
            }
        }
        return !piece.m_requireOnlyOneIngredient || any;
    }

    /// <summary>Discovery: the station is known and all materials are. Crafting: at the right station and all
    /// resources in the inventory.</summary>
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (discover)
        {
            if (recipe.m_craftingStation && !KnowStationLevel(recipe.m_craftingStation.m_name, recipe.m_minStationLevel))
            {
                return false;
            }
        }
        else if (!RequiredCraftingStation(recipe, qualityLevel, true))
        {
            return false;
        }
        if (!discover && NoCostCheat())
        {
            return true;
        }
        return HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    /// <summary>Building: all resources in the inventory (CanBuild) or all known (IsKnown).</summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null)
        {
            return false;
        }
        if (mode == RequirementMode.CanBuild && NoCostCheat())
        {
            return true;
        }
        foreach (Piece.Requirement resource in piece.m_resources)
        {
            if (resource == null || resource.m_resItem == null || resource.m_amount <= 0)
            {
                continue;
            }
            string name = resource.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.IsKnown)
            {
                if (!m_knownMaterial.Contains(name))
                {
                    return false;
                }
            }
            else if (m_inventory.CountItems(name) < resource.m_amount)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Takes the resources that count at the current station out of the inventory; for a recipe that needs
    /// only one of its ingredients, only the first ingredient the inventory holds enough of.</summary>
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        bool onlyOne = false;
        if (ObjectDB.instance)
        {
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe != null && recipe.m_resources == requirements && recipe.m_requireOnlyOneIngredient)
                {
                    onlyOne = true;
                    break;
                }
            }
        }
        foreach (Piece.Requirement resource in requirements)
        {
            if (resource != null && !CountsAt(resource, m_currentStation))
            {
                continue;
            }
            if (onlyOne && resource != null && resource.m_resItem != null)
            {
                int need = resource.GetAmount(qualityLevel) * multiplier;
                if (need <= 0 || m_inventory.CountItems(resource.m_resItem.m_itemData.m_shared.m_name, itemQuality) < need)
                {
                    continue;
                }
                m_inventory.RemoveItem(resource.m_resItem.m_itemData.m_shared.m_name, need, itemQuality);
                return;
            }
            if (resource == null || resource.m_resItem == null)
            {
                continue;
            }
            int amount = resource.GetAmount(qualityLevel) * multiplier;
            if (amount > 0)
            {
                m_inventory.RemoveItem(resource.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
            }
        }
    }

    /// <summary>The recipes that can be made here (the list is filled afresh): known, enabled and for the current station (or none).</summary>
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        if (available == null)
        {
            available = new List<Recipe>();
        }
        available.Clear();
        if (!ObjectDB.instance)
        {
            return;
        }
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe == null || !recipe.m_enabled || recipe.m_item == null)
            {
                continue;
            }
            if (!NoCostCheat() && !m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name))
            {
                continue;
            }
            if (!RequiredCraftingStation(recipe, 1, false))
            {
                continue;
            }
            available.Add(recipe);
        }
    }

    /// <summary>Puts the piece into the world: only in its biome (when it has one), with its station in build range of
    /// the spot (unless the world needs none) and, unless placing is free, with its resources, which are then paid.</summary>
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool freePlacement = false)
    {
        if (piece == null)
        {
            return false;
        }
        bool free = m_noPlacementCost || freePlacement;
        if (piece.m_onlyInBiome != Heightmap.Biome.None && (Heightmap.FindBiome(pos) & piece.m_onlyInBiome) == 0)
        {
            Message(MessageHud.MessageType.Center, "$msg_wrongbiome");
            return false;
        }
        if (piece.m_craftingStation != null && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, pos)
            && !(ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return false;
        }
        if (!free && !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        GameObject placed = Instantiate(piece.gameObject, pos, rot);
        Piece placedPiece = placed.GetComponent<Piece>();
        if (placedPiece)
        {
            placedPiece.SetCreator(GetPlayerID());
        }
        if (!free)
        {
            ConsumeResources(piece.m_resources, 0, -1, 1);
        }
        return true;
    }

    // ---- comfort ----

    public bool InInterior() => false;

    public bool InShelter() => m_underRoof && m_coverPercentage >= 0.8f;

    public int GetComfortLevel() => SE_Rested.CalculateComfortLevel(InShelter(), transform.position);

    // ---- shelter and the surroundings ----

    /// <summary>Seconds between two looks at the shelter and the surroundings.</summary>
    public const float EnvUpdateInterval = 1f;

    /// <summary>Seconds of rest by a fire in a shelter before the player is rested.</summary>
    public const float RestDelay = 20f;

    [NonSerialized]
    public float m_envTimer;
    [NonSerialized]
    public float m_restTimer;

    /// <summary>
    /// About once a second (the local player): the shelter from Cover (the roof over the player's middle), then the
    /// statuses of the surroundings: CampFire by a fire's heat; Wet in a wet weather without a roof; Freezing in a
    /// freezing weather outside a shelter and away from warmth, Cold in a freezing weather (or a night that freezes)
    /// otherwise away from warmth; Cozy in a shelter by warmth, and Rested after resting there RestDelay seconds.
    /// </summary>
    public void UpdateEnvStatusEffects(float dt)
    {
        if (this != m_localPlayer || m_seman == null)
        {
            return;
        }
        m_envTimer += dt;
        if (m_envTimer < EnvUpdateInterval)
        {
            return;
        }
        float elapsed = m_envTimer;
        m_envTimer = 0f;
        Cover.GetCoverForPoint(GetCenterPoint(), out m_coverPercentage, out m_underRoof);
        bool shelter = InShelter();
        bool fire = EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat, 1f) != null;
        bool warm = fire || EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.WarmCozyArea, 1f) != null;
        EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
        bool freezing = env != null && env.m_isFreezing;
        bool cold = freezing || (env != null && env.m_isFreezingAtNight && EnvMan.IsNight());
        SetEnvStatus("CampFire", fire);
        SetEnvStatus("Wet", env != null && env.m_isWet && !m_underRoof);
        SetEnvStatus("Freezing", freezing && !shelter && !warm);
        SetEnvStatus("Cold", cold && !warm && !(freezing && !shelter));
        bool cozy = shelter && warm;
        SetEnvStatus("Cozy", cozy);
        m_restTimer = cozy ? m_restTimer + elapsed : 0f;
        if (m_restTimer >= RestDelay)
        {
            m_seman.AddStatusEffect(SEMan.s_statusEffectRested, true);
        }
    }

    /// <summary>Starts (or keeps) the game's status of that name, or ends it.</summary>
    private void SetEnvStatus(string name, bool on)
    {
        int hash = name.GetStableHashCode();
        if (on)
        {
            m_seman.AddStatusEffect(hash, true);
        }
        else if (m_seman.HaveStatusEffect(hash))
        {
            m_seman.RemoveStatusEffect(hash, true);
        }
    }

    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);

    // ---- skills ----

    public Skills GetSkills() => m_skills;

    public override float GetSkillLevel(Skills.SkillType skill)
    {
        return m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;
    }

    /// <summary>Practice: status effects may add to the value, then the skill rises.</summary>
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (skill == Skills.SkillType.None || m_skills == null)
        {
            return;
        }
        float factor = value;
        m_seman?.ModifyRaiseSkill(skill, ref factor);
        m_skills.RaiseSkill(skill, factor);
    }

    public void OnSkillLevelup(Skills.SkillType skill, float level)
    {
        Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skill.ToString().ToLowerInvariant() + ": " + (int)level);
    }

    // ---- health, stamina, carrying ----

    public override float GetMaxHealth()
    {
        float health = m_baseHP;
        foreach (Food food in m_foods)
        {
            health += food.m_health;
        }
        return health;
    }

    /// <summary>A player who dies stays in the world (dead) instead of being removed.</summary>
    public override void OnDeath()
    {
        m_dead = true;
    }

    public float GetMaxStamina()
    {
        float stamina = m_baseStamina;
        foreach (Food food in m_foods)
        {
            stamina += food.m_stamina;
        }
        return stamina;
    }

    public void AddStamina(float v)
    {
        m_stamina = Mathf.Clamp(m_stamina + v, 0f, GetMaxStamina());
    }

    public override void UseStamina(float v)
    {
        if (v <= 0f || m_godMode)
        {
            return;
        }
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    // ---- stamina coming back, picking up what lies near ----

    /// <summary>Stamina per second that comes back, once this many seconds have passed since it was last used.</summary>
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    /// <summary>How near (from the middle of the body) an item lying about must be to be picked up.</summary>
    public float m_autoPickupRange = 2f;

    [NonSerialized]
    public float m_staminaRegenTimer;

    public override bool HaveStamina(float amount = 0f) => m_godMode || m_stamina >= amount;

    /// <summary>Each frame: after the delay since its last use, stamina comes back.</summary>
    public void UpdateStamina(float dt)
    {
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f)
        {
            AddStamina(m_staminaRegen * dt);
        }
    }

    /// <summary>Each frame (when auto pickup is on): the items lying within reach are picked up, as far as they fit; an
    /// item that has only just come into the world lies a moment first.</summary>
    public void AutoPickup(float dt)
    {
        if (!m_enableAutoPickup || IsDead())
        {
            return;
        }
        Vector3 center = transform.position + Vector3.up;
        foreach (Collider collider in Physics.OverlapSphere(center, m_autoPickupRange, LayerMask.GetMask("item")))
        {
            ItemDrop item = collider.GetComponentInParent<ItemDrop>();
            if (item != null && item.m_autoPickup && item.m_nview != null && item.m_nview.IsValid()
                && Time.time - item.m_spawnTime >= ItemDrop.AutoPickupDelay)
            {
                Pickup(item.gameObject);
            }
        }
    }

    /// <summary>Takes an item lying in the world into the inventory (the whole stack, if it fits) and removes it from the
    /// world; false when it does not fit.</summary>
    public bool Pickup(GameObject go)
    {
        ItemDrop item = go != null ? go.GetComponent<ItemDrop>() : null;
        if (item == null || !m_inventory.CanAddItem(item.m_itemData))
        {
            return false;
        }
        ItemDrop.ItemData data = item.m_itemData.Clone();
        int stack = data.m_stack;
        if (!m_inventory.AddItem(data))
        {
            return false;
        }
        ShowPickupMessage(data, stack);
        DestructionHelper.Remove(go, item.m_nview);
        return true;
    }

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman?.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    public void SetInventorySize(int height)
    {
        AddUniqueKeyValue(InventoryRowsKey, height.ToString());
    }

    // ---- cheats and modes ----

    public void SetGodMode(bool godMode)
    {
        m_godMode = godMode;
    }

    public override bool InGodMode() => m_godMode;

    public void SetGhostMode(bool ghostmode)
    {
        m_ghostMode = ghostmode;
    }

    public override bool InGhostMode() => m_ghostMode;

    public bool InDebugFlyMode() => m_debugFly;

    public bool IsSleeping() => m_sleeping;

    public void SetMouseLook(Vector2 mouseLook)
    {
    }

    public override GameObject GetHoverObject() => m_hovering;

    public void AddNoise(float range)
    {
    }

    /// <summary>Interacting needs an Interactable on the object (or its parents).</summary>
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null)
        {
            return;
        }
        Interactable interactable = go.GetComponentInParent<Interactable>();
        interactable?.Interact(this, hold, alt);
    }

    public bool InMinorAction() => false;

    public bool InEmote() => !string.IsNullOrEmpty(m_emote);

    public bool StartEmote(string emote, bool oneshot = true)
    {
        LastEmote = emote;
        if (!oneshot)
        {
            m_emote = emote;
        }
        return true;
    }

    public float GetAttackDrawPercentage() => 0f;

    // ---- eating ----

    public List<Food> GetFoods() => m_foods;

    public void ClearFood()
    {
        m_foods.Clear();
    }

    /// <summary>A food can be eaten when it is not in a slot yet (and a slot is free or can be freed), or its
    /// slot can be eaten again.</summary>
    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        string name = FoodName(item);
        foreach (Food food in m_foods)
        {
            if (food.m_name == name)
            {
                if (food.CanEatAgain())
                {
                    return true;
                }
                if (showMessages)
                {
                    Message(MessageHud.MessageType.Center, "$msg_nomore " + item.m_shared.m_name);
                }
                return false;
            }
        }
        if (m_foods.Count < m_maxFoods)
        {
            return true;
        }
        foreach (Food food in m_foods)
        {
            if (food.CanEatAgain())
            {
                return true;
            }
        }
        if (showMessages)
        {
            Message(MessageHud.MessageType.Center, "$msg_isfull");
        }
        return false;
    }

    private static string FoodName(ItemDrop.ItemData item)
    {
        return item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;
    }

    /// <summary>Puts the food into a slot: the same food is refreshed, else a free slot is used, else the food with
    /// the least time left that can be eaten again is replaced.</summary>
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (item == null || !CanEat(item, false))
        {
            return false;
        }
        string name = FoodName(item);
        Food slot = null;
        foreach (Food food in m_foods)
        {
            if (food.m_name == name)
            {
                slot = food;
                break;
            }
        }
        if (slot == null)
        {
            if (m_foods.Count >= m_maxFoods)
            {
                Food oldest = null;
                foreach (Food food in m_foods)
                {
                    if (food.CanEatAgain() && (oldest == null || food.m_time < oldest.m_time))
                    {
                        oldest = food;
                    }
                }
                if (oldest == null)
                {
                    return false;
                }
                m_foods.Remove(oldest);
            }
            slot = new Food();
            m_foods.Add(slot);
        }
        slot.m_name = name;
        slot.m_item = item;
        slot.m_time = item.m_shared.m_foodBurnTime;
        slot.m_health = item.m_shared.m_food;
        slot.m_stamina = item.m_shared.m_foodStamina;
        return true;
    }

    /// <summary>Foods burn down by dt; a food with no time left leaves its slot.</summary>
    public void UpdateFood(float dt, bool forceUpdate)
    {
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            Food food = m_foods[i];
            food.m_time -= dt;
            if (food.m_time <= 0f)
            {
                m_foods.RemoveAt(i);
            }
        }
    }

    /// <summary>Consumables only; a food needs a slot, a status effect must not already run (except Rested-like ones
    /// that reset).</summary>
    public bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
        {
            return false;
        }
        if (item.m_shared.m_food > 0f && !CanEat(item, true))
        {
            return false;
        }
        StatusEffect effect = item.m_shared.m_consumeStatusEffect;
        if (effect != null && m_seman != null)
        {
            if (m_seman.HaveStatusEffect(effect.NameHash()) || m_seman.HaveStatusEffectCategory(effect.m_category))
            {
                Message(MessageHud.MessageType.Center, "$msg_cantconsume");
                return false;
            }
        }
        return true;
    }

    /// <summary>Eats or drinks one of the item: the food goes into a slot, its status effect starts, one is taken
    /// from the inventory.</summary>
    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (!CanConsumeItem(item, checkWorldLevel))
        {
            return false;
        }
        if (item.m_shared.m_food > 0f)
        {
            EatFood(item);
        }
        StatusEffect effect = item.m_shared.m_consumeStatusEffect;
        if (effect != null)
        {
            m_seman.AddStatusEffect(effect, true);
        }
        inventory?.RemoveOneItem(item);
        return true;
    }

    /// <summary>Called when the inventory changes: what is carried becomes known; a new material may make recipes
    /// known.</summary>
    public void OnInventoryChanged()
    {
        bool learned = false;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            learned |= !m_knownMaterial.Contains(item.m_shared.m_name);
            AddKnownItem(item);
        }
        if (learned)
        {
            UpdateKnownRecipesList();
        }
    }
}

/// <summary>A saved player profile.</summary>
public partial class PlayerProfile
{
    public string m_filename = string.Empty;
    public string m_playerName = string.Empty;
    public bool m_firstSpawn = true;
    public FileHelpers.FileSource m_fileSource;

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Legacy)
    {
        m_filename = filename ?? string.Empty;
        m_fileSource = fileSource;
    }

    public void SetName(string name)
    {
        m_playerName = name;
    }

    public string GetName() => m_playerName;

    /// <summary>Profiles are not stored on disk by the stand-in; loading finds nothing.</summary>
    public bool Load() => false;

    public bool Save() => true;
}

/// <summary>The chat, and the speech bubbles of NPCs.</summary>
public partial class Chat : MonoBehaviour
{
    /// <summary>A speech bubble over an object.</summary>
    public class NpcText
    {
        public string m_topic = string.Empty;
        public string m_text = string.Empty;
        public GameObject m_go;
        public float m_ttl;
        public float m_time;
    }

    public static Chat instance;

    [NonSerialized]
    public List<NpcText> m_npcTexts = new List<NpcText>();

    public virtual void Awake()
    {
        instance = this;
        m_npcTexts = new List<NpcText>();
    }

    public virtual void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Bubbles time out.</summary>
    public virtual void Update()
    {
        for (int i = m_npcTexts.Count - 1; i >= 0; i--)
        {
            NpcText text = m_npcTexts[i];
            text.m_time += Time.deltaTime;
            if (!text.m_go || (text.m_ttl > 0f && text.m_time > text.m_ttl))
            {
                m_npcTexts.RemoveAt(i);
            }
        }
    }

    /// <summary>Shows a bubble over the object; it replaces the object's earlier bubble.</summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        ClearNpcText(talker);
        m_npcTexts.Add(new NpcText
        {
            m_go = talker,
            m_ttl = ttl,
            m_topic = topic,
            m_text = text
        });
    }

    public void ClearNpcText(GameObject talker)
    {
        m_npcTexts.RemoveAll(t => t.m_go == talker);
    }

    public bool IsDialogVisible(GameObject talker)
    {
        foreach (NpcText text in m_npcTexts)
        {
            if (text.m_go == talker)
            {
                return true;
            }
        }
        return false;
    }
}

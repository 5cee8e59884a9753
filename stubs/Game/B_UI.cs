// Stand-in for the game's screens and messages (InventoryGui with crafting, Hud, MessageHud, Minimap, the raven
// guide Raven/GuidePoint/Tutorial, AudioMan): only what the plug-in calls. Nothing is drawn; the screens keep
// their state (open container, recipe list, selected recipe, requirement rows, message texts, pins, raven texts).
//
// Crafting (InventoryGui): a station's Interact opens the screen (Show); its list holds the player's available recipes
// to make new, and the recipes of the items the player carries to upgrade (at an upgrade station: the items at their top
// quality, to refine past it; elsewhere: the items below it). Picking one (SetRecipe) shows it: name, tooltip, one
// requirement row per resource that counts at the station ("res_name", "res_amount"; SetupRequirement) and whether the
// craft button works. The craft button (OnCraftPressed) crafts: DoCrafting pays the resources, then makes the item or
// raises the held item's quality; refining past the top succeeds at the upgrade resource's chance (a failure may break
// the item) and a made item raises the station's crafting skill. Closing the screen (Hide) leaves the station. While the
// screen is open, a right click on an item of the player's inventory uses it (OnRightClickItem), and the pointer resting
// on a slot of it shows the item's tooltip (OnHoverSlot: its name and ItemData.GetTooltip at its own quality, not crafting).
// Patch targets reached here:
//   InventoryGui.UpdateRecipe (CookbookPatches) <- SetRecipe, opening the screen, each frame while it is open
//   InventoryGui.SetupRequirement (NearbyCraftingPatches) <- UpdateRecipe, one call per requirement row
//   InventoryGui.DoCrafting (CookbookPatches) <- the craft button (OnCraftPressed)
//   ItemDrop.ItemData.GetTooltip (SecretPatches, ForgePatches) <- UpdateRecipe (the recipe's tooltip, crafting), OnHoverSlot
//     (an inventory item's tooltip)
//   Player.GetAvailableRecipes (CookbookPatches, MysteryPatches) <- the recipe list (UpdateCraftingPanel)
//   Player.HaveRequirements(Recipe,bool,int,int) (NearbyCraftingPatches, SecretPatches), Player.HaveRequirementItems
//     (NearbyCraftingPatches), Recipe.GetRequiredStationLevel (ForgePatches), CraftingStation.GetLevel (KitchenPatches)
//     <- the recipe list, UpdateRecipe, DoCrafting
//   Piece.Requirement.GetAmount (ForgePatches, RefiningPatches) <- SetupRequirement, DoCrafting's checks and payment
//   Player.ConsumeResources (NearbyCraftingPatches) <- DoCrafting
//   Player.RaiseSkill (MysteryPatches: the ladle by practice at a cauldron) <- DoCrafting
//   Humanoid.UseItem (SecretPatches: reading a scroll, RitesPatches) <- a right click on an item (OnRightClickItem)
//
// The raven (Raven.Update each frame) lands with a text it has not told: a queued one (Raven.AddTempText) in front of
// the local player, a guide point's one on the point when the player comes near (a near perch before a queued text of
// the same priority); interacting with it tells the text
// (its key counts as seen, its label as known). The plug-in's Hugin queues its tips through Hugin.Show (from its
// HuginTicker every 2 s, and from HuginPatches: Player.ConsumeItem <- Humanoid.UseItem, A_Player.cs; Trader.Interact
// <- Player.Interact, B_Trader.cs) and puts guide points on its stations (HuginPerch).
//
// Patch targets reached here:
//   SE_Cozy.GetIconText (Patches) <- the Hud's status icons of the local player, each frame (Hud.Update)
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Splatform
{
    /// <summary>Id of a user on a platform.</summary>
    public struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public string m_platform;
        public string m_id;

        public PlatformUserID(string platform, string id)
        {
            m_platform = platform;
            m_id = id;
        }

        public bool IsValid => !string.IsNullOrEmpty(m_id);

        public bool Equals(PlatformUserID other) => m_platform == other.m_platform && m_id == other.m_id;
        public override bool Equals(object obj) => obj is PlatformUserID other && Equals(other);
        public override int GetHashCode() => (m_platform ?? string.Empty).GetHashCode() ^ (m_id ?? string.Empty).GetHashCode();
        public override string ToString() => m_platform + "_" + m_id;
    }
}

/// <summary>The inventory and crafting screen.</summary>
public partial class InventoryGui : MonoBehaviour
{
    /// <summary>A recipe in the crafting list (with the item it upgrades, if any). A value: "nothing selected" is the
    /// blank pair, whose recipe is null.</summary>
    public struct RecipeDataPair
    {
        public Recipe Recipe { get; set; }
        public ItemDrop.ItemData ItemData { get; set; }
        public GameObject InterfaceElement { get; set; }
        public bool CanCraft { get; set; }
        public int Amount { get; set; } = 1;

        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData data, GameObject element, bool canCraft)
        {
            Recipe = recipe;
            ItemData = data;
            InterfaceElement = element;
            CanCraft = canCraft;
        }
    }

    public static InventoryGui instance;

    public RectTransform m_player;
    public float m_playerHeight;
    public float m_invGridHeight;

    public TMP_Text m_recipeDecription;
    public TMP_Text m_recipeName;
    public Button m_craftButton;

    /// <summary>The rows that show the selected recipe's requirements, one per resource, each with the texts
    /// "res_name" and "res_amount".</summary>
    public GameObject[] m_recipeRequirementList = new GameObject[0];

    /// <summary>How many requirement rows the screen has.</summary>
    public const int RequirementRows = 6;

    public Container m_currentContainer;
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public RecipeDataPair m_selectedRecipe;
    public int m_selectedVariant;

    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public int m_craftVariant;
    public bool m_multiCrafting;

    private bool m_visible;

    public virtual void Awake()
    {
        instance = this;
        if (m_player == null)
        {
            m_player = new GameObject("Player").AddComponent<RectTransform>();
            m_player.transform.SetParent(transform, false);
            m_player.sizeDelta = new Vector2(m_player.sizeDelta.x, m_playerHeight + m_invGridHeight);
        }
        if (m_recipeDecription == null)
        {
            m_recipeDecription = new GameObject("RecipeDescription").AddComponent<TextMeshProUGUI>();
            m_recipeDecription.transform.SetParent(transform, false);
        }
        if (m_recipeName == null)
        {
            m_recipeName = new GameObject("RecipeName").AddComponent<TextMeshProUGUI>();
            m_recipeName.transform.SetParent(transform, false);
        }
        if (m_craftButton == null)
        {
            m_craftButton = new GameObject("CraftButton").AddComponent<Button>();
            m_craftButton.transform.SetParent(transform, false);
        }
        if (m_recipeRequirementList == null || m_recipeRequirementList.Length == 0)
        {
            m_recipeRequirementList = new GameObject[RequirementRows];
            for (int i = 0; i < RequirementRows; i++)
            {
                var row = new GameObject("Requirement" + i);
                row.transform.SetParent(transform, false);
                foreach (string text in new[] { "res_name", "res_amount" })
                {
                    var part = new GameObject(text);
                    part.transform.SetParent(row.transform, false);
                    part.AddComponent<TextMeshProUGUI>();
                }
                row.SetActive(false);
                m_recipeRequirementList[i] = row;
            }
        }
    }

    public virtual void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>While the screen is open, the selected recipe is shown anew every frame.</summary>
    public virtual void Update()
    {
        if (m_visible && Player.m_localPlayer != null)
        {
            UpdateRecipe(Player.m_localPlayer, Time.deltaTime);
        }
    }

    /// <summary>Opens the screen (with a container when given) and fills the crafting list.</summary>
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
        UpdateCraftingPanel(false);
    }

    /// <summary>Closes the screen; the local player leaves the station it crafted at.</summary>
    public void Hide()
    {
        if (m_currentContainer != null)
        {
            m_currentContainer.SetInUse(false);
        }
        if (m_visible && Player.m_localPlayer != null)
        {
            Player.m_localPlayer.SetCraftingStation(null);
        }
        m_visible = false;
        m_currentContainer = null;
    }

    /// <summary>A right click on an item of the player's inventory while the screen is open: the player uses it.</summary>
    public void OnRightClickItem(ItemDrop.ItemData item)
    {
        Player player = Player.m_localPlayer;
        if (m_visible && player != null && item != null)
        {
            player.UseItem(player.GetInventory(), item, true);
        }
    }

    /// <summary>The tooltip the pointer shows over a slot of the player's inventory: the item's name and its text.</summary>
    public string m_tooltipTopic = string.Empty;
    public string m_tooltipText = string.Empty;

    /// <summary>The pointer rests on a slot of the player's inventory while the screen is open: the item there shows its
    /// tooltip (as an item carried, not a recipe: at its own quality); an empty slot shows none.</summary>
    public void OnHoverSlot(int x, int y)
    {
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData item = m_visible && player != null ? player.GetInventory().GetItemAt(x, y) : null;
        m_tooltipTopic = item != null ? Localization.instance.Localize(item.m_shared.m_name) : string.Empty;
        m_tooltipText = item != null ? Localization.instance.Localize(item.GetTooltip()) : string.Empty;
    }

    /// <summary>Rebuilds the recipe list: the player's available recipes to make new (not at an upgrade station), and
    /// for each the items of it the player carries that can be upgraded here.</summary>
    public void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        m_availableRecipes.Clear();
        if (player == null)
        {
            return;
        }
        var recipes = new List<Recipe>();
        player.GetAvailableRecipes(ref recipes);
        foreach (Recipe recipe in recipes)
        {
            if (recipe == null || recipe.m_item == null)
            {
                continue;
            }
            if (FitsStation(player, recipe, 1))
            {
                m_availableRecipes.Add(new RecipeDataPair(recipe, null, null, player.HaveRequirements(recipe, false, 1, 1)));
            }
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && FitsStation(player, recipe, item.m_quality + 1))
                {
                    bool canUpgrade = player.HaveRequirements(recipe, false, item.m_quality + 1, 1);
                    m_availableRecipes.Add(new RecipeDataPair(recipe, item, null, canUpgrade));
                }
            }
        }
        Recipe selected = m_selectedRecipe.Recipe;
        if (selected != null && !m_availableRecipes.Exists(p => p.Recipe == selected))
        {
            m_selectedRecipe = default;
        }
        UpdateRecipe(player, 0f);
    }

    /// <summary>Selects the recipe at the list index.</summary>
    public void SetRecipe(int index, bool center)
    {
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default;
        m_selectedVariant = 0;
        if (Player.m_localPlayer != null)
        {
            UpdateRecipe(Player.m_localPlayer, 0f);
        }
    }

    /// <summary>Shows the selected recipe: name, tooltip text, its requirement rows, and whether the craft button
    /// works.</summary>
    public void UpdateRecipe(Player player, float dt)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        if (recipe == null || recipe.m_item == null)
        {
            m_recipeName.text = string.Empty;
            m_recipeDecription.text = string.Empty;
            m_craftButton.interactable = false;
            foreach (GameObject row in m_recipeRequirementList)
            {
                row.SetActive(false);
            }
            return;
        }
        ItemDrop.ItemData upgrade = m_selectedRecipe.ItemData;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        ItemDrop.ItemData data = recipe.m_item.m_itemData;
        m_recipeName.text = Localization.instance.Localize(data.m_shared.m_name);
        m_recipeDecription.text = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(data, quality, true, 0f, -1, false));
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            Transform row = m_recipeRequirementList[i].transform;
            if (i >= recipe.m_resources.Length || !SetupRequirement(row, recipe.m_resources[i], player, true, quality, 1))
            {
                row.gameObject.SetActive(false);
            }
        }
        m_craftButton.interactable = player != null && FitsStation(player, recipe, quality)
            && (player.HaveRequirements(recipe, false, quality, 1) || player.NoCostCheat());
    }

    /// <summary>Sets up one requirement row (the resource's name and the amount needed, red when the inventory holds
    /// less); false, and the row stays hidden, for no resource, no amount or a resource that does not count at the
    /// player's station.</summary>
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        if (req == null || req.m_resItem == null
            || (player != null && !Player.CountsAt(req, craft ? player.GetCurrentCraftingStation() : null)))
        {
            return false;
        }
        int amount = req.GetAmount(quality) * craftMultiplier;
        if (amount <= 0)
        {
            return false;
        }
        if (elementRoot != null)
        {
            elementRoot.gameObject.SetActive(true);
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            TMP_Text label = elementRoot.Find("res_name")?.GetComponent<TMP_Text>();
            if (label != null)
            {
                label.text = Localization.instance.Localize(name);
            }
            TMP_Text text = elementRoot.Find("res_amount")?.GetComponent<TMP_Text>();
            if (text != null)
            {
                text.text = amount.ToString();
                text.color = player == null || player.GetInventory().CountItems(name) >= amount ? Color.white : Color.red;
            }
        }
        return true;
    }

    /// <summary>Whether the quality can be made at the player's station: refining past the item's top quality at an
    /// upgrade station only, everything up to the top elsewhere.</summary>
    private static bool FitsStation(Player player, Recipe recipe, int quality)
    {
        CraftingStation station = player.GetCurrentCraftingStation();
        bool pastTop = quality > recipe.m_item.m_itemData.m_shared.m_maxQuality;
        return station != null && station.m_upgrader ? pastTop : !pastTop;
    }

    /// <summary>The craft button: crafts (or upgrades) the selected recipe when the button works.</summary>
    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_selectedRecipe.Recipe == null)
        {
            return;
        }
        UpdateRecipe(player, 0f);
        if (!m_craftButton.interactable)
        {
            return;
        }
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftVariant = m_selectedVariant;
        m_multiCrafting = false;
        DoCrafting(player);
    }

    /// <summary>Crafts (or upgrades) the chosen recipe when the player has what it needs at the station: pays first,
    /// then makes the item or raises the held item's quality. Refining past the top quality succeeds at the upgrade
    /// resource's chance; a failed try may break the item (its break chance). A made item raises the station's
    /// crafting skill.</summary>
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (player == null || recipe == null || recipe.m_item == null)
        {
            return;
        }
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        if (!FitsStation(player, recipe, quality))
        {
            return;
        }
        if (!player.HaveRequirements(recipe, false, quality, 1) && !player.NoCostCheat())
        {
            return;
        }
        Inventory inventory = player.GetInventory();
        if (upgrade != null ? !inventory.ContainsItem(upgrade) : !inventory.CanAddItem(recipe.m_item.gameObject, recipe.m_amount))
        {
            return;
        }
        if (!player.NoCostCheat())
        {
            player.ConsumeResources(recipe.m_resources, quality, -1, 1);
        }
        m_craftRecipe = null;
        m_craftUpgradeItem = null;
        CraftingStation station = player.GetCurrentCraftingStation();
        Piece.Requirement refiner = station != null && station.m_upgrader
            ? Array.Find(recipe.m_resources, r => r != null && r.m_upgraderResource && r.m_resItem != null)
            : null;
        if (refiner != null && UnityEngine.Random.value >= refiner.m_resItem.m_itemData.m_shared.m_upgradeChance)
        {
            if (UnityEngine.Random.value < refiner.m_resItem.m_itemData.m_shared.m_breakChance)
            {
                inventory.RemoveItem(upgrade);
            }
            player.Message(MessageHud.MessageType.Center, "$msg_upgrader_fail");
            UpdateCraftingPanel(false);
            return;
        }
        if (upgrade != null)
        {
            upgrade.m_quality = quality;
            upgrade.m_durability = upgrade.GetMaxDurability();
            inventory.Changed();
            if (refiner != null)
            {
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_upgrader_success",
                    Localization.instance.Localize(upgrade.m_shared.m_name), quality.ToString()));
            }
        }
        else
        {
            inventory.AddItem(recipe.m_item.gameObject, recipe.m_amount);
        }
        if (station != null)
        {
            station.m_craftItemDoneEffects?.Create(player.transform.position, Quaternion.identity);
            player.RaiseSkill(station.m_craftingSkill, 1f);
        }
        UpdateCraftingPanel(false);
    }

    /// <summary>Whether the item can be repaired at the player's current station.</summary>
    public bool CanRepair(ItemDrop.ItemData item)
    {
        Player player = Player.m_localPlayer;
        if (player == null || item == null || !item.m_shared.m_canBeReparied)
        {
            return false;
        }
        // Without building costs (the cheat) anything that can be repaired is, station or not.
        if (player.NoCostCheat())
        {
            return true;
        }
        CraftingStation station = player.GetCurrentCraftingStation();
        if (station == null || ObjectDB.instance == null)
        {
            return false;
        }
        Recipe recipe = ObjectDB.instance.GetRecipe(item);
        if (recipe == null)
        {
            return false;
        }
        CraftingStation needed = recipe.m_craftingStation != null ? recipe.m_craftingStation : recipe.m_repairStation;
        return needed != null && needed.m_name == station.m_name && station.GetLevel() >= recipe.GetRequiredStationLevel(item.m_quality);
    }
}

/// <summary>The in-game overlay: build menu and hiding.</summary>
public partial class Hud : MonoBehaviour
{
    public static Hud instance;

    /// <summary>The build menu (its lists follow the local player's build tool).</summary>
    public BuildMenu m_buildUi = new BuildMenu();

    private bool m_userHidden;
    private bool m_pieceSelectionVisible;

    public virtual void Awake()
    {
        instance = this;
    }

    public virtual void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionVisible;

    public static void HidePieceSelection()
    {
        if (instance != null)
        {
            instance.m_pieceSelectionVisible = false;
        }
    }

    /// <summary>Opens or closes the build menu; opening fills it from the local player's build tool.</summary>
    public void TogglePieceSelection()
    {
        m_pieceSelectionVisible = !m_pieceSelectionVisible;
        if (m_pieceSelectionVisible && Player.m_localPlayer != null)
        {
            m_buildUi.Fill(Player.m_localPlayer.m_buildPieces);
        }
    }

    /// <summary>The local player's status icons as shown: each status's name token and its icon text.</summary>
    public List<KeyValuePair<string, string>> m_statusTexts = new List<KeyValuePair<string, string>>();

    /// <summary>The crosshair's text: what the local player aims at says what it is and what can be done with it.</summary>
    public string m_hoverText = string.Empty;

    /// <summary>Each frame: the status icons of the local player.</summary>
    public virtual void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null && player.GetSEMan() != null)
        {
            UpdateStatusEffects(player.GetSEMan().GetStatusEffects());
        }
    }

    /// <summary>Each frame, once the player has aimed: the crosshair's text of what it aims at.</summary>
    public virtual void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        GameObject hover = player != null ? player.GetHoverObject() : null;
        Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverText = hoverable != null ? hoverable.GetHoverText() : string.Empty;
    }

    /// <summary>Shows one icon per status with its text (time left, comfort ...).</summary>
    public void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        m_statusTexts.Clear();
        foreach (StatusEffect effect in statusEffects)
        {
            if (effect != null)
            {
                m_statusTexts.Add(new KeyValuePair<string, string>(effect.m_name, effect.GetIconText()));
            }
        }
    }
}

/// <summary>The build menu: one piece list per build tool, with a tab (tag) per category.</summary>
public class BuildMenu
{
    public List<PieceList> m_pieceLists = new List<PieceList>();
    public int m_currentPieceList;
    public int m_selectedTag;

    /// <summary>Shows the pieces of the table.</summary>
    public void Fill(PieceTable table)
    {
        m_pieceLists.Clear();
        m_currentPieceList = 0;
        m_pieceLists.Add(new PieceList(table));
    }

    public void OnSelectTag(int tag) => m_selectedTag = tag;
}

/// <summary>The pieces of one build tool, grouped by category.</summary>
public class PieceList
{
    private readonly PieceTable m_table;
    private readonly List<Piece.PieceCategory> m_tags = new List<Piece.PieceCategory>();

    public PieceList(PieceTable table)
    {
        m_table = table;
        if (table == null)
        {
            return;
        }
        foreach (Piece piece in table.m_availablePieces)
        {
            if (piece != null && !piece.m_repairPiece && !piece.m_removePiece && !m_tags.Contains(piece.m_category))
            {
                m_tags.Add(piece.m_category);
            }
        }
        m_tags.Sort();
    }

    public int TagCount => m_tags.Count;

    public int GetTagIdByIndex(int index) => index >= 0 && index < m_tags.Count ? (int)m_tags[index] : -1;

    public string GetTagDisplayName(int index)
    {
        if (index < 0 || index >= m_tags.Count)
        {
            return string.Empty;
        }
        return m_table != null ? m_table.GetCategoryLabel(m_tags[index]) : m_tags[index].ToString();
    }

    /// <summary>The available pieces of the tag's category; repair and remove tools are in every tab.</summary>
    public void GetAvailablePiecesWithTag(int tag, PieceTable table, List<Piece> pieces)
    {
        PieceTable source = table ?? m_table;
        if (source == null)
        {
            return;
        }
        foreach (Piece piece in source.m_availablePieces)
        {
            if (piece != null && (piece.m_repairPiece || piece.m_removePiece || (int)piece.m_category == tag))
            {
                pieces.Add(piece);
            }
        }
    }
}

/// <summary>Messages on screen (centre and top left).</summary>
public partial class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;

    /// <summary>Every message shown, oldest first (type and text).</summary>
    public List<KeyValuePair<MessageType, string>> m_shownMessages = new List<KeyValuePair<MessageType, string>>();

    public virtual void Awake()
    {
        instance = this;
        if (m_messageText == null)
        {
            m_messageText = new GameObject("MessageText").AddComponent<TextMeshProUGUI>();
            m_messageText.transform.SetParent(transform, false);
        }
        if (m_messageCenterText == null)
        {
            m_messageCenterText = new GameObject("MessageCenterText").AddComponent<TextMeshProUGUI>();
            m_messageCenterText.transform.SetParent(transform, false);
        }
    }

    public virtual void Start()
    {
        RegisterRoutedRpc();
    }

    public virtual void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Lets other machines show a message here (routed RPC "ShowMessage": type, text).</summary>
    public void RegisterRoutedRpc()
    {
        ZRoutedRpc.instance?.Register<int, string>("ShowMessage", RPC_ShowMessage);
    }

    public void RPC_ShowMessage(long sender, int type, string text)
    {
        ShowMessage((MessageType)type, text);
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance.Localize(text ?? string.Empty);
        if (amount > 1)
        {
            shown += " x" + amount;
        }
        m_shownMessages.Add(new KeyValuePair<MessageType, string>(type, shown));
        if (type == MessageType.Center)
        {
            m_messageCenterText.text = shown;
        }
        else
        {
            m_messageText.text = shown;
        }
    }
}

/// <summary>The map with its pins.</summary>
public partial class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon3
    }

    public class PinData
    {
        public string m_name = string.Empty;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
    }

    public static Minimap instance;

    public List<PinData> m_pins = new List<PinData>();

    public virtual void Awake()
    {
        instance = this;
    }

    public virtual void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    {
        var pin = new PinData
        {
            m_name = name ?? string.Empty,
            m_type = type,
            m_pos = pos,
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_author = author
        };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

/// <summary>
/// The raven guide: texts queued for the raven (temp texts), perches (guide points) with their texts (static texts).
/// While tutorials are on, a raven that is away takes the best text it has not told (highest priority; queued texts
/// first, then the nearest perch) and lands with it: a queued text a few metres in front of the local player, a perch's
/// text on its guide point once the player comes within <see cref="m_spawnDistance"/>. The player reads it by
/// interacting: the text's key counts as seen (Player.SetSeenTutorial), its label as known, and a queued text leaves
/// the queue; then the raven flies off. It also flies off when its text is gone or the player went far away.
/// </summary>
public partial class Raven : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class RavenText
    {
        public bool m_alwaysSpawn = true;
        public bool m_munin;
        public int m_priority;
        public string m_key = string.Empty;
        public string m_topic = string.Empty;
        public string m_label = string.Empty;
        public string m_text = string.Empty;
        public bool m_isTutorial;
        public bool m_static;
        public GuidePoint m_guidePoint;
    }

    public static List<RavenText> m_tempTexts = new List<RavenText>();
    public static List<RavenText> m_staticTexts = new List<RavenText>();
    public static bool m_tutorialsEnabled = true;

    private static Raven s_instance;

    public bool m_isMunin;
    public GameObject m_visual;
    public float m_spawnDistance = 20f;
    public float m_landAhead = 3f;
    [NonSerialized]
    public Animator m_animator;
    [NonSerialized]
    public RavenText m_currentText;
    [NonSerialized]
    public bool m_hasTalked;
    [NonSerialized]
    public bool m_dialogShown;

    [NonSerialized]
    private bool m_spawned;
    [NonSerialized]
    private bool m_flying;

    public virtual void Awake()
    {
        if (!m_isMunin)
        {
            s_instance = this;
        }
        m_animator = GetComponentInChildren<Animator>();
    }

    public virtual void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public static bool IsInstantiated() => s_instance != null;

    /// <summary>Queues a text for the raven (once per key).</summary>
    public static void AddTempText(string key, string topic, string text, string label, bool munin)
    {
        if (key == null || m_tempTexts.Exists(t => t.m_key == key))
        {
            return;
        }
        m_tempTexts.Add(new RavenText
        {
            m_key = key,
            m_topic = topic,
            m_text = text,
            m_label = label,
            m_munin = munin,
            m_static = false
        });
    }

    public static void RegisterStaticText(RavenText text)
    {
        if (text != null && !m_staticTexts.Contains(text))
        {
            m_staticTexts.Add(text);
        }
    }

    public static void UnregisterStaticText(RavenText text) => m_staticTexts.Remove(text);

    public bool IsSpawned() => m_spawned;

    public bool IsFlying() => m_flying;

    public bool IsAway() => !m_spawned && !m_flying;

    /// <summary>Each frame: a raven with a text stays until it is read, gone or left behind; one that is away lands
    /// with the next text.</summary>
    public virtual void Update()
    {
        Player player = Player.m_localPlayer;
        if (m_currentText != null)
        {
            if (m_hasTalked || !player || !IsAvailable(m_currentText, player)
                || Vector3.Distance(player.transform.position, transform.position) > m_spawnDistance * 1.5f)
            {
                m_currentText = null;
                m_hasTalked = false;
                m_dialogShown = false;
                FlyAway();
            }
            return;
        }
        if (!player || !m_tutorialsEnabled)
        {
            return;
        }
        RavenText text = GetBestText(player);
        if (text == null)
        {
            return;
        }
        m_currentText = text;
        Vector3 point;
        if (text.m_static)
        {
            point = text.m_guidePoint.transform.position;
        }
        else
        {
            Vector3 ahead = player.transform.forward;
            ahead.y = 0f;
            point = player.transform.position + (ahead.sqrMagnitude > 0f ? ahead.normalized : Vector3.forward) * m_landAhead;
            point.y = ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(point) : player.transform.position.y;
        }
        Spawn(point);
    }

    /// <summary>A text this raven tells and the player has not had: queued, or on a working perch near the player.</summary>
    public bool IsAvailable(RavenText text, Player player)
    {
        if (text == null || text.m_munin != m_isMunin || (!text.m_alwaysSpawn && player.HaveSeenTutorial(text.m_key)))
        {
            return false;
        }
        if (!text.m_static)
        {
            return m_tempTexts.Contains(text);
        }
        return m_staticTexts.Contains(text) && text.m_guidePoint && text.m_guidePoint.isActiveAndEnabled
            && Vector3.Distance(player.transform.position, text.m_guidePoint.transform.position) <= m_spawnDistance;
    }

    /// <summary>The text to land with: the highest priority; perches near the player before queued texts, the nearest
    /// perch first.</summary>
    public RavenText GetBestText(Player player)
    {
        RavenText best = null;
        float bestDistance = float.MaxValue;
        foreach (RavenText text in m_staticTexts)
        {
            if (!IsAvailable(text, player))
            {
                continue;
            }
            float distance = Vector3.Distance(player.transform.position, text.m_guidePoint.transform.position);
            if (best == null || text.m_priority > best.m_priority || (text.m_priority == best.m_priority && distance < bestDistance))
            {
                best = text;
                bestDistance = distance;
            }
        }
        foreach (RavenText text in m_tempTexts)
        {
            if (IsAvailable(text, player) && (best == null || text.m_priority > best.m_priority))
            {
                best = text;
            }
        }
        return best;
    }

    /// <summary>Lands at a point (shows the bird there).</summary>
    public void Spawn(Vector3 point)
    {
        transform.position = point;
        m_spawned = true;
        m_flying = false;
        if (m_visual != null)
        {
            m_visual.SetActive(true);
        }
    }

    public void FlyAway(bool forceTeleport = false)
    {
        m_spawned = false;
        m_flying = false;
        if (m_visual != null)
        {
            m_visual.SetActive(false);
        }
    }

    public string GetHoverText() => m_currentText != null ? Localization.instance.Localize(m_currentText.m_topic) : string.Empty;

    public string GetHoverName() => m_currentText != null ? Localization.instance.Localize(m_currentText.m_topic) : string.Empty;

    /// <summary>Reads out the current text: it counts as seen and known, and leaves the queue.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_currentText == null || m_hasTalked)
        {
            return false;
        }
        m_hasTalked = true;
        m_dialogShown = true;
        if (character is Player player)
        {
            if (!string.IsNullOrEmpty(m_currentText.m_label))
            {
                player.AddKnownText(m_currentText.m_label, m_currentText.m_text);
            }
            if (!string.IsNullOrEmpty(m_currentText.m_key))
            {
                player.SetSeenTutorial(m_currentText.m_key);
            }
        }
        if (m_animator != null)
        {
            m_animator.SetTrigger("talk");
        }
        if (!m_currentText.m_static)
        {
            m_tempTexts.Remove(m_currentText);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A perch for the raven with its text; the first perch brings the raven into the world.</summary>
public partial class GuidePoint : MonoBehaviour
{
    public GameObject m_ravenPrefab;
    public Raven.RavenText m_text = new Raven.RavenText();

    public virtual void Start()
    {
        if (m_text != null && !string.IsNullOrEmpty(m_text.m_key))
        {
            m_text.m_static = true;
            m_text.m_guidePoint = this;
            Raven.RegisterStaticText(m_text);
            if (!Raven.IsInstantiated() && m_ravenPrefab != null)
            {
                Instantiate(m_ravenPrefab, transform.position, Quaternion.identity);
            }
        }
    }

    public virtual void OnDestroy()
    {
        if (m_text != null)
        {
            Raven.UnregisterStaticText(m_text);
        }
    }
}

/// <summary>The tutorial texts and the raven prefab.</summary>
public partial class Tutorial : MonoBehaviour
{
    public static Tutorial instance;

    public GameObject m_ravenPrefab;

    public virtual void Awake()
    {
        instance = this;
    }

    public virtual void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

/// <summary>Sound mixing (nothing is played).</summary>
public partial class AudioMan : MonoBehaviour
{
    public static AudioMan instance;

    public UnityEngine.Audio.AudioMixerGroup m_ambientMixer;

    public virtual void Awake()
    {
        instance = this;
    }

    public virtual void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

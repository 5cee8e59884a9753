// Stand-in for the game's traders (Trader with its offers, wanted items and dialog; StoreGui, the shop screen;
// LookAt, the head turn): only what the plug-in calls. Buying pays coins from the player's inventory.
//
// The shop (StoreGui): a trader's Interact opens it (Show); it lists the offers that Trader.GetAvailableItems gives, one
// row each with its price; a row is picked (SelectItem) and bought (BuySelectedItem). Selling (SellItem) sells the
// first of the player's valuables (Inventory.GetValuableItems), the whole stack, for its value in coins.
// Patch targets reached here:
//   Trader.Interact (HuginPatches) <- the player interacts with the trader (Player.Interact on what it aims at)
//   Trader.GetAvailableItems (Patches, HerbShopPatches) <- the shop's list (Show, after each purchase)
//   Trader.UseItem (Patches, RitesPatches) <- the player uses an item on the trader it aims at (Humanoid.UseItem)
//   Trader.Start (Patches, SecretPatches), Trader.Update (Patches) <- the frame loop
//   Inventory.GetValuableItems (SecretPatches: unread scrolls are not sold) <- the shop's sell button (SellItem)
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>A merchant: sells items, takes wanted items, talks.</summary>
public partial class Trader : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>One offer in the shop.</summary>
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = string.Empty;
        public string m_buyKey = string.Empty;
        public string m_name = string.Empty;
        public string m_tooltip = string.Empty;
        public Sprite m_icon;
        public string m_incrementKey = string.Empty;
        public int m_incrementAmount = 1;
        public EffectList m_buyPlayerEffects = new EffectList();
    }

    /// <summary>An item the trader takes.</summary>
    [Serializable]
    public class TraderUseItem
    {
        public ItemDrop m_prefab;
        public string m_setsGlobalKey = string.Empty;
        public bool m_removesItem = true;
        public string m_dialog = string.Empty;
    }

    public enum KeyCheck
    {
        AllSet
    }

    public enum TextPlacement
    {
        Last
    }

    /// <summary>Lines the trader says only when keys are (not) set.</summary>
    [Serializable]
    public class ConditionalDialog
    {
        public List<string> m_keyConditions = new List<string>();
        public KeyCheck m_keyCheck = KeyCheck.AllSet;
        public bool m_whenKeyNotSet;
        public TextPlacement m_textPlacement = TextPlacement.Last;
        public List<string> m_dialog = new List<string>();
    }

    public string m_name = "Haldor";
    public float m_standRange = 15f;
    public float m_greetRange = 5f;
    public float m_byeRange = 5f;
    public float m_hideDialogDelay = 5f;
    public float m_randomTalkInterval = 30f;
    public float m_dialogHeight = 1.5f;
    public float m_hoverOffset;
    public List<TradeItem> m_items = new List<TradeItem>();
    public List<TraderUseItem> m_useItems = new List<TraderUseItem>();
    public List<string> m_randomTalk = new List<string>();
    public List<string> m_randomGreets = new List<string>();
    public List<string> m_randomGoodbye = new List<string>();
    public List<string> m_randomStartTrade = new List<string>();
    public List<string> m_randomBuy = new List<string>();
    public List<string> m_randomSell = new List<string>();
    public List<string> m_randomGiveItemNo = new List<string>();
    public List<string> m_randomUseItemAlreadyRecieved = new List<string>();
    public List<ConditionalDialog> m_randomTalkConditionals = new List<ConditionalDialog>();
    public EffectList m_randomTalkFX = new EffectList();
    public EffectList m_randomGreetFX = new EffectList();
    public EffectList m_randomGoodbyeFX = new EffectList();
    public EffectList m_randomStartTradeFX = new EffectList();
    public EffectList m_randomBuyFX = new EffectList();
    public EffectList m_randomSellFX = new EffectList();

    [NonSerialized]
    public Animator m_animator;
    [NonSerialized]
    public LookAt m_lookAt;

    /// <summary>The last line the trader said (after localization).</summary>
    [NonSerialized]
    public string m_lastSaid = string.Empty;

    [NonSerialized]
    private bool m_didGreet;
    [NonSerialized]
    private float m_randomTalkTimer;

    public void Start()
    {
        m_animator = GetComponentInChildren<Animator>();
        m_lookAt = GetComponentInChildren<LookAt>();
    }

    /// <summary>Greets, says goodbye and talks now and then when the local player is near.</summary>
    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        float distance = Vector3.Distance(player.transform.position, transform.position);
        if (m_lookAt != null)
        {
            m_lookAt.SetLoockAtTarget(distance < m_standRange ? player.transform.position : transform.position + transform.forward);
        }
        if (!m_didGreet && distance < m_greetRange)
        {
            m_didGreet = true;
            Say(m_randomGreets, "Greet");
            m_randomGreetFX?.Create(transform.position, Quaternion.identity);
        }
        else if (m_didGreet && distance > m_byeRange)
        {
            m_didGreet = false;
            Say(m_randomGoodbye, "Greet");
            m_randomGoodbyeFX?.Create(transform.position, Quaternion.identity);
        }
        m_randomTalkTimer += Time.deltaTime;
        if (m_randomTalkTimer > m_randomTalkInterval && distance < m_standRange)
        {
            m_randomTalkTimer = 0f;
            Say(m_randomTalk, "Talk");
            m_randomTalkFX?.Create(transform.position, Quaternion.identity);
        }
    }

    /// <summary>The offers the local player may buy now: required world key set, buy key not yet owned.</summary>
    public List<TradeItem> GetAvailableItems()
    {
        var list = new List<TradeItem>();
        Player player = Player.m_localPlayer;
        foreach (TradeItem item in m_items)
        {
            if (item == null)
            {
                continue;
            }
            if (!string.IsNullOrEmpty(item.m_requiredGlobalKey)
                && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey)))
            {
                continue;
            }
            if (!string.IsNullOrEmpty(item.m_buyKey) && player != null && player.HaveUniqueKey(item.m_buyKey))
            {
                continue;
            }
            list.Add(item);
        }
        return list;
    }

    /// <summary>Says one of the lines (picked at random).</summary>
    public void Say(List<string> texts, string trigger)
    {
        if (texts == null || texts.Count == 0)
        {
            return;
        }
        Say(texts[UnityEngine.Random.Range(0, texts.Count)], trigger);
    }

    public void Say(string text, string trigger)
    {
        m_lastSaid = Localization.instance.Localize(text ?? string.Empty);
        // The line shows in a bubble over the trader (the bubble holds the line as given and translates it to show it).
        if (Chat.instance != null)
        {
            Chat.instance.SetNpcText(gameObject, Vector3.up * m_dialogHeight, 20f, m_hideDialogDelay, m_name, text ?? string.Empty, false);
        }
        if (m_animator != null && !string.IsNullOrEmpty(trigger))
        {
            m_animator.SetTrigger(trigger);
        }
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact");

    public string GetHoverName() => Localization.instance.Localize(m_name);

    /// <summary>Opens the shop.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        if (StoreGui.instance != null)
        {
            StoreGui.instance.Show(this);
        }
        Say(m_randomStartTrade, "Talk");
        m_randomStartTradeFX?.Create(transform.position, Quaternion.identity);
        return true;
    }

    /// <summary>Takes an item the trader wants: sets its world key, removes it when asked to, says its line.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null)
        {
            return false;
        }
        foreach (TraderUseItem use in m_useItems)
        {
            if (use == null || use.m_prefab == null || use.m_prefab.m_itemData.m_shared.m_name != item.m_shared.m_name)
            {
                continue;
            }
            if (!string.IsNullOrEmpty(use.m_setsGlobalKey) && ZoneSystem.instance != null)
            {
                if (ZoneSystem.instance.GetGlobalKey(use.m_setsGlobalKey))
                {
                    Say(m_randomUseItemAlreadyRecieved, "Talk");
                    return true;
                }
                ZoneSystem.instance.SetGlobalKey(use.m_setsGlobalKey);
            }
            if (use.m_removesItem)
            {
                user?.GetInventory()?.RemoveItem(item, 1);
            }
            Say(use.m_dialog, "Talk");
            return true;
        }
        Say(m_randomGiveItemNo, "Talk");
        return false;
    }

    /// <summary>Called by the shop after a sale.</summary>
    public void OnBought(TradeItem item)
    {
        Say(m_randomBuy, "Buy");
        m_randomBuyFX?.Create(transform.position, Quaternion.identity);
    }

    /// <summary>Called by the shop after the player sold something.</summary>
    public void OnSold()
    {
        Say(m_randomSell, "Sell");
        m_randomSellFX?.Create(transform.position, Quaternion.identity);
    }
}

/// <summary>Turns a head towards a target (visual only).</summary>
public partial class LookAt : MonoBehaviour
{
    public Vector3 m_lookAtTarget;
    public float m_weight = 1f;

    public void SetLoockAtTarget(Vector3 target) => m_lookAtTarget = target;
}

/// <summary>The shop screen of a trader.</summary>
public partial class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    /// <summary>Name of the coin item (shared name).</summary>
    public string m_coinName = "$item_coins";

    public GameObject m_listElement;
    public Trader.TradeItem m_selectedItem;

    public Trader m_trader;
    public List<GameObject> m_itemList = new List<GameObject>();

    /// <summary>The offers the rows show, in the same order.</summary>
    [NonSerialized]
    public List<Trader.TradeItem> m_shownItems = new List<Trader.TradeItem>();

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

    public static bool IsVisible() => instance != null && instance.m_trader != null;

    /// <summary>Opens the shop of the trader: one row per available offer.</summary>
    public void Show(Trader trader)
    {
        m_trader = trader;
        FillList();
    }

    public void Hide()
    {
        m_trader = null;
        m_selectedItem = null;
        foreach (GameObject row in m_itemList)
        {
            UnityEngine.Object.Destroy(row);
        }
        m_itemList.Clear();
    }

    private void FillList()
    {
        foreach (GameObject row in m_itemList)
        {
            UnityEngine.Object.Destroy(row);
        }
        m_itemList.Clear();
        m_shownItems.Clear();
        if (m_trader == null)
        {
            return;
        }
        m_shownItems.AddRange(m_trader.GetAvailableItems());
        foreach (Trader.TradeItem item in m_shownItems)
        {
            string name = item.m_prefab != null ? item.m_prefab.m_itemData.m_shared.m_name : item.m_name;
            GameObject row = m_listElement != null ? UnityEngine.Object.Instantiate(m_listElement) : new GameObject("ItemElement");
            row.name = Localization.instance.Localize(name ?? string.Empty);
            var price = new GameObject("price");
            price.transform.SetParent(row.transform, false);
            price.AddComponent<TextMeshProUGUI>().text = item.m_price.ToString();
            m_itemList.Add(row);
        }
        if (m_selectedItem == null && m_itemList.Count > 0)
        {
            m_selectedItem = m_shownItems[0];
        }
    }

    /// <summary>Picks the offer of the row at the index (nothing when there is no such row).</summary>
    public void SelectItem(int index, bool center)
    {
        m_selectedItem = index >= 0 && index < m_shownItems.Count ? m_shownItems[index] : null;
    }

    /// <summary>What the sell button sells: the first of the player's valuables (null when there is none).</summary>
    public ItemDrop.ItemData GetSellableItem()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return null;
        }
        var valuables = new List<ItemDrop.ItemData>();
        player.GetInventory().GetValuableItems(valuables);
        return valuables.Count > 0 ? valuables[0] : null;
    }

    /// <summary>The sell button: the sellable stack goes, its value in coins comes into the inventory.</summary>
    public void SellItem()
    {
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData item = GetSellableItem();
        GameObject coins = ObjectDB.instance?.m_items.Find(p => p && p.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name == m_coinName);
        if (player == null || item == null || coins == null)
        {
            return;
        }
        int value = item.m_shared.m_value * item.m_stack;
        Inventory inventory = player.GetInventory();
        inventory.RemoveItem(item);
        inventory.AddItem(coins, value);
        m_trader?.OnSold();
    }

    public int GetPlayerCoins()
    {
        Player player = Player.m_localPlayer;
        return player != null ? player.GetInventory().CountItems(m_coinName) : 0;
    }

    /// <summary>Buys the selected offer: pays the coins, gives the item (or raises the increment key), stores the buy key.</summary>
    public void BuySelectedItem()
    {
        Player player = Player.m_localPlayer;
        Trader.TradeItem item = m_selectedItem;
        if (player == null || item == null || GetPlayerCoins() < item.m_price)
        {
            return;
        }
        Inventory inventory = player.GetInventory();
        if (item.m_prefab != null)
        {
            if (!inventory.CanAddItem(item.m_prefab.gameObject, item.m_stack))
            {
                return;
            }
            inventory.AddItem(item.m_prefab.gameObject, item.m_stack);
        }
        if (!string.IsNullOrEmpty(item.m_incrementKey))
        {
            int value = player.TryGetUniqueKeyValue(item.m_incrementKey, out string text) && int.TryParse(text, out int parsed) ? parsed : 0;
            player.RemoveUniqueKeyValue(item.m_incrementKey);
            player.AddUniqueKeyValue(item.m_incrementKey, (value + item.m_incrementAmount).ToString());
        }
        if (!string.IsNullOrEmpty(item.m_buyKey))
        {
            player.AddUniqueKey(item.m_buyKey);
        }
        inventory.RemoveItem(m_coinName, item.m_price);
        item.m_buyPlayerEffects?.Create(player.transform.position, Quaternion.identity);
        m_trader?.OnBought(item);
        FillList();
    }
}

// Stand-in for the game's Container (chests): only what the plug-in calls. The inventory lives in memory with
// the object; default items are added once (marked in the ZDO).
//
// Patch targets reached here:
//   Container.RPC_OpenResponse (HuntMeads) <- opening a chest (Container.Interact, RPC_RequestOpen)
//   Container.AddDefaultItems (SecretPatches, LootPatches, MysteryPatches) <- a chest's first wake (Awake)
//   Container.GetHoverText (LootPatches) <- the crosshair's text of what the player aims at (Hud.LateUpdate)
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A chest with an inventory.</summary>
public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting
    {
        Group,
        Public
    }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_open;
    public GameObject m_closed;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public Piece m_piece;
    [NonSerialized]
    public Inventory m_inventory;
    [NonSerialized]
    public bool m_inUse;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenResponse);
        if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems, false))
        {
            AddDefaultItems();
            m_nview.GetZDO().Set(ZDOVars.s_addedDefaultItems, true);
        }
    }

    /// <summary>Fills the chest with what its default table rolls.</summary>
    public void AddDefaultItems()
    {
        if (m_defaultItems == null)
        {
            return;
        }
        foreach (GameObject item in m_defaultItems.GetDropList())
        {
            if (item != null)
            {
                m_inventory.AddItem(item, 1);
            }
        }
        Save();
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Marks the content as stored in the ZDO (the items themselves stay with the object).</summary>
    public void Save()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_items, BitConverter.GetBytes(m_inventory.NrOfItems()));
        }
    }

    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse) => m_inUse = inUse;

    /// <summary>Whether the player may open the chest (public chests: everyone; private: its builder).</summary>
    public bool CheckAccess(long playerID)
    {
        if (m_privacy == PrivacySetting.Public || m_piece == null)
        {
            return true;
        }
        long creator = m_piece.GetCreator();
        return creator == 0L || creator == playerID;
    }

    /// <summary>Empties the chest onto the ground.</summary>
    public void DropAllItems()
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
        {
            Vector3 at = transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f;
            ItemDrop.DropItem(item, 0, at, Quaternion.identity);
            m_inventory.RemoveItem(item);
        }
        Save();
    }

    public string GetHoverText()
    {
        string text = m_name;
        if (m_inventory != null && m_inventory.NrOfItems() == 0)
        {
            text += " ( $piece_container_empty )";
        }
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player) || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        m_nview.InvokeRPC("RequestOpen", player.GetPlayerID());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void RPC_RequestOpen(long uid, long playerID)
    {
        bool granted = !m_inUse && CheckAccess(playerID);
        m_nview.InvokeRPC(uid, "OpenRespons", granted);
    }

    /// <summary>The answer to an open request: on yes the chest opens in the inventory screen.</summary>
    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (!granted || Player.m_localPlayer == null)
        {
            return;
        }
        m_inUse = true;
        if (m_open != null)
        {
            m_open.SetActive(true);
        }
        if (m_closed != null)
        {
            m_closed.SetActive(false);
        }
        m_openEffects?.Create(transform.position, transform.rotation);
        if (InventoryGui.instance != null)
        {
            InventoryGui.instance.Show(this);
        }
    }
}

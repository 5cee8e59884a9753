/*
 * Gives each dwarf trader prefab listed in Guest.DvergrShops a Trader component once Jotunn
 * reports that prefabs are registered. Init must subscribe before that event fires. The done flag
 * keeps Setup to a single run even if the event fires again. Prefabs that are missing or already
 * carry a Trader are skipped. The component gets localisation tokens, 5 m ranges and timings,
 * while item lists and effect lists stay empty.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Elvatec.Content
{
    /// <summary>
    /// Setzt auf die Zwergenhändler-Prefabs der Gast-Läden eine Vanilla-
    /// <c>Trader</c>-Komponente mit Name, Reichweiten, Begrüßung/Verabschiedung,
    /// Zufallsdialog und Kauf-/Verkauf-Zeilen; Warenlisten und Effekte bleiben leer.
    /// </summary>
    internal static class DvergrTraders
    {
        /// <summary>
        /// Set at the start of the first Setup run; it is never reset.
        /// </summary>
        private static bool done;

        public static void Init()
        {
            PrefabManager.OnPrefabsRegistered += Setup;
        }

        private static void Setup()
        {
            if (done) return;
            done = true;

            // Only the dictionary's keys, the prefab names, are used here.
            foreach (string trader in Guest.DvergrShops.Keys)
            {
                GameObject zwerg = PrefabManager.Instance.GetPrefab(trader);
                // Skipping an existing Trader avoids adding a second component to a prefab.
                if (!zwerg || zwerg.GetComponent<Trader>()) continue;

                Trader shop = zwerg.AddComponent<Trader>();
                shop.m_name = "$km_dvergrtrader_name";
                shop.m_standRange = 5f;
                shop.m_greetRange = 5f;
                shop.m_byeRange = 5f;
                shop.m_hoverOffset = 1.6f;
                shop.m_hideDialogDelay = 2f;
                shop.m_randomTalkInterval = 90f;
                shop.m_dialogHeight = 2f;
                // Every list is assigned explicitly so that none is left null. The trade lists
                // stay empty.
                shop.m_items = new List<Trader.TradeItem>();
                shop.m_useItems = new List<Trader.TraderUseItem>();
                shop.m_randomTalk = new List<string> { "$km_dvergrtrader_talk" };
                shop.m_randomGreets = new List<string> { "$km_dvergrtrader_greet" };
                shop.m_randomGoodbye = new List<string> { "$km_dvergrtrader_bye" };
                shop.m_randomStartTrade = new List<string> { "$km_dvergrtrader_trade" };
                shop.m_randomBuy = new List<string> { "$km_dvergrtrader_buy" };
                shop.m_randomSell = new List<string> { "$km_dvergrtrader_sell" };
                shop.m_randomGiveItemNo = new List<string> { "$km_dvergrtrader_nosell" };
                // Reuses the nosell token for items already received.
                shop.m_randomUseItemAlreadyRecieved = new List<string> { "$km_dvergrtrader_nosell" };
                shop.m_randomTalkConditionals = new List<Trader.ConditionalDialog>();
                shop.m_randomTalkFX = Empty();
                shop.m_randomGreetFX = Empty();
                shop.m_randomGoodbyeFX = Empty();
                shop.m_randomStartTradeFX = Empty();
                shop.m_randomBuyFX = Empty();
                shop.m_randomSellFX = Empty();

                Jotunn.Logger.LogInfo($"DvergrTraders: added Trader to {trader}");
            }
        }

        /// <summary>
        /// Each call builds a new EffectList with zero prefabs, so the six FX fields do not share
        /// one instance.
        /// </summary>
        private static EffectList Empty() =>
            new EffectList { m_effectPrefabs = System.Array.Empty<EffectList.EffectData>() };
    }
}

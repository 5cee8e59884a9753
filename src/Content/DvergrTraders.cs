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
        /// This keeps Setup to one run even if the event is raised again.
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

            // The shop keys are used as prefab names.
            foreach (string trader in Guest.DvergrShops.Keys)
            {
                GameObject zwerg = PrefabManager.Instance.GetPrefab(trader);
                // Missing prefabs and any that already have a Trader are skipped, so none gets a
                // second one.
                if (!zwerg || zwerg.GetComponent<Trader>()) continue;

                Trader m = zwerg.AddComponent<Trader>();
                m.m_name = "$km_dvergrtrader_name";
                m.m_standRange = 5f;
                m.m_greetRange = 5f;
                m.m_byeRange = 5f;
                m.m_hoverOffset = 1.6f;
                m.m_hideDialogDelay = 2f;
                m.m_randomTalkInterval = 90f;
                m.m_dialogHeight = 2f;
                // The lists are set empty rather than left null, so the trader has no items of its
                // own.
                m.m_items = new List<Trader.TradeItem>();
                m.m_useItems = new List<Trader.TraderUseItem>();
                m.m_randomTalk = new List<string> { "$km_dvergrtrader_talk" };
                m.m_randomGreets = new List<string> { "$km_dvergrtrader_greet" };
                m.m_randomGoodbye = new List<string> { "$km_dvergrtrader_bye" };
                m.m_randomStartTrade = new List<string> { "$km_dvergrtrader_trade" };
                m.m_randomBuy = new List<string> { "$km_dvergrtrader_buy" };
                m.m_randomSell = new List<string> { "$km_dvergrtrader_sell" };
                m.m_randomGiveItemNo = new List<string> { "$km_dvergrtrader_nosell" };
                // This shares the nosell line with m_randomGiveItemNo.
                m.m_randomUseItemAlreadyRecieved = new List<string> { "$km_dvergrtrader_nosell" };
                m.m_randomTalkConditionals = new List<Trader.ConditionalDialog>();
                // Each effect slot gets its own EffectList with no prefabs, so nothing plays.
                m.m_randomTalkFX = Empty();
                m.m_randomGreetFX = Empty();
                m.m_randomGoodbyeFX = Empty();
                m.m_randomStartTradeFX = Empty();
                m.m_randomBuyFX = Empty();
                m.m_randomSellFX = Empty();

                Jotunn.Logger.LogInfo($"DvergrTraders: added Trader to {trader}");
            }
        }

        private static EffectList Empty() =>
            new EffectList { m_effectPrefabs = System.Array.Empty<EffectList.EffectData>() };
    }
}

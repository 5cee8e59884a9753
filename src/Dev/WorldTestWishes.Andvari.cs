using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev
{
    internal static partial class WorldTestWishes
    {
        /// <summary>
        /// Andvaris Hort: mit dem Met zahlt etwa jede zweite Beute die Münzen ihres Bioms, und die
        /// Münzen einer Truhe mit Beute verdoppeln sich einmal; ohne den Met zahlt die Beute nichts.
        /// </summary>
        static IEnumerator Andvari(Player player)
        {
            List<string> problems = new List<string>();
            SEMan seMan = player.GetSEMan();
            int mead = HuntMeads.Andvari.GetStableHashCode();
            Vector3 face = player.transform.forward;
            GameObject boar = WorldTest.Place("Boar", player.transform.position + face * 6f, Quaternion.LookRotation(-face));
            GameObject box = WorldTest.Place("TreasureChest_meadows", player.transform.position + face * 4f + player.transform.right * 2f, Quaternion.identity);
            // Two frames let both objects set up their components before they are read.
            yield return null;
            yield return null;
            CharacterDrop drops = boar ? boar.GetComponent<CharacterDrop>() : null;
            Container chest = box ? box.GetComponent<Container>() : null;
            string summary = string.Empty;
            if (!drops || !chest)
            {
                problems.Add($"Eber {(bool)drops}, Truhe {(bool)chest}");
            }
            else
            {
                // The player is named as the killer, so the coin roll asks for the player's luck.
                boar.GetComponent<Character>().m_lastHit = new HitData { m_attacker = player.GetZDOID() };
                int each = HuntMeads.CoinsFor(Heightmap.FindBiome(boar.transform.position));
                // The coins of 400 drop rolls, one sum per roll.
                List<int> Coins() => Enumerable.Range(0, 400).Select(_ => drops.GenerateDropList()
                    .Where(p => p.Key && p.Key.name == "Coins").Sum(p => p.Value)).ToList();

                seMan.RemoveStatusEffect(mead, true);
                bool luckWithout = HuntMeads.HasCoinLuck(player);
                List<int> without = Coins();
                seMan.AddStatusEffect(mead, true);
                bool luckWith = HuntMeads.HasCoinLuck(player);
                List<int> lucky = Coins();
                float share = lucky.Count(n => n > 0) / 400f;
                // About every second kill pays (CoinChance), within ten points; a paying kill gives
                // exactly the coins of its biome.
                if (luckWithout || !luckWith || without.Any(n => n > 0)
                    || Mathf.Abs(share - HuntMeads.CoinChance) > 0.1f || lucky.Any(n => n != 0 && n != each))
                    problems.Add($"Beute: Glück ohne Met {luckWithout}, mit {luckWith}; Münzen ohne Met {without.Sum()}, "
                        + $"mit Met in {share:P0} der Würfe je {string.Join("/", lucky.Where(n => n > 0).Distinct())} (soll {HuntMeads.CoinChance:P0} je {each})");

                // Twelve coins go in first, so there is something to double whatever the loot rolled.
                chest.GetInventory().AddItem("Coins", 12, 1, 0, 0L, string.Empty);
                int before = Count(chest);
                int added = HuntMeads.DoubleChestCoins(chest);
                int after = Count(chest);
                // A second opening must add nothing: the bonus is once per chest.
                int again = HuntMeads.DoubleChestCoins(chest);
                if (added != before || after != 2 * before || again != 0 || Count(chest) != after)
                    problems.Add($"Truhe: {before} → {after} Münzen (+{added}), beim zweiten Mal +{again}");
                summary = $"Beute in {share:P0} der Würfe je {each} Münzen, ohne Met keine; Truhe {before} → {after} Münzen, nur einmal";
            }
            seMan.RemoveStatusEffect(mead, true);
            if (boar) ZNetScene.instance.Destroy(boar);
            if (box) ZNetScene.instance.Destroy(box);
            Check("Andvari", problems, summary);
        }
    }
}

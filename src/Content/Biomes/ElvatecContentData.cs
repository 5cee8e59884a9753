/*
 * Plain data holders describe extra crafting recipes and cooking conversions, where unset fields
 * keep defaults such as one result and thirty seconds.
 */
using System;

namespace Elvatec.Content.Biomes
{
    internal sealed class ExtraRecipe
    {
        public string Name;
        public string Result;
        public int Amount = 1;
        public string Station;
        public int StationLevel = 1;
        public bool AnyOne;
        public LootTier Tier;
        /// <summary>
        /// Starts as an empty array rather than null, so a recipe given no ingredients can be
        /// iterated without a null check.
        /// </summary>
        public (string item, int amount)[] Ingredients = Array.Empty<(string, int)>();
    }

    internal sealed class ExtraCook
    {
        public string From;
        public string To;
        public float Seconds = 30f;
    }
}

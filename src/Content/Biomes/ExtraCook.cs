/*
 * Two plain data classes holding public fields with no behaviour; unless set, Amount and
 * StationLevel start at one and Seconds at 30.
 */
namespace Elvatec.Content.Biomes
{
    internal sealed class ExtraRecipe
    {
        public string Name;
        public string Result;
        public string Station;
        public bool AnyOne;
        public LootTier Tier;
        public int Amount = 1;
        public int StationLevel = 1;
        /// <summary>
        /// Starts as an empty array rather than null, so it is non-null unless reassigned.
        /// </summary>
        public (string, int)[] Ingredients = new (string, int)[0];
    }
}

namespace Elvatec.Content.Biomes
{
    internal sealed class ExtraCook
    {
        public string From;
        public string To;
        public bool ClayOvenOnly;
        public float Seconds = 30f;
    }
}

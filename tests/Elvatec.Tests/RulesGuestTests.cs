using System.Linq;
using Elvatec.Content;
using Xunit;

namespace Elvatec.Tests
{
    /// <summary>When guests come and go, and what the herb-wife pays.</summary>
    public class RulesGuestTests
    {
        [Fact]
        public void GuestsComeInTheEveningWithRisingOddsAndLeaveAfterTheNextSunrise()
        {
            double length = Guest.DayLength;
            double At(int day, double raw) => day * length + raw * length;

            Assert.Equal(0.5f, Guest.DayFraction(At(7, 0.50)), 3);
            Assert.Equal(0.25f, Guest.DayFraction(At(7, 0.15)), 3);
            Assert.Equal(7, Guest.DayOf(At(7, 0.99)));
            Assert.True(Guest.IsEvening(At(7, 0.80)));
            Assert.False(Guest.IsEvening(At(7, 0.50)));
            Assert.False(Guest.IsEvening(At(7, 0.995)));
            Assert.False(Guest.IsEvening(At(7, 0.10)));

            // The next evening opens at 0.65 of the day shown: today's while it is ahead or open, else tomorrow's.
            void Opens(double time, int day)
            {
                Assert.Equal(day, Guest.DayOf(time));
                Assert.Equal(Guest.EveningFrom, Guest.DayFraction(time), 3);
            }
            Opens(Guest.NextEvening(At(7, 0.50)), 7);
            Opens(Guest.NextEvening(At(7, 0.99)), 8);
            double open = Guest.NextEvening(At(7, 0.80));
            Opens(open, 7);
            Assert.True(open <= At(7, 0.80));

            // He leaves 90 s after the next sunrise, also when he came after midnight.
            long sunrise8 = (long)(At(8, 0.15) + Guest.StayAfterSunrise);
            Assert.Equal(sunrise8, Guest.LeaveTime(At(7, 0.80)));
            Assert.Equal(sunrise8, Guest.LeaveTime(At(8, 0.05)));
            Assert.Equal((long)(At(9, 0.15) + Guest.StayAfterSunrise), Guest.LeaveTime(At(8, 0.30)));
            // A sunrise less than a second ahead counts as gone.
            Assert.Equal((long)(At(9, 0.15) + Guest.StayAfterSunrise), Guest.LeaveTime(At(8, 0.15) - 0.5));

            // Each evening without a guest raises the odds by 0.2 from 0.3, up to certainty.
            float? fixedChance = Guest.ChanceOverride;
            Guest.ChanceOverride = null;
            try
            {
                float[] odds = Enumerable.Range(-1, 7).Select(Guest.ArrivalChance).ToArray();
                Assert.Equal(new[] { 0.3f, 0.3f, 0.5f, 0.7f, 0.9f, 1f, 1f }, odds.Select(o => (float)System.Math.Round(o, 3)));
            }
            finally
            {
                Guest.ChanceOverride = fixedChance;
            }
        }

        [Fact]
        public void TheHerbWifesPurseGrowsByTierAndAGiftComesPerTwentyFiveCoinsCrossed()
        {
            Assert.Equal(100, HerbTrade.Purse(LootTier.Meadows));
            Assert.Equal(140, HerbTrade.Purse(LootTier.BlackForest));
            Assert.Equal(420, HerbTrade.Purse(LootTier.DeepNorth));

            Assert.Equal(0, HerbTrade.GiftsBetween(0, 24));
            Assert.Equal(1, HerbTrade.GiftsBetween(24, 25));
            Assert.Equal(2, HerbTrade.GiftsBetween(24, 51));
            Assert.Equal(0, HerbTrade.GiftsBetween(30, 49));
            Assert.Equal(0, HerbTrade.GiftsBetween(60, 10));

            // The day's price factor lies in [0.8, 1.3) and really varies from day to day.
            float[] factors = Enumerable.Range(1, 40).Select(i => HerbTrade.DayFactor("KM_Cep", i * 7919)).ToArray();
            Assert.All(factors, f => Assert.InRange(f, HerbTrade.DayLow, HerbTrade.DayHigh));
            Assert.True(factors.Max() - factors.Min() >= 0.2f);
            Assert.Equal(HerbTrade.DayFactor("KM_Cep", 4242), HerbTrade.DayFactor("KM_Cep", 4242));
        }
    }
}

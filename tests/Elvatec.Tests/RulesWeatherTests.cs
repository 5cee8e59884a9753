using System.Collections.Generic;
using Elvatec.Content;
using UnityEngine;
using Xunit;

namespace Elvatec.Tests
{
    /// <summary>How the weather speeds up or slows down the regrowth of wild finds.</summary>
    public class RulesWeatherTests
    {
        private static EnvSetup Env(string name, bool wet = false, bool freezing = false, bool freezingAtNight = false) =>
            new EnvSetup { m_name = name, m_isWet = wet, m_isFreezing = freezing, m_isFreezingAtNight = freezingAtNight };

        [Fact]
        public void SkyAndFrostSetTheRegrowthFactorOfEachPlantGroup()
        {
            EnvSetup clear = Env("Clear"), rain = Env("Rain", wet: true), misty = Env("Misty"),
                     snow = Env("Snow", freezing: true), storm = Env("SnowStorm", wet: true, freezing: true),
                     twilight = Env("Twilight_Clear", freezingAtNight: true), dull = Env("Mistlands_clear");

            // The reading: a frosty storm is a blizzard even when wet, rain beats mist, sun only by day from the list.
            Assert.Equal((Sky.Sun, false), Look(clear, true));
            Assert.Equal((Sky.Dull, false), Look(clear, false));
            Assert.Equal((Sky.Rain, false), Look(rain, false));
            Assert.Equal((Sky.Mist, false), Look(misty, true));
            Assert.Equal((Sky.Sun, true), Look(snow, true));
            Assert.Equal((Sky.Blizzard, true), Look(storm, true));
            Assert.Equal((Sky.Dull, false), Look(dull, true));
            Assert.Equal((Sky.Sun, false), Look(twilight, true));
            Assert.Equal((Sky.Dull, true), Look(twilight, false));
            Assert.Equal(Sky.Dull, Weather.Read(null, true).Sky);

            Weather.Entry cep = Weather.Table["KM_Pickable_Cep"], elder = Weather.Table["KM_ElderBush"],
                          moss = Weather.Table["KM_Pickable_IcelandMoss"], crowberry = Weather.Table["KM_CrowberryBush"],
                          cattail = Weather.Table["KM_Pickable_Cattail"], mussels = Weather.Table["KM_Pickable_Mussels"];
            float F(Weather.Entry entry, EnvSetup env, bool day = true) => Weather.Factor(entry, Weather.Read(env, day));

            Assert.True(F(cep, rain) > F(cep, misty) && F(cep, misty) > 1f && F(cep, clear) < 1f);
            Assert.Equal(1f, F(cep, clear, false));
            Assert.True(F(elder, clear) > 1f && F(elder, rain) < 1f);
            Assert.Equal(1f, F(elder, clear, false));
            // Frost halves what a tender plant gets; a hardy one keeps it.
            Assert.Equal(F(elder, clear) * Weather.FrostFactor, F(elder, snow), 4);
            Assert.Equal(F(elder, clear), F(crowberry, snow), 4);
            Assert.True(F(moss, storm) > 1f);
            Assert.Equal(F(moss, storm) * Weather.FrostFactor, F(cep, storm), 4);
            Assert.Equal(1f, F(cattail, rain));
            Assert.True(F(cattail, clear) < 1f);
            foreach (EnvSetup env in new[] { rain, clear, snow, misty }) Assert.Equal(1f, F(mussels, env));
            Assert.Equal(1f, Weather.Factor(null, Weather.Read(rain, true)));

            // Night finds: day from a quarter to three quarters, the grace widens the night at both ends.
            Assert.False(Weather.IsNightAt(0.255f));
            Assert.True(Weather.IsNightAt(0.255f, Weather.NightGrace));
            Assert.False(Weather.IsNightAt(0.5f, Weather.NightGrace));
            Assert.True(Weather.IsNightAt(0.745f, Weather.NightGrace));
            Assert.True(Weather.IsNightAt(0.1f) && Weather.IsNightAt(0.9f));
        }

        private static (Sky, bool) Look(EnvSetup env, bool day)
        {
            Weather.Reading reading = Weather.Read(env, day);
            return (reading.Sky, reading.Frost);
        }

        [Fact]
        public void TheDeepNorthOverrideGoesByTheNorthwardCoordinateNotTheHeight()
        {
            using var stage = new RulesStage();
            stage.Net();
            EnvMan before = EnvMan.instance;
            EnvMan man = stage.Make<EnvMan>("rules envman");
            stage.Later(() => EnvMan.instance = before);
            EnvSetup clear = Env("Clear"), frost = Env("Twilight_Snow", freezing: true);
            man.m_environments.AddRange(new[] { clear, frost });
            man.m_biomes.Add(new BiomeEnvSetup
            {
                m_biome = Heightmap.Biome.Meadows,
                m_environments = new List<EnvEntry>
                {
                    new EnvEntry { m_environment = "Clear", m_weight = 1f },
                    // Never drawn by weight: it comes only as the Deep North's override.
                    new EnvEntry { m_environment = "Twilight_Snow", m_weight = 0f, m_deepnorthOverride = true },
                },
            });
            stage.World();
            Weather.ForgetCache();
            stage.Later(Weather.ForgetCache);

            // High up (y) but not north (z): the normal weather.
            Assert.Same(clear, Weather.EnvAt(new Vector3(640f, 9000f, 100f)));
            // Far north (z), at sea level: the override.
            Assert.Same(frost, Weather.EnvAt(new Vector3(640f, 30f, 31000f)));
        }
    }
}

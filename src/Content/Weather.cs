/*
 * Makes the regrowth of listed pickables depend on the weather at their position, and hides night
 * plants during the day. Register prepares the prefabs named in Table by adding a WeatherPlant, a
 * hover collider for hideable models and a glow light for night plants. At runtime, Harmony
 * patches on Pickable take over: ShouldRespawn divides the respawn time by a factor from Factor
 * and restores it afterwards. The hover text gets a weather hint, and interaction and picking are
 * refused while a night plant sleeps. EnvAt works out the environment per biome sector and keeps
 * it for two seconds in a static cache shared by all plants.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Elvatec.Content
{
    // Wetter bestimmt, wie schnell die Fundorte nachwachsen.
    internal static class Weather
    {
        /// <summary>
        /// Names of the children that Register adds; Register's guards and WeatherPlant.Init find
        /// them by these names.
        /// </summary>
        public const string HintName = "km_weather_hint";
        public const string GlowName = "km_weather_glow";
        /// <summary>
        /// Regrowth multiplier for frost on plants that are not hardy.
        /// </summary>
        public const float FrostFactor = 0.5f;
        /// <summary>
        /// Extra day fraction added on each side of night when the owner decides whether to refuse
        /// a pick.
        /// </summary>
        public const float NightGrace = 0.01f;
        /// <summary>
        /// How long a cached sector environment stays valid, in Time.time seconds.
        /// </summary>
        private const float CacheSeconds = 2f;
        private const string GlowTeal = "6FD0C0";

        /// <summary>
        /// Weather behavior of one prefab. Register may clear Night on this shared instance, which
        /// then affects every WeatherPlant that reads it.
        /// </summary>
        internal sealed class Entry
        {
            public WeatherGroup Group;
            public bool Hardy;    // Frost schadet ihr nicht
            public bool Night;    // Nachtgewächs
            public string Glow;   // Hex der Leuchtfarbe, Nachtgewächse
        }

        /// <summary>
        /// One row per group, indexed in Factor by the integer value of Sky; WeatherGroup.None has
        /// no row and so always yields 1. A factor above 1 shortens regrowth, and one below 1
        /// lengthens it.
        /// </summary>
        private static readonly Dictionary<WeatherGroup, float[]> Factors = new Dictionary<WeatherGroup, float[]>
        {
            [WeatherGroup.Damp] = new[] { 1f, 0.75f, 1.75f, 2.5f, 1.5f },
            [WeatherGroup.Sunny] = new[] { 1f, 1.5f, 0.75f, 0.6f, 0.6f },
            [WeatherGroup.Bog] = new[] { 0.8f, 0.6f, 1f, 1f, 0.6f },
        };
        /// <summary>
        /// Environment names that count as sunshine, but only by day and only when the environment
        /// is not always dark; matching is exact and case-sensitive.
        /// </summary>
        internal static readonly HashSet<string> SunnyEnvs = new HashSet<string>
        {
            "Clear", "Heath clear", "Snow", "Twilight_Clear",
        };

        private static Entry Damp(bool hardy = false, bool night = false, string glow = null) { return new Entry { Group = WeatherGroup.Damp, Hardy = hardy, Night = night, Glow = glow }; }
        private static Entry Sunny(bool hardy = false) { return new Entry { Group = WeatherGroup.Sunny, Hardy = hardy }; }
        private static Entry Bog() { return new Entry { Group = WeatherGroup.Bog }; }
        /// <summary>
        /// Group None leaves regrowth unchanged; with night set, the plant still hides by day.
        /// </summary>
        private static Entry Indifferent(bool night = false) { return new Entry { Group = WeatherGroup.None, Night = night }; }

        /// <summary>
        /// Keys are prefab names; WeatherPlant matches instances through Utils.GetPrefabName, so a
        /// pickable not listed here gets no weather behavior.
        /// </summary>
        public static readonly Dictionary<string, Entry> Table = new Dictionary<string, Entry>
        {
            // ---- Mittelgut (Feucht) ------------------------------------
            ["KM_Pickable_WildLeek"] = Damp(),
            ["KM_HazelBush"] = Sunny(),
            ["KM_Pickable_Nettles"] = Damp(),
            ["KM_Pickable_Sorrel"] = Sunny(),
            ["KM_Pickable_Meadowsweet"] = Damp(),
            ["KM_Pickable_Goosefoot"] = Sunny(),
            ["KM_Pickable_Yarrow"] = Sunny(),
            ["KM_Pickable_Dill"] = Sunny(),
            ["KM_Pickable_Chamomile"] = Sunny(),
            ["KM_Pickable_Burdock"] = Damp(),
            ["KM_ElderBush"] = Sunny(),
            ["KM_RoseBush"] = Sunny(),
            ["KM_CrabAppleTree"] = Sunny(),
            ["KM_Pickable_Mussels"] = Indifferent(),
            ["KM_Pickable_Crayfish"] = Indifferent(night: true),
            ["KM_JuniperBush"] = Sunny(),
            ["KM_Pickable_Cep"] = Damp(),
            ["KM_Pickable_Chanterelles"] = Damp(),
            ["KM_Pickable_FunnelChanterelles"] = Damp(),
            ["KM_Pickable_Hops"] = Sunny(),
            ["KM_Pickable_WildParsnip"] = Sunny(),
            ["KM_Pickable_WildStrawberries"] = Sunny(),
            ["KM_Pickable_SpruceTips"] = Damp(),
            ["KM_Pickable_PineBark"] = Indifferent(),
            ["KM_Pickable_RootKnot"] = Indifferent(),
            ["KM_WildCherryTree"] = Sunny(),
            ["KM_WhitebeamTree"] = Sunny(),
            // ---- Sumpfgrün ---------------------------------------------
            ["KM_BogMyrtleBush"] = Bog(),
            ["KM_Pickable_BogCranberries"] = Bog(),
            ["KM_Pickable_BogBilberries"] = Bog(),
            ["KM_Pickable_Cattail"] = Bog(),
            ["KM_Pickable_Horseradish"] = Bog(),
            ["KM_Pickable_WaterMint"] = Bog(),
            ["KM_BirdCherryTree"] = Bog(),
            // ---- Bergluft (Fahl) ---------------------------------------
            ["KM_CrowberryBush"] = Sunny(hardy: true),
            ["KM_Pickable_Akerbar"] = Sunny(hardy: true),
            ["KM_Pickable_IcelandMoss"] = Damp(hardy: true),
            ["KM_Pickable_WildThyme"] = Sunny(hardy: true),
            ["KM_Pickable_Roseroot"] = Sunny(hardy: true),
            ["KM_Pickable_AlpineChives"] = Sunny(hardy: true),
            ["KM_RowanTree"] = Sunny(hardy: true),
            // ---- Wilde Äcker (Kalt) ------------------------------------
            ["KM_Pickable_WildPeas"] = Damp(),
            ["KM_Pickable_WildRye"] = Sunny(),
            ["KM_Pickable_WildBeets"] = Damp(),
            ["KM_Pickable_Caraway"] = Sunny(),
            ["KM_Pickable_Mustard"] = Sunny(),
            ["KM_SloeBush"] = Sunny(),
            ["KM_Pickable_Hemp"] = Sunny(),
            ["KM_Pickable_Mugwort"] = Sunny(),
            ["KM_PlumTree"] = Sunny(),
            // ---- Geist (Tief) ------------------------------------------
            ["KM_Pickable_Periwinkles"] = Indifferent(),
            ["KM_Pickable_Kelp"] = Indifferent(),
            ["KM_Pickable_Truffles"] = Damp(),
            ["KM_Pickable_GlowMoss"] = Damp(night: true, glow: GlowTeal),
            ["KM_Pickable_YggaBuds"] = Damp(),
            // ---- Flammenwald (Lohe) ------------------------------------
            ["KM_Pickable_Fireweed"] = Indifferent(),
            ["KM_Pickable_FireMorels"] = Damp(),
            ["KM_Pickable_Emberroot"] = Indifferent(),
            ["KM_Pickable_EmberPepper"] = Indifferent(),
            ["KM_Pickable_Angelica"] = Damp(hardy: true),
            ["KM_SeaBuckthornBush"] = Sunny(hardy: true),
            ["KM_Pickable_Chaga"] = Damp(hardy: true),
            ["KM_Pickable_PineNuts"] = Sunny(hardy: true),
        };

        /// <summary>
        /// Sky picks the factor column, Frost applies FrostFactor, and Env holds the environment
        /// name, empty when there is none.
        /// </summary>
        internal struct Reading              // was der Wind mitbringt
        {
            public Sky Sky;
            public bool Frost;
            public string Env;
        }

        /// <summary>
        /// Biome sector to a pair of (time stored, environment); cleared when the ZNet instance
        /// changes or when more than 64 sectors pile up.
        /// </summary>
        private static readonly Dictionary<BiomeSector, KeyValuePair<float, EnvSetup>> Cache =
            new Dictionary<BiomeSector, KeyValuePair<float, EnvSetup>>();
        private static ZNet cacheWorld;
        /// <summary>
        /// Set by the first Report, so only the first exception of the whole session is logged.
        /// </summary>
        private static bool errorLogged;

        /// <summary>
        /// English texts for the $km_weather tokens that RegrowHint and NightHint embed.
        /// </summary>
        public static void AddTranslations(Dictionary<string, string> english)
        {
            english["km_weather_rain"] = "Thrives in the rain";
            english["km_weather_mist"] = "Thrives in the mist";
            english["km_weather_snow"] = "Drinks the driving snow";
            english["km_weather_wait_rain"] = "Waiting for rain";
            english["km_weather_sun"] = "Ripening in the sun";
            english["km_weather_wait_sun"] = "Waiting for the sun";
            english["km_weather_frost"] = "Numbed by the frost";
            english["km_weather_night"] = "Shows itself at night";
        }

        /// <summary>
        /// Needs the prefabs to exist in PrefabManager. Each step checks for an earlier result, so
        /// running it again adds nothing twice. Entries with group None and no night flag need no
        /// component and are skipped.
        /// </summary>
        public static void Register()
        {
            int itemLayer = LayerMask.NameToLayer("item");
            foreach (var kv in Table)
            {
                var entry = kv.Value;
                if (entry.Group == WeatherGroup.None && !entry.Night)
                {
                    continue;
                }
                var prefab = PrefabManager.Instance.GetPrefab(kv.Key);
                var pickable = prefab ? prefab.GetComponent<Pickable>() : null;
                if (!pickable)
                {
                    Jotunn.Logger.LogError("Wetter: Pflanze '" + kv.Key + "' fehlt");
                    continue;
                }
                // Refresh can only hide a night plant through a separate m_hideWhenPicked model;
                // when that model is missing or is the root itself, the entry is downgraded to a
                // plain one.
                var visual = pickable.m_hideWhenPicked;
                bool twinVisual = visual && visual != prefab;
                if (entry.Night && !twinVisual)
                {
                    Jotunn.Logger.LogError("Wetter: Nachtfund '" + kv.Key + "' hat nichts zum Ausblenden");
                    entry.Night = false;
                }
                if (!prefab.GetComponent<WeatherPlant>())
                {
                    prefab.AddComponent<WeatherPlant>();
                }
                // The hint collider is only added when hiding the model would leave no hoverable
                // collider.
                if (twinVisual && !KeepsCollider(prefab, visual) && !prefab.transform.Find(HintName))
                {
                    AddHint(prefab, visual, itemLayer);
                }
                // The light sits under the hideable model, so it disappears together with it by
                // day.
                if (entry.Night && entry.Glow != null && !visual.transform.Find(GlowName))
                {
                    AddGlow(visual.transform, Biomes.Make.Hex(entry.Glow));
                }
            }
        }

        // Hat der Fundort außerhalb des ausblendbaren Modells noch einen
        // treffbaren Collider, braucht er keinen eigenen Hinweis-Collider.
        private static bool KeepsCollider(GameObject prefab, GameObject visual)
        {
            // A collider counts when it lies outside the hideable model and the bit for its layer
            // is set in this mask.
            int bushLayers = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small");
            foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (!collider.transform.IsChildOf(visual.transform) && (bushLayers & (1 << collider.gameObject.layer)) != 0)
                {
                    return true;
                }
            }
            return false;
        }

        private static void AddHint(GameObject prefab, GameObject visual, int layer)
        {
            var hint = new GameObject(HintName) { layer = layer };
            hint.transform.SetParent(prefab.transform, false);
            var sphere = hint.AddComponent<SphereCollider>();
            // Follows the physics setting so queries can hit the sphere either way: as a trigger
            // when queries hit triggers, and as a solid collider otherwise.
            sphere.isTrigger = Physics.queriesHitTriggers;
            var trigger = visual.GetComponentInChildren<SphereCollider>(true);
            if (trigger)
            {
                // The sphere takes the world position of the visual's first SphereCollider center,
                // converted into prefab-local space.
                hint.transform.localPosition = prefab.transform.InverseTransformPoint(
                    trigger.transform.TransformPoint(trigger.center));
                // Radius is scaled by the x scale and clamped: radius 1 at scale 0.4 gives 0.4,
                // and radius 2 at scale 1 gives 0.5.
                sphere.radius = Mathf.Clamp(trigger.radius * trigger.transform.lossyScale.x, 0.25f, 0.5f);
            }
            else
            {
                hint.transform.localPosition = Vector3.up * 0.2f;
                sphere.radius = 0.3f;
            }
            // Starts inactive; WeatherPlant.Refresh switches it on while the model is hidden.
            hint.SetActive(false);
        }

        private static void AddGlow(Transform visual, Color color)
        {
            var glow = new GameObject(GlowName) { layer = visual.gameObject.layer };
            glow.transform.SetParent(visual, false);
            // Lifted 0.25 above the model's origin, with no shadows and a LightLod distance of 35.
            glow.transform.localPosition = Vector3.up * 0.25f;
            var light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = 3.5f;
            light.intensity = 1.3f;
            light.shadows = LightShadows.None;
            var lod = glow.AddComponent<LightLod>();
            lod.m_lightDistance = 35f;
            lod.m_shadowLod = false;
        }

        public static WeatherPlant Of(Pickable pickable)
        {
            // The second test turns a destroyed component, which Unity compares equal to null,
            // into a real null for callers.
            var plant = pickable ? pickable.GetComponent<WeatherPlant>() : null;
            return plant ? plant : null;
        }

        public static Reading Read(EnvSetup env, bool day)
        {
            // The default reading is a dull sky without frost; a null environment returns it with
            // an empty name.
            var reading = new Reading { Sky = Sky.Dull, Env = env != null ? env.m_name : string.Empty };
            if (env == null)
            {
                return reading;
            }
            var name = env.m_name ?? string.Empty;
            // Environments that freeze only at night count as frost only when day is false.
            reading.Frost = env.m_isFreezing || (env.m_isFreezingAtNight && !day);
            // Checks run in priority order: a frosty storm is a blizzard even if wet, wet beats
            // mist, and sun needs daytime, a not-always-dark environment and a name from
            // SunnyEnvs. Example: a wet, freezing environment without storm in its name reads as
            // Rain with Frost set.
            if (reading.Frost && name.IndexOf("storm", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                reading.Sky = Sky.Blizzard;
            }
            else if (env.m_isWet)
            {
                reading.Sky = Sky.Rain;
            }
            else if (name.IndexOf("misty", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                reading.Sky = Sky.Mist;
            }
            else if (day && !env.m_alwaysDark && SunnyEnvs.Contains(name))
            {
                reading.Sky = Sky.Sun;
            }
            return reading;
        }

        public static float Factor(Entry entry, Reading reading)
        {
            float[] row;
            if (entry == null || !Factors.TryGetValue(entry.Group, out row))
            {
                return 1f;
            }
            // Example: a row value of 2.5 becomes 1.25 under frost for a plant that is not hardy;
            // a hardy plant keeps 2.5.
            var result = row[(int)reading.Sky];
            if (reading.Frost && !entry.Hardy)
            {
                return result * FrostFactor;
            }
            return result;
        }

        public static Reading At(Vector3 position)
        {
            return Read(EnvAt(position), EnvMan.IsDay());
        }

        public static float FactorOf(Pickable pickable)
        {
            var plant = Of(pickable);
            var entry = plant ? plant.Entry : null;
            // Group None returns 1 before any environment lookup.
            if (entry == null || entry.Group == WeatherGroup.None)
            {
                return 1f;
            }
            return Factor(entry, At(plant.transform.position));
        }

        internal static void ForgetCache()
        {
            Cache.Clear();
        }

        internal static EnvSetup EnvAt(Vector3 position)
        {
            // A debug environment wins. Without a world generator sector or a ZNet, the current
            // global environment is used, and everything else goes through the per-sector cache.
            var man = EnvMan.instance;
            if (!man)
            {
                return null;
            }
            if (!string.IsNullOrEmpty(man.m_debugEnv))
            {
                // An unknown debug name falls back to the current environment.
                return man.GetEnv(man.m_debugEnv) ?? man.GetCurrentEnvironment();
            }
            var sector = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiomeSector(position, false) : null;
            if (sector == null || !ZNet.instance)
            {
                return man.GetCurrentEnvironment();
            }
            // A different ZNet instance invalidates everything cached; more than 64 sectors also
            // triggers a full clear.
            if (cacheWorld != ZNet.instance || Cache.Count > 64)
            {
                Cache.Clear();
                cacheWorld = ZNet.instance;
            }
            float now = Time.time;
            KeyValuePair<float, EnvSetup> hit;
            // A hit counts only within CacheSeconds after it was stored; a stamp later than now is
            // treated as stale.
            if (Cache.TryGetValue(sector, out hit) && now >= hit.Key && now - hit.Key < CacheSeconds)
            {
                return hit.Value;
            }
            // Every miss or expiry recomputes and restamps the sector.
            var env = Lookup(man, sector, position);
            Cache[sector] = new KeyValuePair<float, EnvSetup>(now, env);
            return env;
        }

        /// <summary>
        /// Priority: first the active environment override, then the first alternative biome with a
        /// forced environment, then a seeded weighted pick. Returns null when the sector offers no
        /// environments.
        /// </summary>
        private static EnvSetup Lookup(EnvMan man, BiomeSector sector, Vector3 position)
        {
            var player = Player.m_localPlayer;
            // Reference comparison: the override applies only outside interiors, and only when
            // this is the same sector object the manager holds as current.
            if (player && !player.InInterior() && ReferenceEquals(sector, man.m_currentBiome))
            {
                var forced = man.GetEnvironmentOverride();
                var env = string.IsNullOrEmpty(forced) ? null : man.GetEnv(forced);
                if (env != null)
                {
                    return env;
                }
            }
            if (sector.AltBiomes != null)
            {
                foreach (var alt in sector.AltBiomes)
                {
                    var env = alt != null && !string.IsNullOrEmpty(alt.m_forceEnvironment) ? man.GetEnv(alt.m_forceEnvironment) : null;
                    if (env != null)
                    {
                        return env;
                    }
                }
            }
            var available = man.GetAvailableEnvironments(sector);
            if (available == null || available.Count == 0)
            {
                return null;
            }
            // Das Wetter wird aus der Weltzeit ausgewürfelt, der Zustand des
            // Zufallsgenerators bleibt unberührt.
            var seconds = (long)ZNet.instance.GetTimeSeconds();
            // The seed is the index of the current weather period: at 1250 seconds with a duration
            // of 600 the seed is 2, so all calls in that period pick the same environment. A span
            // of at least 1 avoids dividing by zero.
            var span = Math.Max(1L, man.m_environmentDuration);
            var seed = (int)(seconds / span);
            // Restored in finally, so this holds even when the selection throws.
            var saved = UnityEngine.Random.state;
            try
            {
                UnityEngine.Random.InitState(seed);
                var picked = man.SelectWeightedEnvironment(available);
                bool ash = WorldGenerator.IsAshlands(position.x, position.z);
                bool deep = WorldGenerator.IsDeepnorth(position.x, position.z);
                // Override entries replace the weighted pick at ashlands or deep north positions;
                // with several matches, the last one in the list wins.
                foreach (var entry in available)
                {
                    if (entry.m_ashlandsOverride && ash || entry.m_deepnorthOverride && deep)
                    {
                        picked = entry.m_env;
                    }
                }
                return picked;
            }
            finally
            {
                UnityEngine.Random.state = saved;
            }
        }

        // Tagesanteil, 0 = Mitternacht.
        public static bool IsNightAt(float dayFraction, float grace = 0f)
        {
            // Night covers both ends of the day fraction, and grace widens it: with grace 0.01,
            // both 0.255 and 0.745 count as night, while 0.5 never does.
            return dayFraction <= 0.25f + grace || dayFraction >= 0.75f - grace;
        }

        public static bool IsNight(float grace = 0f)
        {
            var man = EnvMan.instance;
            // Without an EnvMan it is never night.
            return man && IsNightAt(man.GetDayFraction(), grace);
        }

        // Der Besitzer des Fundorts lehnt das Pflücken eines Nachtgewächses
        // bei Tag ab.
        public static bool RefusesPick(Pickable pickable)
        {
            var plant = Of(pickable);
            if (!plant || plant.Entry == null || !plant.Entry.Night || pickable.m_picked)
            {
                return false;
            }
            var nview = pickable.m_nview;
            // Only the owner of a valid network view refuses. NightGrace makes night slightly
            // wider here than in WeatherPlant.Asleep, which uses no grace.
            return nview && nview.IsValid() && nview.IsOwner() && !IsNight(NightGrace);
        }

        /// <summary>
        /// Wrap a $token in a rich-text color tag; HoverText's Localize call later replaces the
        /// token.
        /// </summary>
        private static string Good(string token) { return "<color=#A8E08A>$" + token + "</color>"; }
        private static string Waiting(string token) { return "<color=#B8B8B8>$" + token + "</color>"; }
        private static string NightHint { get { return "<color=#9FB4F0>$km_weather_night</color>"; } }

        /// <summary>
        /// Indifferent plants only ever show the night hint, and frost on a plant that is not hardy
        /// overrides any sky. Sunny plants wait for sun, while damp and bog plants accept rain or
        /// mist. A blizzard only helps hardy damp plants; bog plants in a blizzard wait for rain.
        /// </summary>
        public static string RegrowHint(Entry entry, Reading reading)
        {
            if (entry == null)
            {
                return null;
            }
            if (entry.Group == WeatherGroup.None)
            {
                return entry.Night ? NightHint : null;
            }
            if (reading.Frost && !entry.Hardy)
            {
                return "<color=#9CCBE8>$km_weather_frost</color>";
            }
            if (entry.Group == WeatherGroup.Sunny)
            {
                return reading.Sky == Sky.Sun ? Good("km_weather_sun") : Waiting("km_weather_wait_sun");
            }
            switch (reading.Sky)
            {
                case Sky.Rain:
                    return Good("km_weather_rain");
                case Sky.Mist:
                    return Good("km_weather_mist");
                case Sky.Blizzard:
                    if (entry.Group == WeatherGroup.Damp && entry.Hardy)
                    {
                        return Good("km_weather_snow");
                    }
                    break;
            }
            return Waiting("km_weather_wait_rain");
        }

        public static string HoverText(Pickable pickable)
        {
            var plant = Of(pickable);
            var entry = plant ? plant.Entry : null;
            // Null keeps the original hover text: no entry, a disabled pickable, no item prefab or
            // no localization.
            if (entry == null || pickable.m_enabled == 0 || !pickable.m_itemPrefab || Localization.instance == null)
            {
                return null;
            }
            string hint;
            // An unpicked plant only gets the night hint while asleep; a picked plant that regrows
            // gets the hint for the current reading.
            if (!pickable.m_picked)
            {
                hint = plant.Asleep ? NightHint : null;
            }
            else if (pickable.m_respawnTimeMinutes > 0f)
            {
                hint = RegrowHint(entry, At(plant.transform.position));
            }
            else
            {
                hint = null;
            }
            // The result replaces the whole hover text with the hover name plus the hint line.
            return hint != null ? Localization.instance.Localize(pickable.GetHoverName() + "\n" + hint) : null;
        }

        public static void Report(string where, Exception e)
        {
            if (!errorLogged)
            {
                errorLogged = true;
                Jotunn.Logger.LogWarning("Wetter (" + where + "): " + e);
            }
        }
    }

    // Blendet Nachtgewächse bei Tag aus und schaltet den Hinweis-Collider.
    internal sealed class WeatherPlant : MonoBehaviour
    {
        private Pickable pickable;
        private GameObject hint;
        private Weather.Entry entry;
        /// <summary>
        /// Set on the first Init call, so the component, table entry and hint child are looked up
        /// only once per instance.
        /// </summary>
        private bool looked;

        /// <summary>
        /// Both properties run Init lazily, so they work before Start; Entry is null for prefabs
        /// not in the table.
        /// </summary>
        internal Weather.Entry Entry { get { return Init() ? entry : null; } }
        /// <summary>
        /// Uses IsNight without grace; an already picked plant is never asleep.
        /// </summary>
        internal bool Asleep { get { return Init() && entry.Night && !pickable.m_picked && !Weather.IsNight(); } }

        private bool Init()
        {
            if (!looked)
            {
                looked = true;
                pickable = GetComponent<Pickable>();
                // Utils.GetPrefabName lets a spawned clone find its prefab's entry.
                Weather.Table.TryGetValue(Utils.GetPrefabName(gameObject), out entry);
                var found = transform.Find(Weather.HintName);
                hint = found ? found.gameObject : null;
            }
            return entry != null && pickable;
        }

        private void Start()
        {
            Refresh();
            if (Init() && entry.Night)
            {
                // Only night plants need periodic checks; the random first delay staggers
                // instances before repeating every second.
                InvokeRepeating("Refresh", UnityEngine.Random.Range(0.2f, 1.2f), 1f);
            }
        }

        internal void Refresh()
        {
            if (!Init())
            {
                return;
            }
            var visual = pickable.m_hideWhenPicked;
            // Nothing to toggle when the pickable hides nothing or hides its own root.
            if (!visual || visual == gameObject)
            {
                return;
            }
            var enabled = pickable.m_enabled != 0;
            if (entry.Night)
            {
                // A night plant's model shows only when enabled, unpicked and at night.
                bool show = enabled && !pickable.m_picked && Weather.IsNight();
                if (visual.activeSelf != show)
                {
                    visual.SetActive(show);
                }
            }
            if (hint)
            {
                // The hint collider stands in while the model is hidden, whether by picking or by
                // day.
                bool show = enabled && !visual.activeSelf;
                if (hint.activeSelf != show)
                {
                    hint.SetActive(show);
                }
            }
        }
    }

    [HarmonyLib.HarmonyPatch]
    internal static class WeatherPatches
    {
        /// <summary>
        /// Awake and SetPicked both refresh visibility at once instead of waiting for the repeating
        /// check.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Pickable), "Awake"), HarmonyLib.HarmonyPostfix]
        private static void Spawned(Pickable __instance)
        {
            Refresh(__instance, "Entstehen");
        }

        [HarmonyLib.HarmonyPatch(typeof(Pickable), "SetPicked"), HarmonyLib.HarmonyPostfix]
        private static void PickedChanged(Pickable __instance)
        {
            Refresh(__instance, "Pflücken");
        }

        /// <summary>
        /// Exceptions go to Report instead of propagating out of the patched Pickable method.
        /// </summary>
        private static void Refresh(Pickable pickable, string where)
        {
            try
            {
                var plant = Weather.Of(pickable);
                if (plant)
                {
                    plant.Refresh();
                }
            }
            catch (Exception e)
            {
                Weather.Report(where, e);
            }
        }

        // Die Nachwachszeit wird für die Prüfung durch den Wetterfaktor geteilt
        // und danach wiederhergestellt.
        [HarmonyLib.HarmonyPatch(typeof(Pickable), "ShouldRespawn"), HarmonyLib.HarmonyPrefix]
        private static void RegrowStart(Pickable __instance, out float __state)
        {
            // -1 marks that nothing was changed, so the finalizer leaves the time alone.
            __state = -1f;
            try
            {
                if (!__instance || __instance.m_respawnTimeMinutes <= 0f)
                {
                    return;
                }
                var factor = Weather.FactorOf(__instance);
                // A factor at or below 0.01, or about 1, leaves the time unchanged. Example: 120
                // minutes with factor 1.5 are checked as 80, and with factor 0.5 as 240.
                if (factor > 0.01f && !Mathf.Approximately(factor, 1f))
                {
                    __state = __instance.m_respawnTimeMinutes;
                    __instance.m_respawnTimeMinutes = __state / factor;
                }
            }
            catch (Exception e)
            {
                Weather.Report("Nachwachsen", e);
            }
        }

        /// <summary>
        /// A finalizer runs even when ShouldRespawn throws, so the stored time is put back either
        /// way.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Pickable), "ShouldRespawn"), HarmonyLib.HarmonyFinalizer]
        private static void RegrowEnd(Pickable __instance, float __state)
        {
            if (__state >= 0f && __instance)
            {
                __instance.m_respawnTimeMinutes = __state;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Pickable), "GetHoverText"), HarmonyLib.HarmonyPostfix]
        private static void Hint(Pickable __instance, ref string __result)
        {
            try
            {
                var hovered = Weather.HoverText(__instance);
                if (hovered != null)
                {
                    __result = hovered;
                }
            }
            catch (Exception e)
            {
                Weather.Report("Hover", e);
            }
        }

        /// <summary>
        /// Returning false skips the original Interact and reports it as not handled while the
        /// night plant sleeps.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Pickable), "Interact"), HarmonyLib.HarmonyPrefix]
        private static bool Asleep(Pickable __instance, ref bool __result)
        {
            try
            {
                var plant = Weather.Of(__instance);
                if (plant && plant.Asleep)
                {
                    __result = false;
                    return false;
                }
            }
            catch (Exception e)
            {
                Weather.Report("Benutzen", e);
            }
            return true;
        }

        /// <summary>
        /// Callers of CanBePicked see a sleeping plant as not pickable; a result that is already
        /// false stays false.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Pickable), "CanBePicked"), HarmonyLib.HarmonyPostfix]
        private static void AsleepForTools(Pickable __instance, ref bool __result)
        {
            try
            {
                if (__result)
                {
                    var plant = Weather.Of(__instance);
                    if (plant && plant.Asleep)
                    {
                        __result = false;
                    }
                }
            }
            catch (Exception e)
            {
                Weather.Report("Ernte-Helfer", e);
            }
        }

        /// <summary>
        /// Runs first among prefixes; returning false skips the original pick when the owner
        /// refuses. On an exception the pick goes ahead.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Pickable), "RPC_Pick"), HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
        private static bool PickOnlyAtNight(Pickable __instance)
        {
            try
            {
                return !Weather.RefusesPick(__instance);
            }
            catch (Exception e)
            {
                Weather.Report("Abwerfen", e);
                return true;
            }
        }
    }
}

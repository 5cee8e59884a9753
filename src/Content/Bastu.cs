using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Elvatec.Content
{
    /// Bastu: a fire pit under a heap of stones. A player who stays in a shelter close to a burning
    /// stove for twenty seconds gets the Warm status for ten minutes. The vanilla status is used when
    /// the ObjectDB has it; otherwise one is built with stamina and eitr regenerating twice as fast.
    internal static class Bastu
    {
        /// <summary>
        /// A stove is a clone of the vanilla fire pit; Radius is in metres, SweatSeconds in seconds
        /// and WarmMinutes in minutes.
        /// </summary>
        public const string StoveId = "KM_piece_BastuStove";
        public const string Template = "fire_pit";
        public const string StonePile = "stone_pile";
        public const string WarmName = "$se_warm_name";
        /// <summary>
        /// The player must be within this distance of a burning stove's position for the sauna to
        /// count.
        /// </summary>
        public const float Radius = 4f;
        public const float SweatSeconds = 20f;
        public const float WarmMinutes = 10f;

        /// <summary>
        /// Scale and placement for the stone pile fitted around the fire.
        /// </summary>
        public const float PileWidth = 0.95f, PileHeight = 0.5f, PileLift = 0.12f;

        /// <summary>
        /// Keeps ResolveWarm from being subscribed twice when Register is called more than once.
        /// </summary>
        private static bool subscribed;

        public static StatusEffect Warm { get; private set; }
        /// Seconds of the current sweat.
        public static float Sweat => sweat;

        public static void Register()
        {
            // Guard receives the stove id together with AddStove.
            OrchardBuild.Guard(StoveId, AddStove);
            // The Warm status can only be looked up once the ObjectDB holds its items, so the
            // lookup waits for this event.
            if (!subscribed) { subscribed = true; ItemManager.OnItemsRegistered += ResolveWarm; }
        }

        public static void AddTranslations(Dictionary<string, string> english)
        {
            english[ContentLoader.Token(StoveId)] = "Bastu stove";
            english[ContentLoader.Token(StoveId) + "_desc"] =
                $"A heap of stones over a wood fire, the old smoke-sauna way – but without the smoke. Build it "
                + $"inside four walls and a roof and stay close while it burns: after a good sweat you are warm, "
                + $"and stamina and eitr come back twice as fast for {WarmMinutes:0} minutes.";
        }

        private static void AddStove()
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(StoveId, Template);
            Fireplace fire = prefab ? prefab.GetComponent<Fireplace>() : null;
            // Stops unless the clone has both a Fireplace and a Piece component.
            if (fire == null || prefab.GetComponent<Piece>() == null)
            { Jotunn.Logger.LogError("Bastu: Vorlage fire_pit fehlt oder brennt nicht"); return; }

            fire.m_name = "$" + ContentLoader.Token(StoveId);

            // The clone's smoke is removed, and the fire keeps no reference to it.
            foreach (SmokeSpawner spawner in prefab.GetComponentsInChildren<SmokeSpawner>(true))
            {
                // A spawner on the root itself cannot have its object destroyed, as that would
                // remove the whole prefab; only the component goes.
                if (spawner.gameObject == prefab) UnityEngine.Object.DestroyImmediate(spawner);
                else UnityEngine.Object.DestroyImmediate(spawner.gameObject);
            }
            // Cleared so the fire never reaches the destroyed spawner.
            fire.m_smokeSpawner = null;

            // A stone pile around the fire.
            if (SmokeLook.Fit(prefab.transform, StonePile, new Vector3(0f, 0.37f, 0f),
                              new Vector3(PileWidth, PileHeight, PileWidth), 0f) == null)
                Jotunn.Logger.LogWarning("Bastu: Steinhaufen (stone_pile) fehlt – der Ofen ist ein nacktes Lagerfeuer");

            // The stove component makes any placed instance count for InSauna and drives Tick.
            prefab.AddComponent<BastuStove>();

            Jotunn.Configs.PieceConfig config = new Jotunn.Configs.PieceConfig
            {
                Name = "$" + ContentLoader.Token(StoveId),
                Description = "$" + ContentLoader.Token(StoveId) + "_desc",
                PieceTable = Jotunn.Configs.PieceTables.Hammer, Category = Jotunn.Configs.PieceCategories.Misc, CraftingStation = Jotunn.Configs.CraftingStations.Workbench,
            };
            foreach ((string reqItem, int amount) in Cost) config.AddRequirement(reqItem, amount, recover: true);
            Jotunn.Entities.CustomPiece clone = new Jotunn.Entities.CustomPiece(prefab, false, config);
            Sprite icon = Visuals.RenderIcon(prefab);
            if (icon != null) clone.Piece.m_icon = icon;
            Jotunn.Managers.PieceManager.Instance.AddPiece(clone);
        }

        /// Finds the vanilla Warm status once items are registered, builds one if it is missing,
        /// and sets its duration.
        private static void ResolveWarm()
        {
            try
            {
                ObjectDB db = ObjectDB.instance;
                if (db == null) return;
                // The vanilla status is matched by its display token, not by asset name.
                Warm = db.m_StatusEffects.FirstOrDefault(s => s && s.m_name == WarmName);
                if (!Warm)
                {
                    // Built with the campfire's icon.
                    SE_Stats rebuilt = ScriptableObject.CreateInstance<SE_Stats>();
                    rebuilt.name = "KM_SE_BastuWarm";
                    rebuilt.m_name = WarmName;
                    rebuilt.m_tooltip = "$se_warm_tooltip";
                    rebuilt.m_startMessage = "$se_warm_start";
                    rebuilt.m_startMessageType = MessageHud.MessageType.TopLeft;
                    // A built status doubles both stamina and eitr regeneration, as the stove
                    // description promises.
                    rebuilt.m_staminaRegenMultiplier = 2f;
                    rebuilt.m_eitrRegenMultiplier = 2f;
                    rebuilt.m_icon = db.GetStatusEffect(SEMan.s_statusEffectCampFire)?.m_icon;
                    Warm = rebuilt;
                    Jotunn.Logger.LogWarning("Bastu: Vanilla-Status „Warm“ nicht in der ObjectDB – nachgebaut");
                }
                float vanilla = Warm.m_ttl;
                // Overrides the duration of the found status too: 10 minutes gives 600 seconds.
                Warm.m_ttl = WarmMinutes * 60f;
                Jotunn.Logger.LogInfo($"Bastu: Status {Warm.name} ({Warm.GetType().Name}), Dauer {vanilla:0} s → {Warm.m_ttl:0} s"
                    + (Warm is SE_Stats stats ? $", Ausdauer-Regeneration ×{stats.m_staminaRegenMultiplier:0.##}, Eitr ×{stats.m_eitrRegenMultiplier:0.##}" : string.Empty));
            }
            catch (System.Exception e)
            { Jotunn.Logger.LogWarning("Bastu: " + e); }
        }

        /// BastuStove reports here from OnEnable/OnDisable.
        private static readonly List<BastuStove> Stoves = new List<BastuStove>();

        /// Cost of the stove.
        public static readonly (string, int)[] Cost = {
            ("Stone", 20),
            ("Wood", 5),
            ("Flint", 4),
        };

        /// <summary>
        /// Enlisting is idempotent, so an object enabled again is not listed twice.
        /// </summary>
        public static void Enlist(BastuStove stove) { if (!Stoves.Contains(stove)) Stoves.Add(stove); }
        public static void Delist(BastuStove stove) { Stoves.Remove(stove); }

        /// True when the player is alive, in shelter and within reach of a burning stove.
        public static bool InSauna(Player player) =>
            player && !player.IsDead() && player.InShelter()
            && Stoves.Any(s => s && s.Burning && Vector3.Distance(s.transform.position, player.transform.position) <= Radius);

        /// Steps once a second; a gap of more than five seconds counts as no time.
        private static float sweat, lastTick, nextTick;
        /// <summary>
        /// Every stove calls this from Update each frame, but the time gate lets it step only once
        /// a second, whatever the number of stoves.
        /// </summary>
        public static void Tick()
        {
            float now = Time.time;
            if (now < nextTick) return;
            nextTick = now + 1f;
            // A gap over five seconds, such as a pause or the first tick with lastTick at zero,
            // adds no sweat instead of a jump.
            float elapsed = now - lastTick > 5f ? 0f : now - lastTick;
            lastTick = now;
            Step(Player.m_localPlayer, elapsed);
        }

        /// Outside a sauna the sweat resets; after enough sweat the Warm status is applied.
        public static void Step(Player player, float elapsed)
        {
            // Leaving shelter or range, dying, or having no Warm status resets sweat to zero, so
            // the twenty seconds must be continuous.
            if (!Warm || !InSauna(player)) { sweat = 0f; return; }
            sweat += elapsed;
            // Once reached, sweat stays above the limit, so each further tick in the sauna resets
            // the status timer and the ten minutes count from leaving.
            if (sweat >= SweatSeconds)
                player.GetSEMan().AddStatusEffect(Warm, resetTime: true);
        }
    }

    /// Registers a stove with the bastu while enabled and drives its tick.
    internal sealed class BastuStove : MonoBehaviour
    {
        Fireplace fire;
        ZNetView view;
        /// True while the stove's fire burns.
        public bool Burning => view && view.IsValid() && fire && fire.IsBurning();
        void Awake() { fire = GetComponent<Fireplace>(); view = GetComponent<ZNetView>(); }
        void OnEnable() => Bastu.Enlist(this);
        void OnDisable() => Bastu.Delist(this);
        void Update() => Bastu.Tick();
    }
}

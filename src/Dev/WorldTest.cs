/*
 * Runs an unattended in-game test and writes a report. When the WeltTest switch is on, Init sends
 * saves to a separate folder and starts two coroutines, Run and Watchdog. Run waits for the main
 * menu, then starts or reuses a fixed test world. It runs synchronous checks through Step and
 * coroutine checks through Wrap and Part, and the WeltTestNur keywords can limit which areas run.
 * Every check reports through Ok, Fail and Info into one shared report and two counters. Finish
 * writes these to weltcheck.txt and quits the game, and Watchdog calls Finish itself if the run
 * hangs. Helpers such as Place, Clear, Photo, Count and Sells are internal so other test classes
 * can use them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev
{
    // Automatischer Welttest: mit WeltTest = true (Abschnitt Entwicklung) startet das Spiel ohne
    // Klicks durch das Menü in eine eigene Testwelt (BepInEx/Elvatec_TestSave, Seed KochTest42),
    // lässt dort alle Mod-Prüfungen laufen, macht Fotos von Bauteilen und kleinen Funden
    // (BepInEx/Elvatec_Dump/welt) und beendet das Spiel.
    internal static class WorldTest
    {
        /// <summary>
        /// Name of the folder under the BepInEx root that Init creates and passes to
        /// Utils.SetSaveDataPath. The WeltTest description shows the same name.
        /// </summary>
        public const string SaveFolder = "Elvatec_TestSave";
        /// <summary>
        /// StartWorld uses this name for the character profile and also for the world it creates or
        /// looks up.
        /// </summary>
        private const string ProfileName = "ElvatecTest";
        private const string WorldName = "ElvatecTest";
        /// <summary>
        /// The seed only matters when StartWorld creates a new world. A test world already saved
        /// under the profile name is reused with the seed it has.
        /// </summary>
        private const string Seed = "KochTest42";
        /// <summary>
        /// Bound in Init. Active reads it, so until Init has run Active is false.
        /// </summary>
        private static ConfigEntry<bool> enabled;
        // Hängt an den vollen Test die Bewegungsprüfung WorldTestAnim an.
        private static ConfigEntry<bool> motion;

        // Stichworte für WeltTestNur: ein einzelner Prüfbereich läuft schneller nach kleinen
        // Änderungen. Rezepte, Umwandlungen, Bauteile und die Item-Grundprüfung laufen immer.
        public static readonly string[] Topics = new string[]
        {
            "Grundlagen", "Händler", "Fotos", "Küche", "Honig", "Geheimnisse", "Hugin", "Funde", "Beute",
            "Feinschliff", "Tiere", "Schmiede", "Verfeinern", "Sauna", "Wetter", "Räucherhaus", "Skalde",
            "Händlerin", "Lieder", "Vorratskammer", "Würze", "Kisten", "Crafting", "Kochbuch", "Obstholz",
            "Fällen", "Altbäume", "Feuer", "Taschen",
        };
        /// <summary>
        /// Raw comma-separated keyword text from WeltTestNur. Wanted parses it once into the wanted
        /// set.
        /// </summary>
        private static ConfigEntry<string> only;
        /// <summary>
        /// Stays null until the first call to Wanted and is never rebuilt afterwards, so the filter
        /// is fixed for the whole run.
        /// </summary>
        private static HashSet<string> wanted;
        /// <summary>
        /// Decides whether an area runs. It returns true when no filter is set, or when any given
        /// key is in the filter, ignoring case. Example: WeltTestNur " feuer , Skalde" gives the
        /// set {feuer, Skalde}. Wanted("Obstholz", "Feuer") is then true and Wanted("Honig") is
        /// false. Called with no keys it is true only for an empty filter, because Any over no keys
        /// is false.
        /// </summary>
        public static bool Wanted(params string[] keys)
        {
            // If Init has not bound the entry, only is null and the filter is empty. Blank pieces
            // such as the one from a trailing comma are dropped.
            if (wanted is null)
                wanted = new HashSet<string>(
                    (only?.Value ?? string.Empty).Split(',').Select(s => s.Trim()).Where(s => s.Length > 0),
                    StringComparer.OrdinalIgnoreCase);
            return wanted.Count == 0 || keys.Any(wanted.Contains);
        }
        /// <summary>
        /// True exactly when a non-empty filter is set, because Wanted() with no keys reduces to
        /// wanted.Count == 0.
        /// </summary>
        public static bool Filtered => !Wanted();

        /// <summary>
        /// Only Ok and Fail change these counters. Finish puts both into the report header and the
        /// log line.
        /// </summary>
        private static int ok, failures;
        /// <summary>
        /// One report shared by this class and every other test part that calls Ok, Fail or Info.
        /// The entries keep the order in which checks ran.
        /// </summary>
        private static readonly System.Text.StringBuilder Report = new System.Text.StringBuilder();
        /// <summary>
        /// Run sets this first. Photo, WriteVegetation and Finish all write into it, so they need
        /// Run to have started.
        /// </summary>
        private static string dir;
        /// <summary>
        /// Set by Finish. Watchdog reads it so it does not finish a second time after a normal end.
        /// </summary>
        private static bool finished;
        /// <summary>
        /// Shown in the timeout message. Only the coroutine steps and Part update it, so a hang
        /// inside a synchronous check reports the last coroutine name.
        /// </summary>
        private static string currentStep = "Start";

        /// <summary>
        /// False until Init has bound the switch, and false again whenever the switch is off.
        /// </summary>
        public static bool Active => enabled is not null && enabled.Value;

        /// <summary>
        /// Binds all three development entries even when the test is off, so they appear in the
        /// config file. Only then, if the switch is on, does it redirect saves and start the run.
        /// </summary>
        public static void Init(BaseUnityPlugin plugin)
        {
            enabled = plugin.Config.Bind("Entwicklung", "WeltTest", false,
                string.Format("Startet nach dem Hauptmenü eine Testwelt in BepInEx/{0} (eigener Charakter und eigene Welt), prüft Rezepte, Öfen, Drops und Spezialeffekte, macht Screenshots und beendet das Spiel. Nur für automatische Tests.", SaveFolder));
            motion = plugin.Config.Bind("Entwicklung", "WeltTestBewegung", false,
                "Hängt an den Welttest die Bewegungs-Prüfung an (Schläge, Essen, Tiere, Skalde, Hugin, Stationen; rund zehn Minuten, Bildstreifen anim_*.png). Ihre Abweichungen stehen als Hinweis im Bericht und zählen nie als FEHLER.");
            only = plugin.Config.Bind("Entwicklung", "WeltTestNur", string.Empty,
                "Nur diese Teile des Welttests (Stichworte durch Komma getrennt), z. B. \"Feuer,Skalde,Würze\" – schneller nach kleinen Änderungen. Leer = alles (vor einem Release). Rezepte, Umwandlungen, Bauteile und die Item-Grundprüfung laufen immer. Stichworte: " + string.Join(", ", Topics));
            if (!Active)
                return;
            // The folder is created before its path goes to Utils.SetSaveDataPath, and both happen
            // before Run can reach StartWorld.
            string folder = Path.Combine(Paths.BepInExRootPath, SaveFolder);
            Directory.CreateDirectory(folder);
            Utils.SetSaveDataPath(folder);
            // Run and Watchdog both run on the plugin object side by side. Watchdog keeps its own
            // clock and does not wait for Run.
            plugin.StartCoroutine(Run());
            plugin.StartCoroutine(Watchdog());
        }

        #region Bericht

        /// <summary>
        /// "OK", "FEHLER" and the blank prefix of Info all have the same width, so the report lines
        /// up in columns.
        /// </summary>
        internal static void Ok(string text) { ok++; Report.AppendLine("OK     " + text); }
        internal static void Fail(string text) { failures++; Report.AppendLine("FEHLER " + text); }
        /// <summary>
        /// Info adds a line without changing a counter, so it never affects the OK/FEHLER totals.
        /// </summary>
        internal static void Info(string text) { Report.AppendLine("       " + text); }

        // Schutz je Prüfung: scheitert sie mit einer Ausnahme, steht das als FEHLER im Bericht
        // und der Lauf geht weiter.
        private static void Step(string name, Action action)
        {
            // ex is formatted whole, so the report gets the exception with its stack trace. Step
            // does not set currentStep.
            try { action(); }
            catch (Exception ex) { Fail(string.Format("Schritt '{0}' abgestürzt: {1}", name, ex)); }
        }

        #endregion

        #region Ablauf

        /// <summary>
        /// Gives the whole run 1500 seconds (25 minutes) of real time, unaffected by game time
        /// scale, before it forces an end.
        /// </summary>
        private static IEnumerator Watchdog()
        {
            yield return new WaitForSecondsRealtime(1500f);
            // If Run has already called Finish, nothing happens here. Otherwise the report ends
            // with the timeout and the last step name.
            if (!finished)
                Finish("Zeitüberschreitung, hängt bei: " + currentStep);
        }

        /// <summary>
        /// Runs every stage in a fixed order. It waits for the menu, starts the world and waits for
        /// the player, then runs the always-on checks, the keyword-filtered areas and the optional
        /// motion check, and finally calls Finish.
        /// </summary>
        private static IEnumerator Run()
        {
            // All output files of the run go to BepInEx/Elvatec_Dump/welt. Finish writes
            // weltcheck.txt there, so this directory must exist before any path that can reach
            // Finish.
            dir = Path.Combine(Paths.BepInExRootPath, "Elvatec_Dump", "welt");
            Directory.CreateDirectory(dir);

            // One realtime deadline of 600 seconds, counted from here, covers both waits below
            // together: the menu wait and the arrival in the world.
            float deadline = Time.realtimeSinceStartup + 600f;
            // Polls once per frame until the start-screen instance exists and DevTools.MenuDone is
            // true.
            while (!FejdStartup.instance || !DevTools.MenuDone)
            {
                if (Time.realtimeSinceStartup > deadline) { Finish("Hauptmenü nicht erreicht"); yield break; }
                yield return null;
            }
            // WaitForSeconds counts scaled game time, while the deadline counts real time.
            yield return new WaitForSeconds(3f);

            // If StartWorld throws, Step records a FEHLER and the loop below waits until the
            // deadline. The run then ends with "Spieler nicht in der Welt angekommen".
            Step("Welt starten", StartWorld);
            while (!Player.m_localPlayer || !ZNetScene.instance)
            {
                if (Time.realtimeSinceStartup > deadline) { Finish("Spieler nicht in der Welt angekommen"); yield break; }
                yield return null;
            }
            // After the player and the scene exist, the checks wait another 15 seconds of game
            // time before they start.
            yield return new WaitForSeconds(15f);

            // The same player reference goes to every later check and test part.
            Player player = Player.m_localPlayer;
            Info(string.Format("Spieler bei {0}, Biom {1}", player.transform.position, player.GetCurrentBiome()));

            // A filtered run says at the top of the report which keywords it is limited to.
            if (Filtered)
                Info("Schneller Lauf, nur: " + string.Join(", ", wanted));

            // Rezepte und Umwandlungen gehören zum Zusammenbau des Spiels: ohne sie hat nichts Sinn.
            Step("Rezepte", CheckRecipes);
            Step("Umwandlungen", CheckConversions);
            Step("Bauteile", CheckPieces);
            Step("Items", CheckItems);
            // CheckCookbook runs even in a filtered run. Only its photo coroutine on the next line
            // depends on the Kochbuch keyword.
            Step("Kochbuch", CheckCookbook);
            // currentStep is set before each yielded coroutine so that a hang is reported under
            // its name. Wrap records a throwing coroutine as FEHLER and lets Run go on.
            if (Wanted("Kochbuch")) { currentStep = "CookbookPhotos"; yield return Wrap(CookbookPhotos(player)); }

            // The Grundlagen keyword covers drops, mining finds, vegetation, the status effect
            // checks and the trophy-luck coroutine. The synchronous ones go through Step, so one
            // crash does not stop the rest.
            if (Wanted("Grundlagen"))
            {
                Step("Drops", CheckDrops);
                Step("Leviathan", CheckLeviathan);
                Step("Wildwuchs", CheckVegetation);
                Step("Spawn-Regeln", WriteVegetation);
                Step("Nässe und Kälte", () => CheckBlocking(player));
                Step("Met-Gruppen", () => CheckCategories(player));
                Step("Buff-Essen nachlegen", () => CheckFoodRenewal(player));
                currentStep = "CheckTrophyLuck";
                yield return Wrap(CheckTrophyLuck(player));
            }

            // The Händler keyword also turns on the WorldTestTraders part further down.
            if (Wanted("Händler"))
            {
                Step("Händlerkleidung", CheckWear);
                currentStep = "CheckHaldor";
                yield return Wrap(CheckHaldor(player));

                currentStep = "CheckHildir";
                yield return Wrap(CheckHildir(player));
            }

            if (Wanted("Fotos")) { currentStep = "Photos"; yield return Wrap(Photos(player)); }

            // Each part runs when any of its keywords is wanted, and English aliases work as well.
            // Example: "Küche" or "Kitchen" runs WorldTestKitchen. Some keywords reach more than
            // one part: Tiere runs Fauna and Frost, Funde runs Finds and Harvest, Skalde runs
            // Guest and Wishes. Orchard answers to five keywords.
            yield return Part("WorldTestKitchen", () => WorldTestKitchen.Run(player), "Küche", "Kitchen");
            yield return Part("WorldTestHoney", () => WorldTestHoney.Run(player), "Honig", "Honey");
            yield return Part("WorldTestSecrets", () => WorldTestSecrets.Run(player), "Geheimnisse", "Secrets");
            yield return Part("WorldTestHugin", () => WorldTestHugin.Run(player), "Hugin");
            yield return Part("WorldTestFinds", () => WorldTestFinds.Run(player), "Funde", "Finds");
            yield return Part("WorldTestLoot", () => WorldTestLoot.Run(player), "Beute", "Loot");
            yield return Part("WorldTestPolish", () => WorldTestPolish.Run(player), "Feinschliff", "Polish");
            yield return Part("WorldTestFauna", () => WorldTestFauna.Run(player), "Tiere", "Fauna");
            yield return Part("WorldTestForge", () => WorldTestForge.Run(player), "Schmiede", "Forge");
            yield return Part("WorldTestRefine", () => WorldTestRefine.Run(player), "Verfeinern", "Refine");
            yield return Part("WorldTestBastu", () => WorldTestBastu.Run(player), "Sauna", "Bastu");
            yield return Part("WorldTestWeather", () => WorldTestWeather.Run(player), "Wetter", "Weather");
            yield return Part("WorldTestSmoke", () => WorldTestSmoke.Run(player), "Räucherhaus", "Smoke");
            yield return Part("WorldTestGuest", () => WorldTestGuest.Run(player), "Skalde", "Händlerin", "Guest");
            yield return Part("WorldTestSong", () => WorldTestSong.Run(player), "Lieder", "Song");
            yield return Part("WorldTestPantry", () => WorldTestPantry.Run(player), "Vorratskammer", "Würze", "Pantry");
            yield return Part("WorldTestNearbyCrafting", () => WorldTestNearbyCrafting.Run(player), "Kisten", "Crafting");
            yield return Part("WorldTestOrchard", () => WorldTestOrchard.Run(player), "Obstholz", "Altbäume", "Feuer", "Fällen", "Orchard");
            yield return Part("WorldTestPockets", () => WorldTestPockets.Run(player), "Taschen", "Pockets");
            yield return Part("WorldTestTraders", () => WorldTestTraders.Run(player), "Händler", "Traders");
            yield return Part("WorldTestFrost", () => WorldTestFrost.Run(player), "Tiere", "Frost");
            yield return Part("WorldTestHarvest", () => WorldTestHarvest.Run(player), "Funde", "Harvest");
            yield return Part("WorldTestWishes", () => WorldTestWishes.Run(player), "Skalde", "Wishes");

            // The motion check runs only when the WeltTestBewegung switch is on and the run is not
            // filtered. motion is null only if Init never bound it.
            if (motion is not null && motion.Value && !Filtered)
            {
                currentStep = "WorldTestAnim";
                Info("── WorldTestAnim ──");
                // This coroutine is yielded directly, not through Wrap.
                yield return WorldTestAnim.Guarded(player);
            }
            else
            {
                Info("── WorldTestAnim ── übersprungen (Schalter WeltTestBewegung = false)");
            }

            // A normal end passes null, so Finish adds no extra FEHLER line.
            Finish(null);
        }

        // Ein Bereich des Welttests: läuft nur, wenn sein Stichwort gewählt ist.
        private static IEnumerator Part(string name, Func<IEnumerator> routine, params string[] keys)
        {
            // A skipped part leaves an Info line in the report and changes neither counter.
            if (!Wanted(keys)) { Info("── " + name + " ── übersprungen"); yield break; }
            currentStep = name; Info("── " + name + " ──");
            yield return Wrap(routine());
        }

        #endregion

        #region Prüfungen

        /// <summary>
        /// Checks every registered mod item. It needs an ObjectDB entry, an icon, a translated name
        /// and description, and for each buff a status effect with icon and name. Mead bases must
        /// mention the finished mead's effect, and every pickup model must have a large enough
        /// footprint. Plants' models are checked the same way. All problems are gathered into a
        /// single OK or FEHLER line, and model enlargements go into an Info line.
        /// </summary>
        private static void CheckItems()
        {
            string Localized(string token) => Localization.instance.Localize(token);
            // Text that is blank, or still contains '[' or '$', counts as untranslated.
            bool Broken(string text) => string.IsNullOrWhiteSpace(text) || text.Contains("[") || text.Contains("$");

            List<string> problems = new List<string>();
            List<string> enlargedModels = new List<string>();
            int count = 0;
            foreach (ItemDef def in ContentLoader.Items)
            {
                // Items that ContentLoader.GetItem does not return are skipped and not counted in
                // the total.
                if (ContentLoader.GetItem(def.Id) is null) continue;
                count++;
                // Each step is null-conditional, so a missing prefab, ItemDrop or item data gives
                // null. That one problem is recorded, and the remaining checks for the item are
                // skipped.
                ItemDrop.ItemData.SharedData shared = ObjectDB.instance.GetItemPrefab(def.Id)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (shared is null) { problems.Add(def.Id + ": nicht in der ObjectDB"); continue; }
                // The first icon is tested with Unity's object truth test, which also catches a
                // destroyed sprite.
                if (shared.m_icons == null || shared.m_icons.Length == 0 || !shared.m_icons[0])
                    problems.Add(def.Id + ": kein Icon");
                if (Broken(Localized(shared.m_name)) || Broken(Localized(shared.m_description)))
                    problems.Add(def.Id + ": Name '" + Localized(shared.m_name) + "' oder Text unübersetzt");
                // Mead bases are recognised by the id prefix KM_MeadBase plus one extra id. Their
                // localized description must contain "Effect:".
                if (def.Id.StartsWith("KM_MeadBase", StringComparison.Ordinal) || def.Id == "KM_SkaldsMeadBase")
                {
                    // Ansätze nennen auch den Effekt des Mets, der aus ihnen wird.
                    if (!Localized(shared.m_description).Contains("Effect:"))
                        problems.Add(def.Id + ": Met-Ansatz nennt den Effekt des fertigen Mets nicht");
                }
                if (def.Buff is not null)
                {
                    var effect = shared.m_consumeStatusEffect;
                    if (!effect || !effect.m_icon || Broken(Localized(effect.m_name)))
                        problems.Add(def.Id + ": Effekt " + def.Buff + " fehlt, ohne Icon oder unübersetzt");
                }
                // Any item that reached this point gets the model check as well, even if earlier
                // checks already found problems with it.
                CheckPickupModel(def.Id, def.Model, enlargedModels, problems);
            }
            // Each plant is checked twice: its own model under its id, and its fruit model under
            // the id with " fruit" added. A null model is skipped inside CheckPickupModel.
            foreach (PlantDef plant in ContentLoader.Plants)
            {
                CheckPickupModel(plant.Id, plant.Model, enlargedModels, problems);
                CheckPickupModel(plant.Id + " fruit", plant.FruitModel, enlargedModels, problems);
            }

            // The FEHLER line shows the total number of problems but lists only the first twelve.
            if (problems.Count == 0)
                Ok(string.Format("Items: alle {0} vorhanden, mit Icon, Name und Text; jeder Effekt mit Icon und Namen", count));
            else
                Fail(string.Format("Items: {0} unfertig – ", problems.Count) + string.Join("; ", problems.Take(12)));
            Info(enlargedModels.Count == 0
                ? "Kleine Sammelmodelle: keine Vergrößerung erforderlich"
                : "Kleine Sammelmodelle (Bodenbreite vorher → nachher): " + string.Join("; ", enlargedModels));
        }

        // Das Fenster am Kochbuchpult als Bild: Rezepte wie am Kessel, mit Beschreibung,
        // Craften gesperrt.
        private static IEnumerator CookbookPhotos(Player player)
        {
            // The desk is placed 1.5 m in front of the player, facing the player, after a 2.5 m
            // radius around that spot is cleared. Place puts it on the ground height there.
            Vector3 position = player.transform.position + player.transform.forward * 1.5f;
            Clear(position, 2.5f);
            GameObject stand = Place("KM_piece_Cookbook", position, Quaternion.LookRotation(-player.transform.forward));
            yield return new WaitForSeconds(1.5f);

            // stand is null when Place failed, and station is null when the prefab has no
            // CraftingStation. Either case fails the check.
            CraftingStation station = stand ? stand.GetComponent<CraftingStation>() : null;
            InventoryGui gui = InventoryGui.instance;
            if (!station || !gui) { Fail(string.Format("Kochbuch: Pult ließ sich nicht aufstellen (Station {0})", station != null)); yield break; }

            Vector3 at = stand.transform.position;
            // The outside photo is taken from 2.2 m on the player's side of the desk, 1.2 m to the
            // right and 1.6 m up, looking at a point 0.8 m above its base.
            Photo("kochbuch_pult",
                at + player.transform.forward * -2.2f + player.transform.right * 1.2f + Vector3.up * 1.6f,
                at + Vector3.up * 0.8f);
            // The station must be set on the player before the inventory GUI opens. The GUI then
            // lists that station's recipes as if the player were using it.
            player.SetCraftingStation(station);
            gui.Show(null, 1);
            yield return new WaitForSeconds(1.5f);

            int listed = gui.m_availableRecipes.Count;
            // The check prefers KM_WildLeekSoup. If that is missing, it takes the first mod recipe
            // with at least three ingredients. If neither exists, index stays -1, no recipe is
            // selected and the check fails.
            int index = gui.m_availableRecipes.FindIndex(p => p.Recipe && p.Recipe.m_item.name == "KM_WildLeekSoup");
            if (index < 0) index = gui.m_availableRecipes.FindIndex(p => p.Recipe && p.Recipe.m_item.name.StartsWith("KM_", StringComparison.Ordinal) && p.Recipe.m_resources.Length >= 3);
            if (index >= 0) gui.SetRecipe(index, true);
            yield return new WaitForSeconds(1f);

            // The recipe text and the craft button state are read while the window is still open.
            // Hide follows only after the screenshot.
            string details = gui.m_recipeDecription.text ?? string.Empty;
            bool craftable = gui.m_craftButton.interactable;
            // Unlike Photo, this captures the whole screen with the UI, so the open window is in
            // the picture. Unity writes the file at the end of the frame, which is why the wait
            // follows.
            ScreenCapture.CaptureScreenshot(Path.Combine(Paths.BepInExRootPath, "Elvatec_Dump", "welt", "kochbuch_fenster.png"));
            yield return new WaitForSeconds(1f);

            gui.Hide();
            player.SetCraftingStation(null);
            // A pass needs at least 100 listed recipes, a selected recipe, a description with both
            // "Made at" and "Needs", and a craft button that cannot be clicked. The excerpt is cut
            // to at most 240 characters, measured on the text before each newline becomes " | ".
            // The longer replaced text always has room for that cut.
            if (listed >= 100 && index >= 0 && details.Contains("Made at") && details.Contains("Needs") && !craftable)
                Ok(string.Format("Kochbuch: Fenster wie am Kessel mit {0} Rezepten, Craften gesperrt; Beschreibung: ", listed) + details.Replace("\n", " | ").Substring(0, Mathf.Min(240, details.Length)) + " (Fotos kochbuch_pult, kochbuch_fenster)");
            else
                Fail(string.Format("Kochbuch-Fenster: {0} Rezepte, gewählt {1}, craftbar {2}, Beschreibung '{3}'", listed, index, craftable, details));
            // The desk is destroyed only on this path. The early exit above leaves a placed stand
            // behind.
            ZNetScene.instance.Destroy(stand);
        }


        /// <summary>
        /// Checks that the cookbook desk prefab is in the Hammer's piece table. It then asks
        /// Cookbook.Validate for the recipe count or an error text, and the Ok line shows the
        /// desk's category and building cost.
        /// </summary>
        private static void CheckCookbook()
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("KM_piece_Cookbook");
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
            // Any of three failures ends the check with one FEHLER line: the Hammer table is
            // missing, the prefab is missing, or the prefab is not in the table.
            if (!hammer || !prefab || !hammer.m_pieces.Contains(prefab))
            { Fail(string.Format("Kochbuch: Pult nicht im Hammer (Prefab {0}, Hammer {1})", prefab != null, hammer != null)); return; }
            if (Cookbook.Validate(out int recipes, out string error))
                Ok(string.Format("Kochbuch: Pult im Hammer (Reiter {0}, Werkbank, ", piece.m_category)
                    + $"{string.Join(", ", piece.m_resources.Select(r => $"{r.m_amount} {r.m_resItem?.name}"))}) als Station mit {recipes} Rezepten");
            else Fail("Kochbuch: " + error);
        }

        /// <summary>
        /// Measures a pickup model's ground footprint before and after
        /// Models.EnsurePickupFootprint, taking the larger of width and depth. Example: a size of
        /// 0.08 × 0.05 × 0.12 gives a footprint of 0.12. The result falls into one of three
        /// outcomes. A footprint that was zero or is still below the minimum (with 0.001 tolerance)
        /// is a problem. A footprint that was below and is now enough is recorded as an
        /// enlargement. A footprint that was already enough but whose scale changed is a problem.
        /// </summary>
        private static void CheckPickupModel(string id, ModelRef model, List<string> enlargedModels, List<string> problems)
        {
            // Items and plants without a model are skipped, which is how fruitless plants pass.
            if (model is null) return;
            Vector3 before = Models.Size(model);
            float beforeFootprint = Mathf.Max(before.x, before.z);
            ModelRef fixedModel = Models.EnsurePickupFootprint(model, Models.MinimumPickupFootprint);
            Vector3 after = Models.Size(fixedModel);
            float afterFootprint = Mathf.Max(after.x, after.z);
            if (beforeFootprint <= 0f || afterFootprint + 0.001f < Models.MinimumPickupFootprint)
                problems.Add(string.Format("{0}: Sammelmodell zu klein oder nicht ladbar ({1:0.00} m)", id, afterFootprint));
            else if (beforeFootprint < Models.MinimumPickupFootprint)
                enlargedModels.Add(string.Format("{0} {1:0.00} → {2:0.00} m", id, beforeFootprint, afterFootprint));
            else if (!Mathf.Approximately(fixedModel.Scale, model.Scale))
                problems.Add(id + ": bereits großes Modell wurde unerwartet skaliert");
        }

        // Führt eine Prüfung mit allen verschachtelten Abläufen aus; eine Ausnahme darin steht
        // als FEHLER im Bericht, und der Rest des Laufs läuft weiter.
        private static IEnumerator Wrap(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                var e = stack.Peek();
                object current;
                try
                {
                    // A finished enumerator is popped, and the one below it is asked for its next
                    // value on the following pass through the loop.
                    if (!e.MoveNext())
                    {
                        stack.Pop();
                        continue;
                    }
                    current = e.Current;
                }
                catch (Exception ex)
                {
                    Fail("Ablauf abgestürzt: " + ex);
                    stack.Pop();
                    continue;
                }
                // A nested IEnumerator is run here on the stack instead of being handed to Unity.
                // Other values, such as null or WaitForSeconds, go to Unity to wait on.
                if (current is IEnumerator inner) stack.Push(inner); else yield return current;
            }
        }

        /// <summary>
        /// Ends the run. An error text becomes a final FEHLER before the header is built, so the
        /// totals include it. The header with the filter and both counts goes first in the report.
        /// The file is written as UTF-8 without a byte order mark, and then the game quits.
        /// </summary>
        private static void Finish(string error)
        {
            if (error != null) Fail(error);
            finished = true;
            Report.Insert(0, string.Format("Welttest{0}: {1} OK, {2} FEHLER{3}", Filtered ? " (nur " + string.Join(", ", wanted) + ")" : string.Empty, ok, failures, Environment.NewLine));
            File.WriteAllText(Path.Combine(dir, "weltcheck.txt"), Report.ToString(), new System.Text.UTF8Encoding(false));
            Jotunn.Logger.LogInfo(string.Format("Welttest fertig: {0} OK, {1} FEHLER", ok, failures));
            Application.Quit();
        }

        #endregion

        #region Welt

        /// <summary>
        /// Loads or creates the test profile, turns off its first-spawn flag and makes it the
        /// active profile. It then reuses the test world or creates and saves a new one with the
        /// fixed seed. Finally it sets ZNet up to host that world and loads the main scene.
        /// </summary>
        private static void StartWorld()
        {
            PlayerProfile profile = new PlayerProfile(ProfileName, FileHelpers.FileSource.Legacy);
            // If the profile cannot be loaded, for example on the first run in the test folder, it
            // is given a character name and then saved.
            if (!profile.Load()) profile.SetName("Elvatec");
            profile.m_firstSpawn = false;
            profile.Save();
            Game.SetProfile(ProfileName, FileHelpers.FileSource.Legacy);

            World world;
            // A world that exists under the profile name and is not marked deleted is reused.
            // World.GetCreateWorld then returns it with its own seed.
            if (SaveSystem.TryGetSaveByName(ProfileName, SaveDataType.World, out var existing) && !existing.IsDeleted)
            {
                // Vorhandene Testwelt weiterverwenden; wer den Start prüfen will, löscht sie vorher.
                world = World.GetCreateWorld(ProfileName, FileHelpers.FileSource.Legacy);
            }
            else
            {
                world = new World(ProfileName, Seed);
                world.m_fileSource = FileHelpers.FileSource.Legacy;
                // A new world gets save number 0, and its metadata file is written before the
                // scene loads.
                SaveSystem.SetSaveNumber(0);
                world.SaveWorldFWLData(DateTime.Now);
            }
            Info(string.Format("Welt '{0}', Seed '{1}'", world.m_name, world.m_seedName));
            ZNet.m_onlineBackend = OnlineBackendType.Steamworks;
            ZNet.SetServer(true, false, false, world.m_name, string.Empty, world);
            ZNet.ResetServerHost();
            FejdStartup.instance.LoadMainScene();
        }

        // Ein nicht aufgelöstes Prefab ist nach dem Laden ein Platzhalter (JotunnMock).
        private static bool Unresolved(GameObject prefab)
            => !prefab || prefab.name.StartsWith("JVLmock", StringComparison.Ordinal);

        /// <summary>
        /// Looks up each mod item that has a station in ObjectDB's recipes, keyed by item name.
        /// Only the first recipe per item name is kept. A recipe counts as correct when its station
        /// name equals def.Station ("-" when it has none), none of its ingredients is unresolved,
        /// and it has as many ingredients as def.Ingredients. Every failure adds its own FEHLER.
        /// The final Ok line reports only the correct ones.
        /// </summary>
        private static void CheckRecipes()
        {
            Dictionary<string, Recipe> all = ObjectDB.instance.m_recipes.Where(r => r && r.m_item).GroupBy(r => r.m_item.name).ToDictionary(g => g.Key, g => g.First());
            int count = 0;
            foreach (ItemDef def in ContentLoader.Items.Where(d => d.Station is not null))
            {
                if (!all.TryGetValue(def.Id, out Recipe recipe)) { Fail("Rezept " + def.Id + " fehlt"); continue; }
                string station = recipe.m_craftingStation ? recipe.m_craftingStation.name : "-";
                List<Piece.Requirement> unresolved = recipe.m_resources.Where(r => !r.m_resItem || Unresolved(r.m_resItem.gameObject)).ToList();
                if (station != def.Station || unresolved.Count > 0 || recipe.m_resources.Length != def.Ingredients.Length)
                    Fail(string.Format("Rezept {0}: Station {1} (soll {2}), {3}/{4} Zutaten, ", def.Id, station, def.Station, recipe.m_resources.Length, def.Ingredients.Length) + string.Format("{0} unaufgelöst", unresolved.Count));
                else
                    count++;
            }
            // Festmahlplatten haben ein eigenes Material-Rezept.
            foreach (FeastDef feast in ContentLoader.Feasts)
            {
                // A feast needs a recipe named after its id plus "_Material", with every
                // ingredient resolved. Whether that recipe is enabled is only reported.
                if (!all.TryGetValue(feast.Id + "_Material", out Recipe recipe) || recipe.m_resources.Any(r => !r.m_resItem))
                    Fail("Festmahl-Rezept " + feast.Id + " fehlt oder hat unaufgelöste Zutaten");
                else
                {
                    Info(string.Format("Festmahl {0}: Rezept aktiv {1}", feast.Id, recipe.m_enabled));
                    count++;
                }
            }
            Ok(string.Format("{0} Rezepte mit richtiger Station und aufgelösten Zutaten", count));
        }

        // Jede Umwandlung der Mod muss in ihrer Station eingetragen sein: Kochstationen,
        // Fermenter und Windmühle.
        private static void CheckConversions()
        {
            // Each station entry counts on its own. An item that cooks at two stations can add up
            // to 2.
            int count = 0;
            foreach (ItemDef def in ContentLoader.Items)
            {
                // An item may cook at several stations, and each station returned by
                // ContentLoader.CookStations must hold a conversion from CookFrom to the item.
                if (def.CookFrom is not null)
                    foreach (string station in ContentLoader.CookStations(def))
                    {
                        CookingStation cooking = ZNetScene.instance.GetPrefab(station)?.GetComponent<CookingStation>();
                        if (cooking && cooking.m_conversion.Any(c => c.m_from && c.m_to && c.m_from.name == def.CookFrom && c.m_to.name == def.Id))
                            count++;
                        else
                            Fail("Umwandlung " + def.CookFrom + " → " + def.Id + " fehlt in " + station);
                    }
                if (def.FermentFrom is not null)
                {
                    // The fermenter and the windmill are looked up by their prefab names. The
                    // windmill's conversions are read from a Smelter component.
                    Fermenter fermenter = ZNetScene.instance.GetPrefab("fermenter")?.GetComponent<Fermenter>();
                    if (fermenter && fermenter.m_conversion.Any(c => c.m_from && c.m_to && c.m_from.name == def.FermentFrom && c.m_to.name == def.Id))
                        count++;
                    else
                        Fail("Fermenter " + def.FermentFrom + " → " + def.Id + " fehlt");
                }
                if (def.MillFrom is not null)
                {
                    Smelter mill = ZNetScene.instance.GetPrefab("windmill")?.GetComponent<Smelter>();
                    if (mill && mill.m_conversion.Any(c => c.m_from && c.m_to && c.m_from.name == def.MillFrom && c.m_to.name == def.Id))
                        count++;
                    else
                        Fail("Windmühle " + def.MillFrom + " → " + def.Id + " fehlt");
                }
            }
            CookingStation oven = ZNetScene.instance.GetPrefab("KM_piece_ClayOven")?.GetComponent<CookingStation>();
            // The clay oven line is information only. It shows 0 conversions and "-" as fuel when
            // the prefab or component is missing.
            Info(string.Format("Lehmofen: {0} Umwandlungen, Brennstoff {1}", oven is not null ? oven.m_conversion.Count : 0, oven?.m_fuelItem?.name ?? "-"));
            Ok(string.Format("{0} Umwandlungen (Bratspieß, Eisenspieß, Öfen, Fermenter, Windmühle) eingetragen", count));
            // The order check runs after the counting, so its result follows the conversion
            // summary in the report.
            CheckFermenterOrder();
        }

        // Der Fermenter nimmt die erste passende Umwandlung: alle Met-Ansätze müssen vor den
        // Sonderfällen stehen, die ebenfalls aus einem Ansatz entstehen können.
        private static void CheckFermenterOrder()
        {
            // Checks that the fermenter's conversion list has every mead-base input before the
            // special inputs. bases holds the items crafted at piece_MeadCauldron, and late holds
            // the FermentFrom of items that ContentLoader.IsLateFerment marks. lastBase is the
            // highest list position of any base input, or -1 when there is none. Example: order
            // [A, B, S, C] with bases A, B, C and late S gives lastBase 3. S sits at 2, which is
            // below 3, so S is stuck. A late input missing from the list has index -1, so it is
            // stuck too.
            Fermenter fermenter = ZNetScene.instance.GetPrefab("fermenter")?.GetComponent<Fermenter>();
            if (!fermenter) { Fail("Fermenter: Prefab fehlt"); return; }
            var order = fermenter.m_conversion.Where(c => c.m_from).Select(c => c.m_from.name).ToList();
            var bases = new HashSet<string>(ContentLoader.Items.Where(i => i.Station == "piece_MeadCauldron").Select(i => i.Id));
            var late = ContentLoader.Items.Where(d => ContentLoader.IsLateFerment(d, bases)).Select(d => d.FermentFrom).ToList();
            int lastBase = ContentLoader.Items.Where(d => d.FermentFrom is not null && bases.Contains(d.FermentFrom)).Select(d => order.IndexOf(d.FermentFrom)).DefaultIfEmpty(-1).Max();
            var stuck = late.Where(id => order.IndexOf(id) < lastBase).ToList();
            // A pass also needs at least one late input and at least one base input found in the
            // list.
            if (late.Count > 0 && lastBase >= 0 && stuck.Count == 0)
                Ok("Fermenter: alle Ansätze stehen vor " + string.Join(", ", late) + " – ein Ansatz im Gepäck gewinnt immer");
            else
                Fail($"Fermenter-Reihenfolge: {string.Join(", ", stuck)} steht vor einem Ansatz (letzter Ansatz auf Platz {lastBase}, " + $"Sonderfälle {string.Join(", ", late)})");
        }

        /// <summary>
        /// Returns the Piece components of a tool's build table. The list is empty when the tool or
        /// its table is missing, and null entries and prefabs without a Piece are dropped.
        /// </summary>
        internal static List<Piece> TablePieces(string tool)
        {
            PieceTable table = ObjectDB.instance.GetItemPrefab(tool)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            return !table ? new List<Piece>() : table.m_pieces.Where(p => p).Select(p => p.GetComponent<Piece>()).Where(p => p).ToList();
        }

        /// <summary>
        /// Looks up a piece by prefab name in the given list. A missing piece fails, and a cost
        /// with a missing or unresolved item also fails. The Ok line shows the localized name, the
        /// cost written as "item xN" and the required station.
        /// </summary>
        internal static void CheckPiece(List<Piece> pieces, string id, string where)
        {
            Piece piece = pieces.FirstOrDefault(p => p.name == id);
            if (!piece) { Fail("Bauteil " + id + " fehlt in " + where); return; }
            // A missing resource item shows as "?" in the cost text, so the FEHLER line still
            // shows how many were asked for.
            string cost = string.Join(", ", piece.m_resources.Select(r => string.Format("{0} x{1}", r.m_resItem ? r.m_resItem.name : "?", r.m_amount)));
            if (piece.m_resources.Any(r => !r.m_resItem || Unresolved(r.m_resItem.gameObject)))
                Fail("Bauteil " + id + ": unaufgelöste Kosten (" + cost + ")");
            else
                Ok("Bauteil " + id + " in " + where + ": " + Localization.instance.Localize(piece.m_name) + ", kostet " + cost + ", Station " + (piece.m_craftingStation ? piece.m_craftingStation.name : "-"));
        }

        // Jäger- und Erntekessel kochen mit umgedrehtem Werteprofil: am Jägerkessel Leben
        // ≥ 1,5 × Ausdauer, am Erntekessel umgekehrt. Beide brauchen Feuer und üben Kochkunst.
        private static void CheckPotRecipes()
        {
            // Each pair is a station id and whether its dishes must favour health (true) or
            // stamina (false).
            var pots = new[] { ("KM_piece_HunterCauldron", true), ("KM_piece_HarvestCauldron", false) };
            foreach ((string id, bool health) in pots)
            {
                CraftingStation station = ZNetScene.instance.GetPrefab(id)?.GetComponent<CraftingStation>();
                List<ItemDef> dishes = ContentLoader.Items.Where(i => i.Station == id).ToList();
                int recipes = station ? ObjectDB.instance.m_recipes.Count(r => r && r.m_craftingStation == station) : 0;
                // A dish has the wrong profile if it has no food data, is a drink, gives eitr, or
                // misses the 1.5 ratio. Example at the hunter pot: health 60 with stamina 40
                // passes, because 1.5 × 40 = 60 is not more than 60. Health 59 fails.
                var wrongProfile = dishes.Where(d => d.Food is null || d.Drink || d.Food.Eitr > 0f
                    || (health ? d.Food.Health < 1.5f * d.Food.Stamina : d.Food.Stamina < 1.5f * d.Food.Health)).Select(d => d.Id).ToList();
                // A pass needs the station, exactly as many recipes as there are dishes, more than
                // 20 dishes, no wrong profile, a fire requirement and the Cooking skill.
                if (station && recipes == dishes.Count && dishes.Count > 20 && wrongProfile.Count == 0 && station.m_craftRequireFire && station.m_craftingSkill == Skills.SkillType.Cooking)
                    Ok(string.Format("{0}: {1} Rezepte, alle {2} ≥ 1,5 × ", Localization.instance.Localize(station.m_name), recipes, health ? "Leben" : "Ausdauer") + (health ? "Ausdauer" : "Leben") + ", braucht Feuer, übt Kochkunst");
                else
                    Fail(string.Format("{0}: Station {1}, {2} von {3} Rezepten eingetragen, Feuer {4}, ", id, station != null, recipes, dishes.Count, station?.m_craftRequireFire) + string.Format("Fertigkeit {0}, falsches Profil: {1}", station?.m_craftingSkill, string.Join(", ", wrongProfile)));
            }
            // Information only: the vanilla cauldron's recipe count next to the number of mod
            // items set to that station.
            CraftingStation cauldron = ZNetScene.instance.GetPrefab("piece_cauldron")?.GetComponent<CraftingStation>();
            Info(string.Format("Kessel: {0} Rezepte (mit Vanilla), ", ObjectDB.instance.m_recipes.Count(r => r && r.m_craftingStation == cauldron))
                + string.Format("davon Mod {0}", ContentLoader.Items.Count(i => i.Station == "piece_cauldron")));
        }

        // Ernte- und Jägerkessel neben einem ausgebauten Kessel übernehmen dessen Stufe;
        // ein Jägerkessel weit weg bleibt auf Stufe 1.
        private static void CheckBorrowedLevel(GameObject cauldron, GameObject harvest, GameObject hunter, GameObject lonely)
        {
            // Reads each station's level through GetLevel(true). A missing object or component
            // gives level 0. Photos calls this after placing a cauldron with a spice extension,
            // harvest and hunter pots 2.5 m to either side of it, and a lone hunter pot 15 m away.
            int[] level = new[] { cauldron, harvest, hunter, lonely }
                .Select(g => g ? g.GetComponent<CraftingStation>() : null).Select(s => s ? s.GetLevel(true) : 0).ToArray();
            // A pass needs a cauldron level of at least 2, both neighbouring pots at exactly the
            // cauldron's level, and the lone pot at level 1.
            if (level[0] >= 2 && level[1] == level[0] && level[2] == level[0] && level[3] == 1)
                Ok(string.Format("Kessel-Stufe übernommen: Kessel mit Gewürzregal {0}, Ernte-/Jägerkessel daneben {1}/{2}, ", level[0], level[1], level[2]) + string.Format("Jägerkessel 15 m weg {0}", level[3]));
            else
                Fail(string.Format("Kessel-Stufe: Kessel {0} (≥ 2 erwartet), Ernte-/Jägerkessel daneben {1}/{2} ", level[0], level[1], level[2]) + string.Format("(wie der Kessel erwartet), 15 m weg {0} (1 erwartet)", level[3]));
        }

        /// <summary>
        /// Checks the mod's build pieces: the Hammer stations with the pot recipe check, the seed
        /// pouch's saplings, the Cultivator crops, the Feaster's feasts, the hand mill's recipe
        /// count and the chef hat's equip effect.
        /// </summary>
        private static void CheckPieces()
        {
            List<Piece> hammer = TablePieces("Hammer");
            // Lehmofen, Handmühle und die beiden Kessel liegen im Hammer
            CheckPiece(hammer, "KM_piece_ClayOven", "Hammer");
            CheckPiece(hammer, "KM_piece_Quern", "Hammer");
            CheckPiece(hammer, "KM_piece_HunterCauldron", "Hammer");
            CheckPiece(hammer, "KM_piece_HarvestCauldron", "Hammer");
            CheckPotRecipes();
            List<Piece> pouch = TablePieces("KM_SeedPouch");
            // The pouch must hold a sapling for each plant with a positive pouch cost, and one for
            // every tree. ToList builds the id list before the loop runs.
            foreach (string id in ContentLoader.Plants.Where(p => p.PouchCost > 0).Select(ContentLoader.PouchSaplingId).Concat(ContentLoader.Trees.Select(t => t.SaplingId)).ToList())
                CheckPiece(pouch, id, "Saatbeutel");
            Info(string.Format("Saatbeutel: {0} Bauteile", pouch.Count));
            List<Piece> cultivator = TablePieces("Cultivator");
            foreach (CropDef def in ContentLoader.Crops)
                CheckPiece(cultivator, def.Id, "Kultivator");
            List<Piece> feaster = TablePieces("Feaster");
            foreach (FeastDef feast in ContentLoader.Feasts)
                CheckPiece(feaster, feast.Id, "Serviertablett");
            CraftingStation quern = ZNetScene.instance.GetPrefab("KM_piece_Quern")?.GetComponent<CraftingStation>();
            Info("Handmühle: Name '" + (quern ? Localization.instance.Localize(quern.m_name) : "-") + "', " + string.Format("Rezepte {0}", ObjectDB.instance.m_recipes.Count(r => r && r.m_craftingStation == quern)));
            ItemDrop.ItemData.SharedData hat = ObjectDB.instance.GetItemPrefab("KM_ChefHat")?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            // hat is null when the prefab or its data is missing. The null-conditional and Unity's
            // truth test then both give false, and the check fails.
            if (hat?.m_equipStatusEffect)
                Ok(string.Format("Kochmütze: Typ {0}, Effekt {1}", hat.m_itemType, hat.m_equipStatusEffect.name));
            else
                Fail("Kochmütze fehlt oder hat keinen Effekt");
        }

        // Die Drops der Mod an den Kreaturen.
        private static void CheckDrops()
        {
            // For each mod drop, the named creature prefab must have a CharacterDrop entry whose
            // prefab name matches the item. Only the first matching entry is reported, as a chance
            // in percent.
            foreach (DropDef def in ContentLoader.Drops)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(def.Creature);
                CharacterDrop.Drop drop = prefab
                    ? prefab.GetComponent<CharacterDrop>()?.m_drops.FirstOrDefault(d => d.m_prefab && d.m_prefab.name == def.Item)
                    : null;
                if (drop == null)
                    Fail("Drop " + def.Item + " fehlt bei " + def.Creature);
                else
                    Ok(string.Format("Drop {0} → {1} {2:0.#} %", def.Creature, def.Item, drop.m_chance * 100f));
            }
        }

        // Extra-Funde beim Abbau: 500 simulierte Brocken je Quelle; Funde unter 5 % dürfen
        // dabei ausbleiben. Baumquellen prüft diese Stelle nicht.
        private static void CheckLeviathan()
        {
            // Each mine source is checked once, even when several finds share it. Sources whose
            // prefab has a TreeBase are skipped. Any other source without a MineRock fails.
            foreach (string source in ContentLoader.MineDrops.Select(d => d.Source).Distinct())
            {
                if (ZNetScene.instance.GetPrefab(source)?.GetComponent<TreeBase>())
                    continue;
                MineRock mineRock = ZNetScene.instance.GetPrefab(source)?.GetComponent<MineRock>();
                if (!mineRock) { Fail(source + ": keine MineRock-Komponente"); continue; }
                Dictionary<string, int> counts = new Dictionary<string, int>();
                // Each of the 500 simulations may return several finds, and each one adds to its
                // name's count. The summary divides by 500. Example: 40 of one find in 500 pieces
                // shows as 0.08.
                for (int n = 0; n < 500; n++)
                    foreach (GameObject found in Patches.SimulateMineDrops(mineRock))
                        counts[found.name] = counts.TryGetValue(found.name, out int c) ? c + 1 : 1;
                string summary = string.Join(", ", counts.OrderByDescending(p => p.Value).Select(p => string.Format("{0} {1:0.00}", p.Key, p.Value / 500f)));
                // A pass needs every configured find of this source to have appeared at least
                // once, unless its chance is below 0.05.
                if (ContentLoader.MineDrops.Where(d => d.Source == source).All(d => counts.ContainsKey(d.Item) || d.Chance < 0.05f))
                    Ok(source + ": pro abgebautem Stück im Schnitt " + summary);
                else
                    Fail(source + ": Extra-Funde fehlen (" + summary + ")");
            }
        }

        // Schreibt die Spawn-Regeln der Pflanzen (Mod und Vanilla-Vergleich) samt Biom, Bereich,
        // Höhe, Neigung und Gruppengröße und der Zahl geladener Exemplare nach vegetation.csv.
        private static void WriteVegetation()
        {
            // Counts the loaded network instances by object name with "(Clone)" removed. The last
            // CSV column uses these counts.
            Dictionary<string, int> loaded = ZNetScene.instance.m_instances.Values.Where(v => v)
                .GroupBy(v => v.gameObject.name.Replace("(Clone)", string.Empty).Trim())
                .ToDictionary(g => g.Key, g => g.Count());
            System.Text.StringBuilder csv = new System.Text.StringBuilder("name;biome;bereich;min;max;gruppe;radius;wald;hoehe;neigung;erwartet_pro_gebiet;geladen\n");
            foreach (ZoneSystem.ZoneVegetation veg in ZoneSystem.instance.m_vegetation.Where(v => v.m_enable && v.m_prefab))
            {
                string name = veg.m_prefab.name;
                // Only prefabs with names that look like mod plants, pickables, bushes, berries,
                // mushrooms or small beeches go into the table.
                if (!(name.StartsWith("KM_", StringComparison.Ordinal) || name.StartsWith("Pickable_", StringComparison.Ordinal) || name.Contains("Bush") || name.Contains("berry") || name.Contains("Mushroom") || name.StartsWith("Beech_small", StringComparison.Ordinal)))
                    continue;
                // Expected count per zone. When m_max is below 1, m_max is used as it is.
                // Otherwise the truncated min and max are averaged. The result is then multiplied
                // by the average group size. Example: min 2.7, max 5.2, group 1–3 gives (2 + 5) /
                // 2 × 2 = 7. Max 0.5 with group 1–1 gives 0.5.
                float perZone = (veg.m_max < 1f ? veg.m_max : ((int)veg.m_min + (int)veg.m_max) / 2f) * (veg.m_groupSizeMin + veg.m_groupSizeMax) / 2f;
                // The forest threshold range is written only for entries limited to forests; all
                // others get "-".
                string forest = veg.m_inForest ? string.Format("{0:0.##}-{1:0.##}", veg.m_forestTresholdMin, veg.m_forestTresholdMax) : "-";
                csv.AppendLine(string.Join(";", name, veg.m_biome, veg.m_biomeArea, veg.m_min.ToString("0.##"), veg.m_max.ToString("0.##"), string.Format("{0}-{1}", veg.m_groupSizeMin, veg.m_groupSizeMax), veg.m_groupRadius.ToString("0.#"), forest,
                    string.Format("{0:0}..{1:0}", veg.m_minAltitude, veg.m_maxAltitude), string.Format("{0:0}..{1:0}", veg.m_minTilt, veg.m_maxTilt), perZone.ToString("0.##"), loaded.TryGetValue(name, out int c) ? c : 0));
            }
            // The header row ends with "\n" while AppendLine uses the system newline. The file is
            // written as UTF-8 without a byte order mark.
            File.WriteAllText(Path.Combine(dir, "vegetation.csv"), csv.ToString(), new System.Text.UTF8Encoding(false));
            Info("Spawn-Regeln und geladene Exemplare: welt/vegetation.csv");
        }

        // Mod-Pflanzen, die ZoneSystem rund um den Spawn gesetzt hat; Bärlauch muss darunter sein.
        private static void CheckVegetation()
        {
            // Counts loaded KM_ instances by name with "(Clone)" removed. Unlike WriteVegetation,
            // the name is not trimmed.
            Dictionary<string, int> loaded = ZNetScene.instance.m_instances.Values.Where(v => v && v.gameObject.name.StartsWith("KM_", StringComparison.Ordinal))
                .GroupBy(v => v.gameObject.name.Replace("(Clone)", string.Empty)).ToDictionary(g => g.Key, g => g.Count());
            Info("Mod-Pflanzen in der geladenen Umgebung: " + string.Join(", ", loaded.OrderByDescending(p => p.Value).Select(p => string.Format("{0} {1}", p.Key, p.Value))));
            if (loaded.TryGetValue("KM_Pickable_WildLeek", out int leeks) && leeks > 0)
                Ok(string.Format("Bärlauch wächst in der neuen Welt ({0} in der Nähe des Spawns)", leeks));
            else
                Fail("Kein Bärlauch in der Nähe des Spawns");
        }

        /// <summary>
        /// Looks up a status effect by the stable hash of its name. Its result goes straight to
        /// AddStatusEffect in the checks below.
        /// </summary>
        private static StatusEffect Effect(string id) => ObjectDB.instance.GetStatusEffect(id.GetStableHashCode());

        // Met löscht Nässe und Kälte und verhindert sie, solange er wirkt; ohne Met wirken sie normal.
        private static void CheckBlocking(Player player)
        {
            SEMan seman = player.GetSEMan();
            // Runs one mead against one status in four steps. First the status is cleared and
            // applied, then the mead is added and the status must be gone (wasDry). Next the
            // status is applied again and must stay absent (blocked). Then the mead is removed and
            // the status must take hold (normal). In the end the status is removed, so the next
            // Test starts clean.
            void Test(string meadEffect, string status)
            {
                int hash = status.GetStableHashCode();
                seman.RemoveStatusEffect(hash, true);
                seman.AddStatusEffect(hash, true);
                seman.AddStatusEffect(Effect(meadEffect), true);
                bool wasDry = !seman.HaveStatusEffect(hash);
                seman.AddStatusEffect(hash, true);
                bool blocked = !seman.HaveStatusEffect(hash);
                seman.RemoveStatusEffect(meadEffect.GetStableHashCode(), true);
                seman.AddStatusEffect(hash, true);
                bool normal = seman.HaveStatusEffect(hash);
                seman.RemoveStatusEffect(hash, true);
                if (wasDry && blocked && normal)
                    Ok(meadEffect + " trocknet dich beim Trinken und blockt '" + status + "', ohne Met kommt '" + status + "' normal an");
                else
                    Fail(string.Format("{0} / '{1}': trocken beim Trinken {2}, geblockt {3}, ohne Met aktiv {4}", meadEffect, status, wasDry, blocked, normal));
            }
            Test("KM_SE_MeadNecktail", "Wet");
            Test("KM_SE_MeadYmir", "Cold");
            Test("KM_SE_MeadYmir", "Freezing");
        }

        // Ein Met der Mod gehört zur selben Gruppe wie der passende Vanilla-Met: danach ist dieser gesperrt.
        private static void CheckCategories(Player player)
        {
            Inventory inventory = player.GetInventory();
            // Adds one mod porter mead and one vanilla MeadStrength. Only drinking the porter and
            // then being refused the vanilla mead passes.
            ItemDrop.ItemData porter = inventory.AddItem("KM_MeadPorter", 1, 1, 0, 0, string.Empty, false);
            ItemDrop.ItemData strength = inventory.AddItem("MeadStrength", 1, 1, 0, 0, string.Empty, false);
            bool drunk = porter is not null && player.ConsumeItem(inventory, porter);
            bool blocked = strength is not null && !player.CanConsumeItem(strength);
            // Carry weight is read while the porter effect is still active, so the Ok line shows
            // the raised value.
            float carry = player.GetMaxCarryWeight();
            // Cleanup removes the porter effect and the unused vanilla mead. The drunk porter was
            // taken from the inventory by ConsumeItem.
            player.GetSEMan().RemoveStatusEffect("KM_SE_MeadPorter".GetStableHashCode(), true);
            if (strength is not null) inventory.RemoveItem(strength);
            if (drunk && blocked)
                Ok(string.Format("Porter's hazel mead getrunken (Tragkraft jetzt {0:0}), Troll Endurance danach gesperrt (gleiche Gruppe)", carry));
            else
                Fail(string.Format("Met-Gruppen: getrunken {0}, Vanilla gesperrt {1}", drunk, blocked));
        }

        // Buff-Essen (Honey mead stew, Festmahl mit Buff) lässt sich zur Halbzeit nachlegen und
        // frischt dabei den Buff auf; Surströmming bleibt wie gewöhnliches Essen gesperrt.
        private static void CheckFoodRenewal(Player player)
        {
            // Finds the player's food slot by the item's shared name. It returns null when that
            // food is not eaten.
            Player.Food Slot(ItemDrop.ItemData item) => player.GetFoods().FirstOrDefault(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
            SEMan seman = player.GetSEMan();
            Inventory inventory = player.GetInventory();
            int warmth = "KM_SE_MeadWarmth".GetStableHashCode();
            // Clears all food, the warmth and stench effects and leftover test items first, so
            // that earlier state cannot affect what is eaten.
            player.ClearFood();
            seman.RemoveStatusEffect(warmth, true);
            seman.RemoveStatusEffect("KM_SE_Stench".GetStableHashCode(), true);
            RemoveAll(player, "KM_HoneyMeadStew");
            RemoveAll(player, "KM_Surstromming");
            ItemDrop.ItemData stew = inventory.AddItem("KM_HoneyMeadStew", 3, 1, 0, 0, string.Empty, false);
            ItemDrop.ItemData surst = inventory.AddItem("KM_Surstromming", 2, 1, 0, 0, string.Empty, false);
            // The test cannot go on unless the stew is marked as buff food and the surströmming is
            // not. Otherwise it fails right away with both states.
            if (stew is null || surst is null || !Patches.IsFoodBuff(stew) || Patches.IsFoodBuff(surst))
            { Fail(string.Format("Buff-Essen: {0} {1} (Buff-Essen {2}), {3} {4} ", "KM_HoneyMeadStew", stew != null, Patches.IsFoodBuff(stew), "KM_Surstromming", surst != null) + string.Format("(Buff-Essen {0})", Patches.IsFoodBuff(surst))); return; }
            // After the first plate the stew must be locked while fresh, and its warmth buff must
            // be present.
            bool first = player.ConsumeItem(inventory, stew);
            bool fresh = !player.CanConsumeItem(stew);
            bool buff = seman.HaveStatusEffect(warmth);
            Player.Food record = Slot(stew);
            var effect = seman.GetStatusEffect(warmth);
            // Half time is simulated by editing the timers. Food time becomes 40 % of burn time,
            // and the effect time becomes 60 % of its ttl, so 40 % is left. Example: ttl 1800 s
            // gives m_time 1080, and about 720 s remain.
            if (record is not null) record.m_time = stew.m_shared.m_foodBurnTime * 0.4f;
            if (effect) effect.m_time = effect.m_ttl * 0.6f;
            float wornOff = effect ? effect.GetRemaningTime() : 0f;
            // At half time the stew must be edible again while its effect is still present, and
            // the second plate must refresh it.
            bool halfway = player.CanConsumeItem(stew);
            bool intact = stew.m_shared.m_consumeStatusEffect && seman.HaveStatusEffect(warmth);
            bool second = player.ConsumeItem(inventory, stew);
            var refreshed = seman.GetStatusEffect(warmth);
            float restored = refreshed ? refreshed.GetRemaningTime() : 0f;
            // foodLeft is the stew slot's time after the second plate. The pass below needs more
            // than 90 % of burn time.
            float foodLeft = Slot(stew)?.m_time ?? 0f;
            // Surströmming bleibt auch zur Halbzeit gesperrt.
            bool third = player.ConsumeItem(inventory, surst);
            Player.Food surstroemming = Slot(surst);
            // Surströmming gets the same half-time edit but must still refuse a second portion.
            if (surstroemming is not null) surstroemming.m_time = surst.m_shared.m_foodBurnTime * 0.4f;
            bool halt = !player.CanConsumeItem(surst);
            // Uses the first feast with a buff. Its food item comes from the Feast component, or
            // else from an ItemDrop on the feast prefab.
            FeastDef meadFeast = ContentLoader.Feasts.FirstOrDefault(f => f.Buff is not null);
            GameObject meadPrefab = meadFeast is not null ? ZNetScene.instance.GetPrefab(meadFeast.Id) : null;
            Feast feast = meadPrefab ? meadPrefab.GetComponent<Feast>() : null;
            ItemDrop mealPiece = feast && feast.m_foodItem ? feast.m_foodItem : meadPrefab ? meadPrefab.GetComponent<ItemDrop>() : null;
            // The item data is cloned and pointed at the feast prefab, so the player eats a copy
            // shaped like one taken from a placed feast.
            ItemDrop.ItemData craftedMeal = mealPiece ? mealPiece.m_itemData.Clone() : null;
            if (craftedMeal is not null) craftedMeal.m_dropPrefab = meadPrefab;
            bool meadWorks = false;
            string meadReason = "Essens-Item oder Buff fehlt";
            if (feast && craftedMeal is not null && craftedMeal.m_shared.m_consumeStatusEffect)
            {
                int hash = craftedMeal.m_shared.m_consumeStatusEffect.NameHash();
                player.ClearFood();
                // The buff is added by hand before EatFood. The two-argument CanConsumeItem calls
                // then test the lock while fresh and the release at half time.
                seman.AddStatusEffect(craftedMeal.m_shared.m_consumeStatusEffect, true);
                bool ate = player.EatFood(craftedMeal);
                bool locks = !player.CanConsumeItem(craftedMeal, true);
                Player.Food meadRecord = Slot(craftedMeal);
                if (meadRecord is not null) meadRecord.m_time = craftedMeal.m_shared.m_foodBurnTime * 0.4f;
                bool meadContinue = player.CanConsumeItem(craftedMeal, true);
                bool buffKept = craftedMeal.m_shared.m_consumeStatusEffect && seman.HaveStatusEffect(hash);
                meadWorks = ate && locks && meadContinue && buffKept;
                meadReason = string.Format("gegessen {0}, frisch gesperrt {1}, Halbzeit erlaubt {2}, Effekt intakt {3}, ", ate, locks, meadContinue, buffKept) + string.Format("Buff-Essen {0}, Typ {1}", Patches.IsFoodBuff(craftedMeal), craftedMeal.m_shared.m_itemType);
                seman.RemoveStatusEffect(hash, true);
            }
            // Cleanup repeats the opening clear so later checks find no test food, buffs or items.
            player.ClearFood();
            seman.RemoveStatusEffect(warmth, true);
            seman.RemoveStatusEffect("KM_SE_Stench".GetStableHashCode(), true);
            RemoveAll(player, "KM_HoneyMeadStew");
            RemoveAll(player, "KM_Surstromming");
            // The single & operators combine booleans that were all computed above. The buff must
            // have gained more than 60 s over its half-time rest.
            if (first & fresh & buff & halfway & intact & second && restored > wornOff + 60f && foodLeft > stew.m_shared.m_foodBurnTime * 0.9f & third & halt & meadWorks)
                Ok(string.Format("Buff-Essen: Honey mead stew frisch gegessen gesperrt, zur Halbzeit nachgelegt – Buff wieder {0:0} min ", restored / 60f) + string.Format("(vorher {0:0}), Essen wieder voll; Surströmming bleibt gesperrt, {1} lässt sich nachlegen", wornOff / 60f, meadFeast?.Id));
            else
                Fail(string.Format("Buff-Essen: erster Teller {0}, frisch gesperrt {1}, Buff {2}, Halbzeit erlaubt {3}, ", first, fresh, buff, halfway) + string.Format("Effekt intakt {0}, zweiter Teller {1}, Buff-Rest {2:0} → {3:0} s, Essen {4:0} s; ", intact, second, wornOff, restored, foodLeft) + string.Format("Surströmming gegessen {0}, gesperrt {1}; Festmahl {2}: {3}", third, halt, meadFeast?.Id, meadReason));
        }

        // Die Händlerkleidung nutzt sich nicht ab: ohne Rezept gäbe es keine Reparatur.
        private static void CheckWear()
        {
            List<WearDef> wear = ContentLoader.Wears.ToList();
            // A piece counts as worn if its prefab is missing or m_useDurability is not false. A
            // prefab without an ItemDrop gives null there and also counts.
            List<string> worn = wear.Where(w => !(ObjectDB.instance.GetItemPrefab(w.Id) is GameObject p) ||
                    p.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_useDurability != false)
                .Select(w => w.Id).ToList();
            // A pass needs at least one wear definition and none worn.
            if (wear.Count > 0 && worn.Count == 0)
                Ok(string.Format("Händlerkleidung: {0} Teile ohne Abnutzung (ohne Rezept gäbe es keine Reparatur)", wear.Count));
            else
                Fail(string.Format("Händlerkleidung nutzt sich ab oder fehlt: {0} ({1} Teile)", string.Join(", ", worn), wear.Count));
        }

        // Skadi's hunt: je 400 Drop-Würfe eines Hirschs ohne und mit Met, gezählt werden Trophäen.
        private static IEnumerator CheckTrophyLuck(Player player)
        {
            DeerDrops deerDrops;
            GameObject prefab = ZNetScene.instance.GetPrefab("Deer");
            // A deer is spawned 25 m ahead and 2 m up. The two yields let it initialise before its
            // components are read.
            GameObject deer = UnityEngine.Object.Instantiate(prefab,
                player.transform.position + player.transform.forward * 25f + Vector3.up * 2f, Quaternion.identity);
            yield return null; yield return null;   // Awake und ZNetView-Registrierung abwarten
            Character character = deer.GetComponent<Character>();
            deerDrops.drops = deer.GetComponent<CharacterDrop>();
            // The last hit is set to come from the player, so drop generation can count the
            // player's status effects.
            character.m_lastHit = new HitData { m_attacker = player.GetZDOID() };
            int without = Tally(ref deerDrops);
            player.GetSEMan().AddStatusEffect(Effect("KM_SE_MeadSkadi"), true);
            int withMead = Tally(ref deerDrops);
            player.GetSEMan().RemoveStatusEffect("KM_SE_MeadSkadi".GetStableHashCode(), true);
            ZNetScene.instance.Destroy(deer);
            // A pass needs the rate with mead to reach three times the rate without, capped at 95
            // %. Example: 10 % without needs 30 %, and 40 % without needs 95 %. At 0 % without,
            // any result passes.
            float rateWithout = without / 400f, rateWith = withMead / 400f;
            if (rateWith >= Mathf.Min(0.95f, rateWithout * 3f))
                Ok(string.Format("Skadi's hunt: Hirsch-Trophäe {0:P0} ohne, {1:P0} mit Met", rateWithout, rateWith));
            else
                Fail(string.Format("Skadi's hunt wirkt nicht: {0:P0} ohne, {1:P0} mit Met", rateWithout, rateWith));
        }

        /// <summary>
        /// Calls GenerateDropList 400 times and counts list entries whose prefab name starts with
        /// "Trophy". Stack amounts are not added up.
        /// </summary>
        private static int Tally(ref DeerDrops deer)
        {
            int trophies = 0;
            for (int i = 0; i < 400; i++)
                trophies += deer.drops.GenerateDropList().Count(p => p.Key.name.StartsWith("Trophy", StringComparison.Ordinal));
            return trophies;
        }

        /// <summary>
        /// Holds the deer's CharacterDrop so that one value goes by reference through both Tally
        /// calls.
        /// </summary>
        private struct DeerDrops
        {
            public CharacterDrop drops;
        }

        private static IEnumerator CheckHaldor(Player player)
        {
            // Haldor is spawned 30 m to the player's right. One frame passes before his Trader is
            // read.
            GameObject haldor = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Haldor"),
                player.transform.position + player.transform.right * 30f, Quaternion.identity);
            yield return null;
            Trader trader = haldor.GetComponent<Trader>();

            // Die Kochmütze gibt es erst ab Kochkunst 10; der Bonus aus Hearth mead zählt dafür nicht.
            Skills skills = player.GetSkills();
            // Cooking is set to 0, then Hearth mead is added. hattedLevel must show at least 10
            // while the hat stays hidden, so the mead's bonus is shown not to count. At a stored
            // level of 10 the hat must appear.
            SetSkill(skills, Skills.SkillType.Cooking, 0f);
            bool hiddenBefore = trader.GetAvailableItems().Any(t => t.m_prefab && t.m_prefab.name == "KM_ChefHat");
            player.GetSEMan().AddStatusEffect(Effect("KM_SE_MeadHearth"), true);
            float hattedLevel = skills.GetSkillLevel(Skills.SkillType.Cooking);
            bool hatted = trader.GetAvailableItems().Any(t => t.m_prefab && t.m_prefab.name == "KM_ChefHat");
            player.GetSEMan().RemoveStatusEffect("KM_SE_MeadHearth".GetStableHashCode(), true);
            SetSkill(skills, Skills.SkillType.Cooking, 10f);
            Trader.TradeItem hat = trader.GetAvailableItems().FirstOrDefault(t => t.m_prefab && t.m_prefab.name == "KM_ChefHat");
            if (!hiddenBefore && !hatted && hattedLevel >= 10f && hat is not null)
                Ok(string.Format("Haldor: Kochmütze erst ab Kochkunst {0} ohne Boni (mit Hearth mead bei Kochkunst ", 10) + string.Format("{0:0} weiter zu), Preis {1} Gold", hattedLevel, hat.m_price));
            else
                Fail(string.Format("Haldor: Kochmütze bei Kochkunst 0 sichtbar {0}, mit Hearth mead (Kochkunst {1:0}) sichtbar {2}, ", hiddenBefore, hattedLevel, hatted) + string.Format("bei {0} sichtbar {1}", 10, hat != null));

            // Geschenk: beim ersten Mal zahlt Haldor 100 Gold dafür, ein zweites behält man.
            player.RemoveUniqueKey("km_haldor_gift");
            Inventory inventory = player.GetInventory();
            int coinsBefore = Count(player, "Coins");
            ItemDrop.ItemData gift = inventory.AddItem("KM_GiftForHaldor", 1, 1, 0, 0, string.Empty, false);
            bool accepted = gift is not null && trader.UseItem(player, gift);
            // paid is the coin change from the first gift. spent is the change from the second on
            // top of that.
            int paid = Count(player, "Coins") - coinsBefore;
            int left = Count(player, "KM_GiftForHaldor");
            ItemDrop.ItemData again = inventory.AddItem("KM_GiftForHaldor", 1, 1, 0, 0, string.Empty, false);
            if (again is not null) trader.UseItem(player, again);
            int spent = Count(player, "Coins") - coinsBefore - paid;
            int kept = Count(player, "KM_GiftForHaldor");
            ZNetScene.instance.Destroy(haldor);
            if (accepted && paid == 100 && left == 0 && spent == 0 && kept == 1)
                Ok("Haldor: Geschenk einmal 100 Gold, beim zweiten Mal behält man es");
            else
                Fail(string.Format("Haldor-Geschenk: angenommen {0}, Gold {1}/{2}, Geschenke danach {3}/{4}", accepted, paid, spent, left, kept));
            // Leftover gifts are removed on every path, after the check is reported.
            RemoveAll(player, "KM_GiftForHaldor");
        }

        /// <summary>
        /// Writes the level straight into the skill and clears its accumulated progress.
        /// </summary>
        internal static void SetSkill(Skills skills, Skills.SkillType type, float level)
        {
            Skills.Skill skill = skills.GetSkill(type);
            skill.m_level = level;
            skill.m_accumulator = 0f;
        }

        /// <summary>
        /// Sums stack sizes of inventory items whose drop prefab has the given name. Items without
        /// a drop prefab are ignored.
        /// </summary>
        internal static int Count(Player player, string prefab)
            => player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        internal static void RemoveAll(Player player, string prefab)
        {
            // ToList copies the matches first, so removing items does not change the collection
            // being enumerated.
            foreach (ItemDrop.ItemData i in player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab).ToList())
                player.GetInventory().RemoveItem(i);
        }

        internal static bool Sells(Trader trader, string prefab) => trader.GetAvailableItems().Any(t => t.m_prefab && t.m_prefab.name == prefab);

        // Hildir: Kopftuch sofort, Gewürzkiste nach dem Gebäck, Stecklinge für den Leckstein,
        // Reaktion auf die Kochmütze, Kräftskiva-Hut im August und eigene Plaudersätze.
        private static IEnumerator CheckHildir(Player player)
        {
            // Spawns Hildir 30 m to the player's left and runs her checks in order: unlocks, the
            // lick stone exchange, the hat reaction, the seasonal hat and the talk lines.
            GameObject prefab = ZNetScene.instance.GetPrefab("Hildir");
            if (!prefab) { Fail("Hildir: Prefab fehlt"); yield break; }
            GameObject hildir = UnityEngine.Object.Instantiate(prefab,
                player.transform.position - player.transform.right * 30f, Quaternion.identity);
            yield return null;
            Trader trader = hildir.GetComponent<Trader>();

            // Freischaltungen zurücksetzen, damit die Prüfung von vorn beginnt.
            ZoneSystem zone = ZoneSystem.instance;
            // These world keys and the player key are cleared so every unlock starts locked, even
            // in a reused world.
            foreach (string key in new string[] { "km_hildir_sweettooth", "km_hildir_loxtreat" })
                zone.RemoveGlobalKey(key);
            player.RemoveUniqueKey("km_hildir_cuttings");
            Inventory inventory = player.GetInventory();

            bool kerchief = Sells(trader, "KM_ScullionKerchief");
            bool almondsBefore = Sells(trader, "KM_Almonds");
            ItemDrop.ItemData pastry = inventory.AddItem("KM_Hallongrottor", 1, 1, 0, 0, string.Empty, false);
            bool accepted = pastry is not null && trader.UseItem(player, pastry);
            bool almondsAfter = Sells(trader, "KM_Almonds");
            int pastryLeft = Count(player, "KM_Hallongrottor");
            // A pass needs the kerchief from the start, almonds only after the pastry is accepted,
            // and no pastry left.
            if (kerchief && !almondsBefore && accepted && almondsAfter && pastryLeft == 0)
                Ok("Hildir: Kopftuch sofort, Gewürzkiste erst nach Hallongrottor (Gebäck abgegeben)");
            else
                Fail(string.Format("Hildir-Freischaltung: Kopftuch {0}, Mandeln vorher {1}/nachher {2}, ", kerchief, almondsBefore, almondsAfter) + string.Format("angenommen {0}, Gebäck übrig {1}", accepted, pastryLeft));

            // Leckstein: einmal zwei Stecklinge, danach gibt es sie im Laden.
            RemoveAll(player, "KM_BerryCuttings");
            // One stack of two lick stones is handed over twice. The first use must give two
            // cuttings and take one stone. The second must change neither count, and the cuttings
            // must then be for sale.
            ItemDrop.ItemData lick = inventory.AddItem("KM_LoxLick", 2, 1, 0, 0, string.Empty, false);
            if (lick is not null) trader.UseItem(player, lick);
            int cuttingsFirst = Count(player, "KM_BerryCuttings");
            int licksFirst = Count(player, "KM_LoxLick");
            if (lick is not null) trader.UseItem(player, lick);
            int cuttingsSecond = Count(player, "KM_BerryCuttings");
            int licksSecond = Count(player, "KM_LoxLick");
            bool cuttingsSold = Sells(trader, "KM_BerryCuttings");
            if (cuttingsFirst == 2 && licksFirst == 1 && cuttingsSecond == 2 && licksSecond == 1 && cuttingsSold)
                Ok("Hildir: Leckstein → 2 Stecklinge (einmal), danach Stecklinge im Laden");
            else
                Fail(string.Format("Hildir-Leckstein: Stecklinge {0}/{1}, Lecksteine {2}/{3}, im Laden {4}", cuttingsFirst, cuttingsSecond, licksFirst, licksSecond, cuttingsSold));
            RemoveAll(player, "KM_LoxLick");
            RemoveAll(player, "KM_BerryCuttings");

            ItemDrop.ItemData hat = inventory.AddItem("KM_ChefHat", 1, 1, 0, 0, string.Empty, false);
            // The hat must be accepted and still be in the inventory afterwards.
            bool hatKept = hat is not null && trader.UseItem(player, hat) && Count(player, "KM_ChefHat") == 1;
            RemoveAll(player, "KM_ChefHat");
            bool partyHat = Sells(trader, "KM_KraftskivaHat");
            // The party hat must be offered exactly when it is August or
            // ContentLoader.SeasonalAlways is set.
            bool august = DateTime.Now.Month == 8 || ContentLoader.SeasonalAlways;
            // Exactly seven talk lines with the $km_talk_hildir prefix are expected.
            int talk = trader.m_randomTalk.Count(t => t.StartsWith("$km_talk_hildir"));
            ZNetScene.instance.Destroy(hildir);
            if (hatKept && partyHat == august && talk == 7)
                Ok(string.Format("Hildir: Reaktion auf die Kochmütze (behalten), Kräftskiva-Hut nur im August ({0}), {1} Plaudersätze", partyHat, talk));
            else
                Fail(string.Format("Hildir: Mützen-Reaktion {0}, Kräftskiva-Hut {1} (erwartet {2}), Plaudersätze {3}", hatKept, partyHat, august, talk));
        }

        /// <summary>
        /// Places a scene prefab at the ground height under the given point. A missing prefab logs
        /// a FEHLER and returns null, so callers must check for null.
        /// </summary>
        internal static GameObject Place(string prefabName, Vector3 position, Quaternion rotation)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (!prefab) { Fail("Szene: Prefab " + prefabName + " fehlt"); return null; }
            position.y = ZoneSystem.instance.GetGroundHeight(position);
            return UnityEngine.Object.Instantiate(prefab, position, rotation);
        }

        // Räumt Bäume, Steine, Büsche und Stämme im Umkreis weg; Kreaturen bleiben.
        internal static void Clear(Vector3 center, float radius)
        {
            // A collider's parent ZNetView stands for the whole object. Distinct keeps an object
            // with several colliders to a single pass, and characters and invalid views are left
            // alone.
            foreach (ZNetView view in Physics.OverlapSphere(center, radius).Select(c => c.GetComponentInParent<ZNetView>())
                .Where(v => v && !v.GetComponent<Character>() && v.IsValid()).Distinct().ToList())
            {
                if (view.GetComponent<TreeBase>() || view.GetComponent<Destructible>() || view.GetComponent<MineRock5>()
                    || view.GetComponent<Pickable>() || view.GetComponent<TreeLog>() || view.GetComponent<MineRock>())
                    ZNetScene.instance.Destroy(view.gameObject);
            }
        }

        // Rendert mit einer eigenen Kamera ein Bild von 1280 × 720 nach welt/<name>.png.
        internal static void Photo(string name, Vector3 position, Vector3 target, float fov = 50f, int? cullingMask = null, Color? backgroundColor = null)
        {
            // The temporary camera copies the main camera's settings when there is one, then uses
            // its own field of view, clipping planes and optional mask and background.
            GameObject holder = new GameObject("km_testcam");
            Camera camera = holder.AddComponent<Camera>();
            if (Camera.main) camera.CopyFrom(Camera.main);
            camera.fieldOfView = fov;
            if (cullingMask.HasValue) camera.cullingMask = cullingMask.Value;
            if (backgroundColor.HasValue)
            {
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = backgroundColor.Value;
            }
            camera.nearClipPlane = 0.05f;
            camera.farClipPlane = 800f;
            holder.transform.position = position;
            holder.transform.LookAt(target);
            // Renders once into a 1280 × 720 target with a 24-bit depth buffer, then reads the
            // pixels from the active render texture. The active texture is reset afterwards.
            RenderTexture texture = new RenderTexture(1280, 720, 24);
            camera.targetTexture = texture;
            camera.Render();
            RenderTexture.active = texture;
            Texture2D image = new Texture2D(1280, 720, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0f, 0f, 1280f, 720f), 0, 0);
            image.Apply();
            RenderTexture.active = null;
            // The file goes into dir, which Run sets. Image, texture and camera object are
            // destroyed after the write.
            File.WriteAllBytes(Path.Combine(dir, name + ".png"), image.EncodeToPNG());
            camera.targetTexture = null;
            UnityEngine.Object.Destroy(image);
            UnityEngine.Object.Destroy(texture);
            UnityEngine.Object.Destroy(holder);
        }

        /// <summary>
        /// Puts an object and all its children on one layer, so a culling mask can show or hide the
        /// whole object.
        /// </summary>
        private static void SetLayerRecursively(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform child in go.transform)
                SetLayerRecursively(child.gameObject, layer);
        }

        // Fotos der Bäume, Sträucher, Küche und Kessel bei klarem Mittagslicht; dazu Kochmütze,
        // Saatbeutel und Kochkittel am Spieler samt ihren Kochkunst-Boni.
        private static IEnumerator Photos(Player player)
        {
            // The debug time and weather fields fix the light at clear daytime for all photos.
            // They are not reset here.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.45f;
            EnvMan.instance.m_debugEnv = "Clear";
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            forward.Normalize();
            // right is the player's flat right side. center is 18 m ahead, and the 26 m clearing
            // around it covers the trees, bushes and kitchen row.
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Vector3 center = player.transform.position + forward * 18f;
            Clear(center, 26f);
            yield return new WaitForSeconds(1f);

            PickupSizePhoto(center - forward * 9f, forward);
            List<string> trees = ContentLoader.Trees.Select(t => t.Id).ToList();
            List<Vector3> treePositions = new List<Vector3>();
            for (int i = 0; i < trees.Count; i++)
            {
                // Trees stand 9 m beyond center, 10 m apart and centered. For three trees the
                // offsets are -10, 0 and 10 m. Each is scaled to its definition's Scale, and a
                // failed placement records Vector3.zero as its position.
                GameObject tree = Place(trees[i], center + forward * 9f + right * ((i - (trees.Count - 1) / 2f) * 10f), Quaternion.LookRotation(-forward));
                if (tree)
                    tree.transform.localScale = Vector3.one * ContentLoader.Trees.First(t => t.Id == trees[i]).Scale;
                treePositions.Add(tree ? tree.transform.position : Vector3.zero);
            }
            List<string> bushes = ContentLoader.Plants.Where(p => p.FruitModel is not null).Select(p => p.Id).ToList();
            Vector3 bushRow = center - forward * 2f;
            for (int i = 0; i < bushes.Count; i++)
                Place(bushes[i], bushRow + right * ((i - (bushes.Count - 1) / 2f) * 2.2f), Quaternion.LookRotation(-forward));
            // The kitchen row is 14 m to the left and 4 m back. The cauldron at -9 m has the spice
            // extension 1.4 m in front of it. The harvest and hunter pots are 2.5 m on either
            // side, and the lone hunter pot at -24 m is 15 m from the cauldron.
            Vector3 kitchen = center - right * 14f - forward * 4f;
            Place("fire_pit", kitchen, Quaternion.LookRotation(-forward));
            Place("piece_cookingstation", kitchen, Quaternion.LookRotation(-forward));
            Place("KM_piece_ClayOven", kitchen + right * 3.5f, Quaternion.LookRotation(-forward));
            Place("KM_piece_Quern", kitchen + right * 6.5f, Quaternion.LookRotation(-forward));
            Place("piece_oven", kitchen - right * 4f, Quaternion.LookRotation(-forward));
            GameObject cauldron = Place("piece_cauldron", kitchen - right * 9f, Quaternion.LookRotation(-forward));
            Place("cauldron_ext1_spice", kitchen - right * 9f + forward * 1.4f, Quaternion.LookRotation(-forward));
            GameObject harvest = Place("KM_piece_HarvestCauldron", kitchen - right * 6.5f, Quaternion.LookRotation(-forward));
            GameObject hunter = Place("KM_piece_HunterCauldron", kitchen - right * 11.5f, Quaternion.LookRotation(-forward));
            GameObject lonely = Place("KM_piece_HunterCauldron", kitchen - right * 24f, Quaternion.LookRotation(-forward));
            // Four seconds pass before the station levels are read, and then the lone pot is
            // removed before the photos.
            yield return new WaitForSeconds(4f);

            CheckBorrowedLevel(cauldron, harvest, hunter, lonely);
            if (lonely) ZNetScene.instance.Destroy(lonely);
            for (int i = 0; i < trees.Count; i++)
            {
                Vector3 at = treePositions[i];
                // Each tree gets three photos: near, middle and far. The camera moves back while
                // the field of view narrows.
                Photo(string.Format("baum_{0}_{1}_nah", i + 1, trees[i]), at - forward * 7.5f + Vector3.up * 2.6f, at + Vector3.up * 3.6f, 55f);
                Photo(string.Format("baum_{0}_{1}_mittel", i + 1, trees[i]), at - forward * 18f + Vector3.up * 3f, at + Vector3.up * 3.5f, 40f);
                Photo(string.Format("baum_{0}_{1}_fern", i + 1, trees[i]), at - forward * 40f + Vector3.up * 4f, at + Vector3.up * 3f, 20f);
            }
            Vector3 shrubs = bushRow;
            shrubs.y = ZoneSystem.instance.GetGroundHeight(bushRow);
            Photo("straeucher", shrubs - forward * 5f + Vector3.up * 2f, shrubs + Vector3.up * 0.5f, 70f);
            Vector3 stoves = kitchen + right * 1.5f;
            stoves.y = ZoneSystem.instance.GetGroundHeight(stoves);
            Photo("kueche", stoves - forward * 8f + Vector3.up * 3f, stoves + Vector3.up * 0.8f, 60f);
            Vector3 pots = kitchen - right * 9f;
            pots.y = ZoneSystem.instance.GetGroundHeight(pots);
            Photo("kessel", pots - forward * 7f + Vector3.up * 2.5f, pots + Vector3.up * 0.8f, 60f);

            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData chefHat = inventory.AddItem("KM_ChefHat", 1, 1, 0, 0, string.Empty, false);
            ItemDrop.ItemData seedPouch = inventory.AddItem("KM_SeedPouch", 1, 1, 0, 0, string.Empty, false);
            if (chefHat is not null) player.EquipItem(chefHat, true);
            if (seedPouch is not null) player.EquipItem(seedPouch, true);
            yield return new WaitForSeconds(1.5f);

            // The hat and pouch photos need the helmet attachment point. The smock photo below is
            // also only taken when it exists.
            Transform head = player.m_visEquipment ? player.m_visEquipment.m_helmet : null;
            if (head)
            {
                Vector3 front = player.transform.forward;
                Photo("kochmuetze_vorne", head.position + front * 1.1f + Vector3.up * 0.15f, head.position + Vector3.up * 0.1f, 45f);
                Photo("kochmuetze_seite", head.position + player.transform.right * 1.1f + Vector3.up * 0.2f, head.position + Vector3.up * 0.1f, 45f);
                Photo("saatbeutel", player.transform.position + front * 2.2f + player.transform.right * 1.2f + Vector3.up * 1.3f, player.transform.position + Vector3.up * 1f, 50f);
            }
            float hatBonus = 0f;
            // ModifySkillLevel adds the active effects' Cooking bonuses to a value starting at 0.
            // The hat alone must give at least 20.
            player.GetSEMan().ModifySkillLevel(Skills.SkillType.Cooking, ref hatBonus);
            bool hatActive = player.GetSEMan().HaveStatusEffect("KM_SE_ChefHat".GetStableHashCode());
            if (hatActive && hatBonus >= 20f)
                Ok(string.Format("Kochmütze aufgesetzt: Kochkunst +{0:0}", hatBonus));
            else
                Fail(string.Format("Kochmütze: Effekt aktiv {0}, Bonus {1:0}", hatActive, hatBonus));
            ItemDrop.ItemData smock = inventory.AddItem("KM_CooksSmock", 1, 1, 0, 0, string.Empty, false);
            if (smock is not null) player.EquipItem(smock, true);
            yield return new WaitForSeconds(1.5f);

            bool setActive = player.GetSEMan().HaveStatusEffect("KM_SE_FamilyBusiness".GetStableHashCode());
            float setBonus = 0f;
            // With hat, pouch and smock equipped, the set effect must be active and the total
            // bonus at least 40.
            player.GetSEMan().ModifySkillLevel(Skills.SkillType.Cooking, ref setBonus);
            if (head)
            {
                Vector3 front = player.transform.forward;
                Photo("kochkittel", player.transform.position + front * 2.6f + Vector3.up * 1.2f, player.transform.position + Vector3.up * 1.1f, 50f);
            }
            if (setActive && setBonus >= 40f)
                Ok(string.Format("Set Familienbetrieb aktiv: Kochkunst +{0:0} (Mütze 20 + Kittel 10 + Set 10)", setBonus));
            else
                Fail(string.Format("Set Familienbetrieb: aktiv {0}, Kochkunst +{1:0}", setActive, setBonus));
        }

        // Größenvergleich kleiner Funde auf einer erhöhten Plattform, Karottensamen als Vanilla-Maßstab.
        private static void PickupSizePhoto(Vector3 center, Vector3 forward)
        {
            // Builds a lineup of small finds on a raised platform and photographs it, then
            // destroys everything it created.
            float ground = ZoneSystem.instance.GetGroundHeight(center);
            center.y = ground;
            Clear(center, 10f);
            var items = new[]
            {
                ("CarrotSeeds", "Carrot"), ("KM_MustardSeeds", "Mustard"), ("KM_Periwinkles", "Periwinkles"), ("KM_PineBark", "Pine bark"),
                ("KM_Caraway", "Caraway"), ("KM_HempSeeds", "Hemp"), ("KM_SpruceTips", "Spruce tips"),
            };
            Vector3 back = -forward.normalized;
            Vector3 camera = center + back * 6f + Vector3.up * 2.8f;
            Vector3 side = Vector3.Cross(Vector3.up, forward.normalized);
            GameObject floorPrefab = ZNetScene.instance.GetPrefab("wood_floor");
            Vector3 floorPosition = center + Vector3.up * 0.7f;
            // The wood floor is placed 0.7 m above the ground and stretched four times along x. It
            // goes on layer 31 like the items.
            GameObject floor = floorPrefab ? UnityEngine.Object.Instantiate(floorPrefab, floorPosition, Quaternion.identity) : null;
            if (floor)
            {
                floor.transform.localScale = new Vector3(4f, 1f, 1f);
                SetLayerRecursively(floor, 31);
            }
            else
                Fail("Größenfoto: erhöhte Vergleichsplattform fehlt");
            Renderer[] floorRenderers = floor ? floor.GetComponentsInChildren<Renderer>(true).Where(r => r && r.enabled).ToArray() : Array.Empty<Renderer>();
            // The platform top is the highest renderer bound. If nothing renders, 0.1 m above the
            // floor position is used.
            float top = floorRenderers.Length == 0 ? floorPosition.y + 0.1f : floorRenderers.Max(r => r.bounds.max.y);
            List<GameObject> spawned = new List<GameObject>();
            for (int i = 0; i < items.Length; i++)
            {
                (string prefabName, string label) = items[i];
                GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
                if (!prefab) { Info("Größenfoto: Vorlage '" + prefabName + "' fehlt"); continue; }
                // Items stand 1 m apart, centered on center. With seven items the offsets run from
                // -3 to 3 m.
                Vector3 position = center + side * ((i - (items.Length - 1) / 2f) * 1f);
                position.y = top;
                GameObject item = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
                item.name = "km_size_photo_" + prefabName;
                SetLayerRecursively(item, 31);
                spawned.Add(item);
                ItemDrop drop = item.GetComponent<ItemDrop>();
                // The item logic and colliders are turned off and the rigid bodies made kinematic
                // without gravity, so the props stay where they were put.
                if (drop) drop.enabled = false;
                foreach (Collider collider in item.GetComponentsInChildren<Collider>(true))
                    collider.enabled = false;
                foreach (Rigidbody body in item.GetComponentsInChildren<Rigidbody>(true))
                {
                    body.isKinematic = true;
                    body.useGravity = false;
                }
                Renderer[] renderers = item.GetComponentsInChildren<Renderer>(true).Where(r => r && r.enabled).ToArray();
                Bounds Measure()
                {
                    Bounds measured = renderers.Length == 0 ? new Bounds(position, Vector3.zero) : renderers[0].bounds;
                    for (int r = 1; r < renderers.Length; r++)
                        measured.Encapsulate(renderers[r].bounds);
                    return measured;
                }
                Bounds bounds = Measure();
                if (renderers.Length != 0)
                {
                    // The item is lifted or lowered by the gap between the platform top and its
                    // lowest bound, so it sits on the platform. The bounds are then measured again
                    // for the label.
                    item.transform.position += Vector3.up * (top - bounds.min.y);
                    bounds = Measure();
                }
                GameObject tag = new GameObject("km_size_photo_label_" + prefabName);
                // The label is 0.15 m above the item's top. It is turned to look from the camera
                // point and is on layer 31 so it shows in the photo.
                tag.transform.position = new Vector3(bounds.center.x, bounds.max.y + 0.15f, bounds.center.z);
                tag.transform.rotation = Quaternion.LookRotation(camera - tag.transform.position);
                SetLayerRecursively(tag, 31);
                TextMesh text = tag.AddComponent<TextMesh>();
                text.text = label;
                text.anchor = TextAnchor.LowerCenter;
                text.alignment = TextAlignment.Center;
                text.fontSize = 48;
                text.characterSize = 0.035f;
                text.color = Color.white;
                spawned.Add(tag);
            }
            // int.MinValue has only bit 31 set, so the culling mask shows only layer 31: the
            // platform, items and labels. A solid background replaces the scene.
            Photo("kleine_funde_groessenvergleich", camera, center + Vector3.up * (top - ground + 0.35f), 40f, int.MinValue, new Color(0.18f, 0.2f, 0.18f));
            foreach (GameObject go in spawned)
                UnityEngine.Object.Destroy(go);
            if (floor)
                UnityEngine.Object.Destroy(floor);
            Info("Größenfoto: kleine_funde_groessenvergleich.png (Carrot seeds als Vanilla-Vergleich)");
        }

        #endregion
    }
}

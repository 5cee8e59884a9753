/*
 * Adds a glass sword and glass arrows by cloning the iron sword and obsidian arrow prefabs through
 * Jotunn, and hands the same glass material to GlassArmory. Register builds a half-transparent
 * glass from the crystal wall's window material, splits the sword mesh so only the blade takes it,
 * swaps the arrow tip's obsidian materials and renders inventory icons. The static BladeMaterial
 * and iconGlass are filled only by MakeGlass, so it must run before AddSword, AddArrows and any
 * RenderGlassIcon call for the glass to show. The sword wears out per use, and a Harmony prefix on
 * durability drain plays a shatter effect and message for the local player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Elvatec.Content
{
    // Glass als Klinge (Glersverð) und als Pfeilspitze (Glaspfeil).
    internal static class Glass
    {
        /// <summary>
        /// Prefab names of the two items; ContentLoader.Token turns them into their translation
        /// keys.
        /// </summary>
        public const string Sword = "KM_SwordGlass";
        public const string Arrow = "KM_ArrowGlass";

        /// <summary>
        /// Stats applied in AddSword, replacing the SwordIron template values: 190 slash and
        /// nothing else, no growth per level.
        /// </summary>
        public const float SwordSlash = 190f;
        /// <summary>
        /// With the use drain of 1 set in AddSword, 30 durability gives roughly thirty uses before
        /// it breaks.
        /// </summary>
        public const float SwordDurability = 30f;
        public const float SwordBlock = 8f;

        /// <summary>
        /// Recipe: forge level 3, eight crystal, two wolf fangs and one KM_SnowHarePelt per sword.
        /// </summary>
        public const int SwordForgeLevel = 3;
        public const int SwordCrystal = 8;
        public const int SwordFangs = 2;
        public const int SwordPelts = 1;

        /// <summary>
        /// Each craft at workbench level 3 yields 20 arrows with 58 pierce damage.
        /// </summary>
        public const float ArrowPierce = 58f;
        public const int ArrowAmount = 20;
        public const int ArrowWorkbenchLevel = 3;

        // Durchsichtigkeit der Glasklinge.
        public const float BladeAlpha = 0.38f;

        // Anteil der Länge, der als Heft gilt und sein Material behält.
        private const float HiltShare = 0.25f;

        /// <summary>
        /// The "$"-prefixed token is the item's m_name, which IsGlassSword compares against.
        /// </summary>
        private static readonly string SwordName = "$" + ContentLoader.Token(Sword);

        /// <summary>
        /// Set by MakeGlass; stays null if the crystal window material was not found.
        /// </summary>
        public static UnityEngine.Material BladeMaterial { get; private set; }

        /// <summary>
        /// Number of triangles Glaze moved into the glass submesh; 0 means the sword kept its
        /// template look.
        /// </summary>
        public static int BladeTriangles { get; private set; }

        /// <summary>
        /// Null item or null shared data gives false; matches this sword or any name listed in
        /// GlassArmory.Names.
        /// </summary>
        public static bool IsGlassSword(ItemDrop.ItemData item) => item?.m_shared != null
            && (item.m_shared.m_name == SwordName || GlassArmory.Names.Contains(item.m_shared.m_name));

        /// <summary>
        /// Keys are stored without the "$" that item names and messages use to look them up.
        /// </summary>
        public static void AddTranslations(Dictionary<string, string> english)
        {
            english[ContentLoader.Token(Sword)] = "Glass sword";
            english[ContentLoader.Token(Sword) + "_desc"] =
                "Glersverð – a blade ground from mountain crystal, clear as a frozen stream, on a grip " +
                "wound with snöhare fur and pinned with wolf fangs. Nothing cuts like it. Nothing breaks " +
                "like it either: about thirty blows, fewer if you parry with it, and it shatters for " +
                "good. It cannot be mended – forge another, or bind it with blackmetal at the forge to " +
                "make it stronger.";
            english[ContentLoader.Token(Arrow)] = "Glass arrow";
            english[ContentLoader.Token(Arrow) + "_desc"] =
                "A crystal splinter glued to the shaft with guck. It goes in clean and breaks off in the wound.";
            english["km_glass_shatter"] = "The glass shatters!";

            GlassArmory.AddTranslations(english);
        }

        public static void Register()
        {
            // One try covers all steps, so an exception in the sword stops the armory and arrows
            // as well, and only a log line remains.
            try
            {
                // May be null; AddSword and AddArrows then keep the template materials.
                var glass = MakeGlass();
                AddSword(glass);
                GlassArmory.Register(glass);
                AddArrows(glass);
            }
            catch (Exception error)
            {
                Jotunn.Logger.LogError($"Glas: nicht registriert: {error}");
            }
        }

        // Das Glas wird aus dem Fenstermaterial der Kristallwand kopiert und halb durchsichtig gemacht.
        private static UnityEngine.Material MakeGlass()
        {
            // Searches the crystal wall's renderers, inactive ones included, for the first
            // material starting with "crystal_window" whose name lacks "lod".
            var crystal = PrefabManager.Instance.GetPrefab("crystal_wall_1x1");
            var source = crystal != null
                ? crystal.GetComponentsInChildren<MeshRenderer>(true)
                    .SelectMany(renderer => renderer.sharedMaterials)
                    .FirstOrDefault(m => m != null && m.name.StartsWith("crystal_window", StringComparison.Ordinal)
                        && !m.name.Contains("lod"))
                : null;
            if (source == null)
            {
                Jotunn.Logger.LogError("Glas: Material crystal_window an crystal_wall_1x1 nicht gefunden");
                return null;
            }

            // A copy, so the crystal wall's own material stays unchanged; only alpha drops to
            // BladeAlpha.
            var material = new UnityEngine.Material(source) { name = BladeMaterialName };
            var clear = material.color;
            clear.a = BladeAlpha;
            material.color = clear;
            BladeMaterial = material;

            // Eigenes Material für das Inventarbild: weniger durchsichtig, nicht metallisch und
            // leicht selbstleuchtend, damit die Klinge im kleinen Bild als Glas erkennbar bleibt.
            iconGlass = new UnityEngine.Material(source)
            {
                name = "km_glass_icon",
                color = new Color(0.78f, 0.93f, 1f, 0.85f)
            };
            // Zero metallic, moderate gloss and a faint emission keep the small icon readable as
            // glass rather than dark metal.
            iconGlass.SetFloat("_Metallic", 0f);
            iconGlass.SetFloat("_Glossiness", 0.35f);
            iconGlass.EnableKeyword("_EMISSION");
            iconGlass.SetColor("_EmissionColor", new Color(0.30f, 0.42f, 0.50f));

            return material;
        }

        private const string CrystalPiece = "crystal_wall_1x1";
        private const string CrystalMaterial = "crystal_window";
        private static UnityEngine.Material iconGlass;

        // RenderIcon fotografiert, was im Prefab steht; für das Bild wird das Glas kurz gegen
        // das Inventarmaterial getauscht und danach zurückgesetzt.
        internal static Sprite RenderGlassIcon(GameObject prefab, UnityEngine.Material real)
        {
            // Remembers each changed renderer's original array so the finally block can restore
            // it.
            var swapped = new List<(MeshRenderer Renderer, UnityEngine.Material[] Materials)>();
            if (real != null && iconGlass != null)
            {
                foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var materials = renderer.sharedMaterials;
                    // Only renderers that use the real glass material are swapped; with real or
                    // iconGlass null nothing is swapped.
                    if (!materials.Contains(real))
                    {
                        continue;
                    }
                    swapped.Add((renderer, materials));
                    // Builds a new array with every occurrence of real replaced and other slots
                    // untouched.
                    renderer.sharedMaterials = materials.Select(m => m == real ? iconGlass : m).ToArray();
                }
            }
            try
            {
                // The finally block restores the prefab even if rendering throws, so the game
                // keeps using the real glass.
                return Visuals.RenderIcon(prefab);
            }
            finally
            {
                foreach (var (renderer, materials) in swapped)
                {
                    renderer.sharedMaterials = materials;
                }
            }
        }

        private static void AddSword(UnityEngine.Material glass)
        {
            var config = new ItemConfig
            {
                Name = SwordName,
                Description = SwordName + "_desc",
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = SwordForgeLevel
            };
            config.AddRequirement("Crystal", SwordCrystal, 0);
            config.AddRequirement("WolfFang", SwordFangs, 0);
            config.AddRequirement("KM_SnowHarePelt", SwordPelts, 0);

            // Clones SwordIron under the new prefab name; a missing template leaves ItemPrefab
            // null.
            var item = new CustomItem(Sword, "SwordIron", config);
            if (item.ItemPrefab == null)
            {
                Jotunn.Logger.LogError("Glasschwert: Vorlage SwordIron fehlt");
                return;
            }

            var shared = item.ItemDrop.m_itemData.m_shared;
            // Quality 1 allows no upgrades, and default damagesPerLevel adds nothing per level.
            shared.m_maxQuality = 1;
            shared.m_damages = new HitData.DamageTypes { m_slash = SwordSlash };
            shared.m_damagesPerLevel = default;

            // Jeder Schlag kostet Haltbarkeit; ist sie aufgebraucht, zerbricht das Schwert und
            // lässt sich nicht reparieren.
            shared.m_useDurability = true;
            shared.m_maxDurability = SwordDurability;
            shared.m_durabilityPerLevel = 0f;
            shared.m_useDurabilityDrain = 1f;
            shared.m_durabilityDrain = 0f;
            // Not repairable and destroyed when broken, so worn-out durability ends the item.
            shared.m_canBeReparied = false;
            shared.m_destroyBroken = true;

            shared.m_blockPower = SwordBlock;
            shared.m_blockPowerPerLevel = 0f;
            shared.m_deflectionForce = 10f;
            shared.m_deflectionForcePerLevel = 0f;
            shared.m_weight = 0.6f;

            // Das Mesh wird in Heft und Klinge getrennt; die Klinge wird Glas, das Heft behält
            // sein Material.
            if (glass != null)
            {
                // A result of 0 means Glaze left the mesh and materials as they were.
                BladeTriangles = Glaze(item.ItemPrefab, glass);
                if (BladeTriangles == 0)
                {
                    Jotunn.Logger.LogWarning("Glasschwert: Klinge nicht vom Heft getrennt, das Schwert bleibt aus Eisen");
                }
            }

            // Inventarbild mit dem Inventarmaterial des Glases rendern.
            var icon = RenderGlassIcon(item.ItemPrefab, glass);
            // Without a rendered icon the icon copied from SwordIron stays.
            if (icon != null)
            {
                shared.m_icons = new[] { icon };
            }
            ItemManager.Instance.AddItem(item);
        }

        /// <summary>
        /// Null materials are skipped; only the alpha channel changes.
        /// </summary>
        private static void SetAlpha(UnityEngine.Material material, float alpha)
        {
            if (material != null)
            {
                var color = material.color;
                color.a = alpha;
                material.color = color;
            }
        }

        // Teilt das größte lesbare Mesh längs seiner längsten Achse: Dreiecke, die ganz im
        // Heftanteil am Ende mit den meisten Vertices liegen, bleiben beim bisherigen Material,
        // die übrigen werden als zweites Submesh Glas. Das Original-Mesh bleibt unverändert;
        // zurückgegeben wird die Zahl der Glasdreiecke.
        internal static int Glaze(GameObject prefab, UnityEngine.Material glass, float hiltShare = HiltShare)
        {
            // Takes the mesh with the most vertices among those with a MeshRenderer, inactive
            // children included, as the sword body.
            var filter = prefab.GetComponentsInChildren<MeshFilter>(true)
                .Where(f => f.sharedMesh != null && f.GetComponent<MeshRenderer>() != null)
                .OrderByDescending(f => f.sharedMesh.vertexCount)
                .FirstOrDefault();
            // Vertex data of an unreadable mesh cannot be read, so nothing is split.
            if (filter == null || !filter.sharedMesh.isReadable)
            {
                return 0;
            }

            var source = filter.sharedMesh;
            var renderer = filter.GetComponent<MeshRenderer>();
            var vertices = source.vertices;
            var triangles = source.triangles;
            // Fewer than six indices is under two triangles, too few to fill both hilt and blade.
            if (vertices.Length == 0 || triangles.Length < 6)
            {
                return 0;
            }

            // Geteilt wird längs der längsten Achse der Bounds.
            var extent = source.bounds.size;
            // Ties prefer x, then y; size (0.1, 1.5, 0.2) picks axis 1.
            int axis = extent.x >= extent.y && extent.x >= extent.z ? 0 : extent.y >= extent.z ? 1 : 2;
            float min = source.bounds.min[axis];
            float length = extent[axis];
            // Counts vertices in the bottom and top hiltShare of the length; the denser end is
            // taken as the hilt, and a tie picks the lower end.
            int lower = vertices.Count(v => v[axis] < min + length * hiltShare);
            int upper = vertices.Count(v => v[axis] > min + length * (1f - hiltShare));
            bool lowerIsHilt = lower >= upper;

            var hilt = new List<int>();
            var blade = new List<int>();
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                // Distance of the triangle's farthest vertex from the hilt end; e.g. length 1.2
                // and share 0.25 give a limit of 0.3, so a triangle reaching 0.35 goes to the
                // blade.
                float height = lowerIsHilt
                    ? Mathf.Max(vertices[triangles[i]][axis], vertices[triangles[i + 1]][axis],
                        vertices[triangles[i + 2]][axis]) - min
                    : min + length - Mathf.Min(vertices[triangles[i]][axis], vertices[triangles[i + 1]][axis],
                        vertices[triangles[i + 2]][axis]);
                (height > length * hiltShare ? blade : hilt).Add(triangles[i]);
                (height > length * hiltShare ? blade : hilt).Add(triangles[i + 1]);
                (height > length * hiltShare ? blade : hilt).Add(triangles[i + 2]);
            }
            // If every triangle fell on one side the split carries no meaning and the mesh stays
            // as it was.
            if (blade.Count == 0 || hilt.Count == 0)
            {
                return 0;
            }

            // Works on a copy, so other prefabs sharing the source mesh are unaffected.
            var mesh = UnityEngine.Object.Instantiate(source);
            mesh.name = source.name + "_km_glass";
            mesh.subMeshCount = 2;
            mesh.SetTriangles(hilt, 0);
            mesh.SetTriangles(blade, 1);
            filter.sharedMesh = mesh;
            // Submesh 0 keeps the first non-null original material; any further original materials
            // are dropped.
            var hiltMaterial = renderer.sharedMaterials.FirstOrDefault(m => m != null);
            renderer.sharedMaterials = new[] { hiltMaterial, glass };
            // Three indices per triangle.
            return blade.Count / 3;
        }

        private static void AddArrows(UnityEngine.Material glass)
        {
            var config = new ItemConfig
            {
                Name = "$" + ContentLoader.Token(Arrow),
                Description = "$" + ContentLoader.Token(Arrow) + "_desc",
                CraftingStation = CraftingStations.Workbench,
                MinStationLevel = ArrowWorkbenchLevel,
                Amount = ArrowAmount
            };
            config.AddRequirement("Wood", 8, 0);
            config.AddRequirement("Crystal", 3, 0);
            config.AddRequirement("Feathers", 2, 0);
            config.AddRequirement("Guck", 1, 0);

            // Clones ArrowObsidian; its materials are replaced below, its other data kept apart
            // from the pierce damage.
            var item = new CustomItem(Arrow, "ArrowObsidian", config);
            if (item.ItemPrefab == null)
            {
                Jotunn.Logger.LogError("Glaspfeil: Vorlage ArrowObsidian fehlt");
                return;
            }
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_damages = new HitData.DamageTypes { m_pierce = ArrowPierce };

            // Die obsidian*-Materialien der Spitze werden durch eine etwas deckendere Kopie des
            // Glases ersetzt; die übrigen Materialien bleiben.
            UnityEngine.Material tip = null;
            if (glass != null)
            {
                // The tip is a copy of the glass at alpha 0.6, more opaque than the blade.
                tip = new UnityEngine.Material(glass) { name = "km_glass_tip" };
                SetAlpha(tip, 0.6f);
                foreach (var renderer in item.ItemPrefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var materials = renderer.sharedMaterials;
                    bool replaced = false;
                    for (int i = 0; i < materials.Length; i++)
                    {
                        // Case-insensitive prefix match, so "Obsidian..." and "obsidian..." both
                        // count.
                        if (materials[i] != null && materials[i].name.StartsWith(
                            "obsidian", StringComparison.OrdinalIgnoreCase))
                        {
                            materials[i] = tip;
                            replaced = true;
                        }
                    }
                    // sharedMaterials returns a copy of the array, so edits only apply once
                    // assigned back.
                    if (replaced)
                    {
                        renderer.sharedMaterials = materials;
                    }
                }
            }
            // The renderers now use tip, so RenderGlassIcon swaps tip for the icon material; a
            // null tip renders the prefab unchanged.
            var icon = RenderGlassIcon(item.ItemPrefab, tip);
            if (icon != null)
            {
                shared.m_icons = new[] { icon };
            }
            ItemManager.Instance.AddItem(item);
        }

        // Zeigt beim Bruch den Splittereffekt an der rechten Hand (sonst am Körper) und eine Meldung.
        public static void Shattered(Humanoid wielder)
        {
            // Nothing happens without a wielder or a loaded ZNetScene to look up the effect.
            if (wielder == null || ZNetScene.instance == null)
            {
                return;
            }

            var effect = ZNetScene.instance.GetPrefab(ShatterEffect);
            // Uses the right hand from VisEquipment when present, otherwise the character's center
            // point.
            var hand = wielder.m_visEquipment != null ? wielder.m_visEquipment.m_rightHand : null;
            var place = hand != null ? hand.position : wielder.GetCenterPoint();
            if (effect != null)
            {
                UnityEngine.Object.Instantiate(effect, place, Quaternion.identity);
            }
            // The "$" token is resolved through the translation added in AddTranslations.
            wielder.Message(MessageHud.MessageType.Center, "$km_glass_shatter");
        }

        private const string ShatterEffect = "fx_crystal_destruction";
        private const string BladeMaterialName = "km_glass_blade";
    }

    [HarmonyPatch]
    internal static class GlassPatches
    {
        /// <summary>
        /// Keeps the log to a single warning per session when the patch keeps throwing.
        /// </summary>
        private static bool errorLogged;

        // Ist die Haltbarkeit eines Glasschwerts des lokalen Spielers aufgebraucht, zersplittert es.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DrainEquipedItemDurability))]
        [HarmonyPrefix]
        private static void Shatter(Humanoid __instance, ItemDrop.ItemData item)
        {
            // As a prefix this runs before the drain, so it sees the durability the item had when
            // the call began.
            try
            {
                // Limited to the local player, so the effect and message appear only on the
                // wielder's own client.
                if (item != null && item.m_durability <= 0f
                    && __instance == Player.m_localPlayer
                    && Content.Glass.IsGlassSword(item))
                {
                    Content.Glass.Shattered(__instance);
                }
            }
            catch (Exception error)
            {
                if (!errorLogged)
                {
                    errorLogged = true;
                    Jotunn.Logger.LogWarning($"Glasschwert (Bruch): {error}");
                }
            }
        }
    }
}

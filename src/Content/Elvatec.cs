/*
 * Adds a glass sword and glass arrows as Jotunn custom items cloned from SwordIron and
 * ArrowObsidian. Register builds glass materials from the crystal wall's window material first,
 * and both items then use them for their meshes and icons. MakeGlass fills BladeMaterial and
 * iconGlass, which the later steps read, so it must run before AddSword and AddArrows. The sword
 * gets low durability and cannot be repaired or upgraded, and it is destroyed when broken. A
 * Harmony prefix on the durability drain plays a shatter effect and shows a message when the local
 * player's glass sword is at zero.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Elvatec.Content
{
    internal static class Glass
    {
        // Blade-Material: crystal_window, bis auf die Farbe unberührt, um die Klinge
        // gelegt. Es ist eine eigene Kopie, der Kristall der Bauteile bleibt unverändert.
        private const string CrystalPiece = "crystal_wall_1x1";
        private const string CrystalMaterial = "crystal_window";
        private const string BladeMaterialName = "km_glass_blade";
        private const string ShatterEffect = "fx_crystal_destruction";
        private static Material iconGlass; // Kristall, dazu emissiv: im Inventar fehlt
                                           // das Himmelslicht der Szene.

        public static Material BladeMaterial { get; private set; }
        public static int BladeTriangles { get; private set; }

        public static bool IsGlassSword(ItemDrop.ItemData item)
        {
            // Null-safe on both the item and its shared data. It matches the "$"-prefixed name
            // that AddSword gives the item.
            return item?.m_shared != null && item.m_shared.m_name == SwordName;
        }

        /// <summary>
        /// Sword is a const, so it is usable here even though it is declared further down.
        /// </summary>
        private static readonly string SwordName = "$" + ContentLoader.Token(Sword);

        public const string Sword = "KM_SwordGlass";

        public const string Arrow = "KM_ArrowGlass";

        public const float SwordSlash = 125f;
        /// <summary>
        /// With m_useDurabilityDrain at 1, this allows about 30 uses before the sword breaks.
        /// </summary>
        public const float SwordDurability = 30f;
        public const float SwordBlock = 8f;
        public const float ArrowPierce = 58f;

        public const int SwordForgeLevel = 3;
        public const int SwordCrystal = 8;
        public const int SwordFangs = 2;
        public const int SwordPelts = 1;
        public const int ArrowAmount = 20;
        public const int ArrowWorkbenchLevel = 3;

        public const float BladeAlpha = 0.38f;
        /// <summary>
        /// Fraction of the mesh length, measured from the hilt end, that Glaze keeps as hilt.
        /// </summary>
        private const float HiltShare = 0.25f;

        /// <summary>
        /// Keys are stored without "$"; the item configs and Shattered refer to them with "$".
        /// </summary>
        public static void AddTranslations(Dictionary<string, string> english)
        {
            english[ContentLoader.Token(Sword)] = "Glass sword";
            english[ContentLoader.Token(Sword) + "_desc"] = "Glersverð – a blade ground from mountain crystal, clear as a frozen stream, on a grip wound with snöhare fur and pinned with wolf fangs. Nothing cuts like it. Nothing breaks like it either: about thirty blows, fewer if you parry with it, and it shatters for good. It cannot be mended or improved – forge another.";
            english[ContentLoader.Token(Arrow)] = "Glass arrow";
            english[ContentLoader.Token(Arrow) + "_desc"] = "A crystal splinter glued to the shaft with guck. It goes in clean and breaks off in the wound.";
            english["km_glass_shatter"] = "The glass sword shatters!";
        }

        /// <summary>
        /// Any exception is logged and swallowed here. If MakeGlass returns null, both items are
        /// still registered, only without glass.
        /// </summary>
        public static void Register()
        {
            try
            {
                Material glass = MakeGlass();
                AddSword(glass);
                AddArrows(glass);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("Glas: nicht registriert: " + e);
            }
        }

        // Klingenglas und Icon-Glas, beide als Kopie des Kristallfensters.
        private static Material MakeGlass()
        {
            GameObject piece = PrefabManager.Instance.GetPrefab(CrystalPiece);
            // Searches the piece's renderers, inactive ones too, for the first material named
            // crystal_window…, skipping level-of-detail variants by the "lod" substring.
            Material crystal = piece
                ? piece.GetComponentsInChildren<MeshRenderer>(true)
                    .SelectMany(r => r.sharedMaterials)
                    .FirstOrDefault(m => m
                        && m.name.StartsWith(CrystalMaterial, StringComparison.Ordinal)
                        && !m.name.Contains("lod"))
                : null;
            if (!crystal)
            {
                Jotunn.Logger.LogError("Glas: Material crystal_window an crystal_wall_1x1 nicht gefunden");
                return null;
            }
            var blade = new Material(crystal) { name = BladeMaterialName };
            SetAlpha(blade, BladeAlpha);
            BladeMaterial = blade;
            iconGlass = new Material(crystal)
            {
                name = "km_glass_icon",
                color = new Color(0.78f, 0.93f, 1f, 0.85f),
            };
            // Non-metallic and moderately glossy, so the icon is not rendered dark.
            iconGlass.SetFloat("_Metallic", 0f);
            iconGlass.SetFloat("_Glossiness", 0.35f);
            // The keyword must be enabled, or the emission colour set below has no effect.
            iconGlass.EnableKeyword("_EMISSION");
            iconGlass.SetColor("_EmissionColor", new Color(0.3f, 0.42f, 0.5f));
            return blade;
        }

        private static Sprite RenderGlassIcon(GameObject prefab, Material real)
        {
            // Remembers each changed renderer with its original array, so the finally block can
            // restore them.
            var morphed = new List<(MeshRenderer renderer, Material[] original)>();
            // If either material is missing, the prefab is rendered unchanged.
            if (real && iconGlass)
            {
                foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    Material[] materials = renderer.sharedMaterials;
                    if (materials.Contains(real))
                    {
                        morphed.Add((renderer, materials));
                        // Only the slots holding the real material are swapped. The other
                        // materials on the same renderer stay.
                        renderer.sharedMaterials = materials
                            .Select(m => m == real ? iconGlass : m).ToArray();
                    }
                }
            }
            try
            {
                return Visuals.RenderIcon(prefab);
            }
            finally
            {
                // Runs even if rendering throws, so the prefab never keeps the icon material.
                foreach ((MeshRenderer renderer, Material[] original) in morphed)
                    renderer.sharedMaterials = original;
            }
        }

        private static void AddSword(Material glass)
        {
            var config = new ItemConfig
            {
                Name = SwordName,
                Description = SwordName + "_desc",
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = Glass.SwordForgeLevel,
            };
            config.AddRequirement("Crystal", Glass.SwordCrystal);
            config.AddRequirement("WolfFang", Glass.SwordFangs);
            config.AddRequirement("KM_SnowHarePelt", Glass.SwordPelts);
            // Clones SwordIron, so mesh, animations and any fields not set below come from it.
            var item = new CustomItem(Sword, "SwordIron", config);
            if (!item.ItemPrefab)
            {
                Jotunn.Logger.LogError("Glasschwert: Vorlage SwordIron fehlt");
                return;
            }
            var shared = item.ItemDrop.m_itemData.m_shared;
            // A maximum quality of 1 leaves no upgrade levels, which matches the "cannot be
            // improved" text.
            shared.m_maxQuality = 1;
            shared.m_damages = new HitData.DamageTypes { m_slash = Glass.SwordSlash };
            // default zeroes every per-level damage type.
            shared.m_damagesPerLevel = default;
            // Haltbarkeit an und verkleinert, Reparieren aus, Bruch zerstört.
            shared.m_useDurability = true;
            shared.m_maxDurability = Glass.SwordDurability;
            shared.m_durabilityPerLevel = 0f;
            shared.m_useDurabilityDrain = 1f; // je Schlag eine Einheit
            // Zero continuous drain, so durability only falls per use.
            shared.m_durabilityDrain = 0f;
            shared.m_canBeReparied = false;
            shared.m_destroyBroken = true;
            shared.m_blockPower = Glass.SwordBlock;
            shared.m_blockPowerPerLevel = 0f;
            shared.m_deflectionForce = 10f;
            shared.m_deflectionForcePerLevel = 0f;
            shared.m_weight = 0.6f;
            if (glass)
            {
                // If glass is null this step is skipped, and BladeTriangles stays 0.
                Glass.BladeTriangles = Glaze(item.ItemPrefab, glass);
                if (Glass.BladeTriangles == 0)
                    // Fehlen darf das ganze Schwert nicht kosten: die Waffe
                    // gibt es dann aus Eisen, nur eben ohne die gläserne Klinge.
                    Jotunn.Logger.LogWarning("Glasschwert: Klinge nicht vom Heft getrennt, "
                        + "das Schwert bleibt aus Eisen");
            }
            // glass may be null here; RenderGlassIcon then renders the prefab as it is.
            Sprite icon = Glass.RenderGlassIcon(item.ItemPrefab, glass);
            // Without a rendered sprite, the icon cloned from SwordIron stays.
            if (icon) shared.m_icons = new[] { icon };
            ItemManager.Instance.AddItem(item);
        }

        private static void SetAlpha(Material material, float alpha)
        {
            if (!material) return;
            Color color = material.color;
            color.a = alpha;
            material.color = color;
        }

        // Das größte lesbare Mesh wird entlang seiner längsten Achse geteilt: was im
        // Viertel am Heft liegt, behält das alte Material, der Rest bekommt das Glas.
        // Zurückgegeben wird die Zahl der Klingendreiecke, 0 wenn nichts geteilt wurde.
        private static int Glaze(GameObject prefab, Material glass)
        {
            // Takes the filter with a mesh, a renderer and the most vertices.
            MeshFilter filter = prefab.GetComponentsInChildren<MeshFilter>(true)
                .Where(f => f.sharedMesh && f.GetComponent<MeshRenderer>())
                .OrderByDescending(f => f.sharedMesh.vertexCount)
                .FirstOrDefault();
            // Vertices and triangles can only be read on the CPU when the mesh is readable.
            if (!filter || !filter.sharedMesh.isReadable) return 0;
            Mesh mesh = filter.sharedMesh;
            MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
            Vector3[] vertices = mesh.vertices;
            int[] triangles = mesh.triangles;
            // Fewer than 6 indices is at most one triangle, which cannot go to both parts.
            if (vertices.Length == 0 || triangles.Length < 6) return 0;

            Vector3 size = mesh.bounds.size;
            // Picks the longest axis, with ties going to x, then y. For example, size (0.1, 1.2,
            // 0.05) gives axis 1.
            int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            float min = mesh.bounds.min[axis];
            float length = size[axis];
            // Das Heft liegt an dem Ende mit den meisten Eckpunkten.
            int lowEnd = vertices.Count(v => v[axis] < min + length * HiltShare);
            // 0.75 is the opposite quarter, 1 − HiltShare. On a tie the hilt is taken to be at the
            // low end.
            int highEnd = vertices.Count(v => v[axis] > min + length * 0.75f);
            bool hiltLow = lowEnd >= highEnd;

            var hilt = new List<int>();
            var blade = new List<int>();
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                float a = vertices[triangles[t]][axis];
                float b = vertices[triangles[t + 1]][axis];
                float c = vertices[triangles[t + 2]][axis];
                // Distance from the hilt end to the triangle's farthest vertex. With min 0, length
                // 1.2 and a low hilt, a triangle reaching 0.2 stays hilt (≤ 0.3), while one
                // reaching 0.5 becomes blade.
                float distance = hiltLow
                    ? Mathf.Max(a, b, c) - min
                    : min + length - Mathf.Min(a, b, c);
                List<int> target = distance > length * HiltShare ? blade : hilt;
                target.Add(triangles[t]);
                target.Add(triangles[t + 1]);
                target.Add(triangles[t + 2]);
            }
            // Both submeshes need triangles; otherwise the mesh is left as it was.
            if (blade.Count == 0 || hilt.Count == 0) return 0;

            // Instantiate copies the mesh, so the shared SwordIron mesh is not altered.
            Mesh split = UnityEngine.Object.Instantiate(mesh);
            split.name = mesh.name + "_km_glass";
            split.subMeshCount = 2;
            split.SetTriangles(hilt, 0);
            split.SetTriangles(blade, 1);
            filter.sharedMesh = split;
            // Submesh 0 (hilt) takes the first non-null material, and submesh 1 the glass. Any
            // further materials are dropped.
            Material hiltMaterial = renderer.sharedMaterials.FirstOrDefault(m => m);
            renderer.sharedMaterials = new[] { hiltMaterial, glass };
            // Three indices per triangle.
            return blade.Count / 3;
        }

        // Eine Kopie des Obsidianpfeils, dessen Spitze das Glas bekommt.
        private static void AddArrows(Material glass)
        {
            var config = new ItemConfig
            {
                Name = "$" + ContentLoader.Token(Arrow),
                Description = "$" + ContentLoader.Token(Arrow) + "_desc",
                CraftingStation = CraftingStations.Workbench,
                MinStationLevel = Glass.ArrowWorkbenchLevel,
                Amount = Glass.ArrowAmount,
            };
            config.AddRequirement("Wood", 8);
            config.AddRequirement("Crystal", 3);
            config.AddRequirement("Feathers", 2);
            config.AddRequirement("Guck", 1);
            // Each craft yields ArrowAmount (20) arrows.
            var item = new CustomItem(Arrow, "ArrowObsidian", config);
            if (!item.ItemPrefab)
            {
                Jotunn.Logger.LogError("Glaspfeil: Vorlage ArrowObsidian fehlt");
                return;
            }
            var shared = item.ItemDrop.m_itemData.m_shared;
            // Replaces the whole damage set, so only pierce damage remains.
            shared.m_damages = new HitData.DamageTypes { m_pierce = Glass.ArrowPierce };
            Material tip = null;
            if (glass)
            {
                // A separate copy at alpha 0.6, so BladeMaterial keeps its own alpha.
                tip = new Material(glass) { name = "km_glass_tip" };
                SetAlpha(tip, 0.6f);
                foreach (MeshRenderer r in item.ItemPrefab
                    .GetComponentsInChildren<MeshRenderer>(true))
                {
                    Material[] materials = r.sharedMaterials;
                    // Nur die Obsidianspitze wird ersetzt, der Schaft bleibt.
                    bool changed = false;
                    // Matches material names by prefix, ignoring case. Every matching slot on a
                    // renderer is replaced.
                    for (int i = 0; i < materials.Length; i++)
                        if (materials[i] && materials[i].name.StartsWith("obsidian",
                            StringComparison.OrdinalIgnoreCase))
                        { materials[i] = tip; changed = true; }
                    if (changed) r.sharedMaterials = materials;
                }
            }
            // tip is swapped for the icon glass while rendering. If glass was null, tip is null
            // and nothing is swapped.
            Sprite icon = Glass.RenderGlassIcon(item.ItemPrefab, tip);
            if (icon) shared.m_icons = new[] { icon };
            ItemManager.Instance.AddItem(item);
        }

        // Splittereffekt an der Schwerthand und Meldung in der Bildschirmmitte.
        public static void Shattered(Humanoid wielder)
        {
            // ZNetScene is needed for the prefab lookup; without it, neither the effect nor the
            // message is shown.
            if (!wielder || !ZNetScene.instance) return;
            GameObject effect = ZNetScene.instance.GetPrefab(ShatterEffect);
            Transform hand = wielder.m_visEquipment ? wielder.m_visEquipment.m_rightHand : null;
            // Falls back to the centre point when there is no right-hand transform.
            Vector3 position = hand ? hand.position : wielder.GetCenterPoint();
            if (effect)
                UnityEngine.Object.Instantiate(effect, position, Quaternion.identity);
            wielder.Message(MessageHud.MessageType.Center, "$km_glass_shatter");
        }
    }
    // ---------- Verhalten ------------------------------------------------------------

    // Glasschwert-Zerbruch: geprüft am Verschleiß der ausgerüsteten Waffe
    // (Humanoid.DrainEquipedItemDurability), nur für den lokalen Spieler.
    [HarmonyPatch]
    internal static class GlassPatches
    {
        /// <summary>
        /// Keeps a repeating failure from being logged on every drain call.
        /// </summary>
        private static bool errorLogged;

        [HarmonyPatch(typeof(Humanoid), "DrainEquipedItemDurability")]
        [HarmonyPrefix]
        private static void Shatter(Humanoid __instance, ItemDrop.ItemData item)
        {
            try
            {
                // The prefix runs before the drain, so this tests durability as it stands before
                // the current use. Limiting it to the local player shows the effect and message
                // only on that client.
                if (item != null && item.m_durability <= 0f
                    && __instance == Player.m_localPlayer
                    && Glass.IsGlassSword(item))
                {
                    Glass.Shattered(__instance);
                }
            }
            catch (Exception e)
            {
                if (!errorLogged) { errorLogged = true;
                    Jotunn.Logger.LogWarning("Glasschwert (Bruch): " + e); }
            }
        }
    }
}

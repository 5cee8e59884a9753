/*
 * Runs in-game checks and photo sessions for orchard trees, giant trees, stained glass, coloured
 * fires, dyed roofs and rugs. Each check method looks up prefab ids through PrefabManager and adds
 * one text entry per failing id to a list. It ends with a single Ok summary when that list is
 * empty, or a single Fail that joins every entry. The photo coroutines call FaceTheSun and Park,
 * place pieces with PutF at fixed offsets, wait a moment, take shots with PhotoF, then pass the
 * built list to Remove before placing the next group.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Elvatec.Content;
using UnityEngine;
using static Elvatec.Dev.WorldTest;

namespace Elvatec.Dev;

internal static partial class WorldTestOrchard
{
    /// <summary>
    /// Die Früchte im Wind: je ein Mesh mit dem Wind-Shader des Baumes in seiner Krone.
    /// </summary>
    private static void CheckFruitWind()
    {
        // The fruit check covers every loaded tree and every giant id in one pass.
        List<string> ids = ContentLoader.Trees.Select(t => t.Id).Concat(OrchardGiants.Ids).ToList();
        List<string> fails = new();
        int verticesTotal = 0;
        foreach (string id in ids)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(id);
            // A missing prefab, crown or picked object makes every later lookup in this chain
            // null, so a broken id produces one fail entry here rather than an exception further
            // down.
            MeshFilter crown = prefab ? ContentLoader.CrownOf(prefab) : null;
            GameObject pick = prefab ? prefab.GetComponent<Pickable>()?.m_hideWhenPicked : null;
            MeshFilter pickMesh = pick ? pick.GetComponent<MeshFilter>() : null;
            MeshRenderer renderer = pick ? pick.GetComponent<MeshRenderer>() : null;
            Material template = crown ? ContentLoader.WindTemplate(crown.GetComponent<MeshRenderer>()) : null;
            // A missing Hung entry also ends up here, but the message lists only the four object
            // flags.
            if (!crown || !pickMesh || !pickMesh.sharedMesh || !renderer || !template
                || !ContentLoader.Hung.TryGetValue(id, out ContentLoader.HungFruits spec))
            {
                fails.Add($"{id}: Krone {(bool)crown}, Mesh {(bool)pickMesh && (bool)pickMesh.sharedMesh}, "
                    + $"Renderer {(bool)renderer}, Wind-Vorlage {(bool)template}");
                continue;
            }
            // If there is no LODGroup, lods is null and near is false.
            LOD[] lods = prefab.GetComponentInChildren<LODGroup>(true)?.GetLODs();
            // The fruit renderer must appear in LOD 0 and in no later level, so the fruit
            // disappears when the tree switches to a farther level.
            bool near = lods != null && lods.Length > 0 && lods[0].renderers.Contains(renderer)
                && lods.Skip(1).All(l => !l.renderers.Contains(renderer));
            // The picked object must be a direct child of the crown with an identity local
            // transform, so it shares the crown's space and sways with it. Unity's == for Vector3
            // and Quaternion compares with a small tolerance.
            bool placed = pick.transform.parent == crown.transform
                && pick.transform.localPosition == Vector3.zero
                && pick.transform.localRotation == Quaternion.identity
                && pick.transform.localScale == Vector3.one;
            // A material is listed as wrong if it is null, uses another shader, differs from the
            // template in sway speed, sway distance or height, has a non-zero ripple, has
            // _UV2Height below .5, or has "bark" or "leaf" in its name. Null materials are listed
            // as "null".
            List<string> wrong = renderer.sharedMaterials.Where(m => !m || m.shader != template.shader
                || !SameFloat(m, template, "_SwaySpeed") || !SameFloat(m, template, "_SwayDistance") || !SameFloat(m, template, "_Height")
                || m.GetFloat("_RippleDistance") != 0f || m.GetFloat("_UV2Height") < .5f
                || m.name.IndexOf("bark", StringComparison.OrdinalIgnoreCase) >= 0
                || m.name.IndexOf("leaf", StringComparison.OrdinalIgnoreCase) >= 0).Select(m => m ? m.name : "null").ToList();
            List<Vector2> uvs = new();
            // Reads UV channel 1, which the message calls the wind heights. This channel must hold
            // exactly one entry per vertex.
            pickMesh.sharedMesh.GetUVs(1, uvs);
            Mesh mesh = pickMesh.sharedMesh;
            // For example, spec.Count 12 and VerticesPerFruit 24 require exactly 288 vertices and
            // 288 channel-1 UVs. Fewer than 10 fruits always fails.
            if (!near || !placed || wrong.Count > 0 || spec.Count < 10
                || mesh.vertexCount != spec.Count * spec.VerticesPerFruit || uvs.Count != mesh.vertexCount)
            {
                fails.Add($"{id}: nur nahe Stufe {near}, Raum der Krone {placed}, {spec.Count} Früchte, Ecken {mesh.vertexCount} "
                    + $"(soll {spec.Count * spec.VerticesPerFruit}), Wind-Höhen {uvs.Count}, falsche Materialien {string.Join(", ", wrong)}");
                continue;
            }
            // Only trees that pass every test add to the vertex total.
            verticesTotal += mesh.vertexCount;
        }
        // The shader name in the success text is looked up again from the first id; this is
        // reached only after that id has passed.
        if (fails.Count == 0)
            Ok($"Früchte im Wind: {ids.Count} Bäume, je ein Mesh in der nahen Krone mit ihrem Wind-Shader "
                + $"('{ContentLoader.WindTemplate(ContentLoader.CrownOf(PrefabManager.Instance.GetPrefab(ids[0])).GetComponent<MeshRenderer>()).shader.name}'), "
                + $"zusammen {verticesTotal} Ecken");
        else
            Fail("Früchte im Wind: " + string.Join("; ", fails));
    }

    /// <summary>
    /// Fotoaufnahmen der großen Bäume.
    /// </summary>
    private static IEnumerator GiantPhotos(Player player)
    {
        FaceTheSun();
        Park(player);
        List<GameObject> built = new();
        // Places one giant per wood in a row at z -6, 6 m apart starting at x -15, so the third
        // wood (i = 2) stands at x -3.
        for (int i = 0; i < Orchard.Woods.Length; i++)
            built.Add(PutF(OrchardGiants.Id(Orchard.Woods[i]), new Vector3(-15f + i * 6f, 0f, -6f)));
        // The 1.5 s pause lets the placed giants appear before the shots.
        yield return new WaitForSeconds(1.5f);
        PhotoF("obstholz_altbaeume", new Vector3(0f, 6f, 16f), new Vector3(0f, 6f, -6f), 50f);
        PhotoF("obstholz_altbaum_nah", new Vector3(-12f, 7f, 2f), new Vector3(-15f, 8f, -6f), 55f);
        // The pause after Remove keeps this session's objects out of whatever runs next.
        Remove(built);
        yield return new WaitForSeconds(.4f);
    }

    /// <summary>
    /// Buntglas und Feuer: Glas in jeder Farbe mit Farbstoff und umgefärbtem Material,
    /// jedes Feuer in jeder Flammenfarbe mit Farbstoff und Licht im Ton der Flamme.
    /// Keine Flamme darf im Vanilla-Farbverlauf brennen.
    /// </summary>
    private static void CheckGlassAndFire()
    {
        // A piece passes only if it has more than one resource, every resource resolves to an
        // item, and one of them is named after the dye. A piece whose only resource is the dye
        // fails.
        bool Costs(Piece piece, string dye) => piece.m_resources.Length > 1
            && piece.m_resources.All(r => r.m_resItem)
            && piece.m_resources.Any(r => r.m_resItem.name == dye);
        List<string> fails = new();
        foreach (GlassAndFire.Hue hue in GlassAndFire.GlassHues)
        {
            string id = GlassAndFire.GlassId(hue);
            GameObject prefab = PrefabManager.Instance.GetPrefab(id);
            Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
            List<Material> materials = prefab
                ? prefab.GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials).Where(m => m).ToList()
                : new List<Material>();
            // A material counts as recoloured when "_km_" appears in its name; each glass piece
            // needs at least one.
            int dyed = materials.Count(m => m.name.Contains("_km_"));
            if (!piece || !Costs(piece, hue.Dye) || dyed == 0)
                fails.Add($"{id}: Bauteil {(bool)piece}, Farbstoff {(bool)piece && Costs(piece, hue.Dye)}, "
                    + $"umgefärbt {dyed} von {materials.Count} Materialien "
                    + $"({string.Join(", ", materials.Select(m => m.name).Distinct())})");
        }
        // Only the family name of each fire entry is used; every family is combined with every
        // flame hue.
        foreach ((string family, _, _) in GlassAndFire.Fires)
        {
            foreach (GlassAndFire.Hue hue in GlassAndFire.FlameHues)
            {
                string id = GlassAndFire.FireId(family, hue);
                GameObject prefab = PrefabManager.Instance.GetPrefab(id);
                Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
                Light[] lights = prefab ? prefab.GetComponentsInChildren<Light>(true) : Array.Empty<Light>();
                // A fire fails if it has no Fireplace, no Light at all, or any light whose colour
                // is not exactly the hue's colour.
                if (!piece || !Costs(piece, hue.Dye) || !prefab.GetComponent<Fireplace>() || lights.Length == 0
                    || lights.Any(l => l.color != hue.Color))
                {
                    fails.Add($"{id}: Bauteil {(bool)piece}, Farbstoff {(bool)piece && Costs(piece, hue.Dye)}, "
                        + $"Feuer {(bool)prefab && (bool)prefab.GetComponent<Fireplace>()}, "
                        + $"Lichter {lights.Length} im Ton {(lights.All(l => l.color == hue.Color))}");
                }
                // Die Flamme: kein Partikel-Renderer außer dem Rauch darf im Vanilla-Verlauf brennen.
                List<ParticleSystemRenderer> effects = prefab
                    ? prefab.GetComponentsInChildren<ParticleSystemRenderer>(true)
                        .Where(r => r.gameObject.name.IndexOf("smok", StringComparison.OrdinalIgnoreCase) < 0).ToList()
                    : new List<ParticleSystemRenderer>();
                // This runs even when the fire already failed above. Each non-smoke material whose
                // shader name contains "Gradient" adds its own entry, so one id can add several.
                foreach (ParticleSystemRenderer effect in effects)
                    foreach (Material material in effect.sharedMaterials.Where(m => m && m.shader
                        && m.shader.name.IndexOf("Gradient", StringComparison.OrdinalIgnoreCase) >= 0))
                        fails.Add($"{id}/{effect.name}: Flamme {material.name} ({material.shader.name}) brennt im Vanilla-Verlauf");
                // Material details are logged only for the first flame hue, which gives one Info
                // line per fire family.
                if (hue == GlassAndFire.FlameHues[0])
                    Info($"Farbiges Feuer {family}: " + string.Join(" | ", effects.SelectMany(r => r.sharedMaterials
                        .Where(m => m).Select(m => $"{r.name}: {m.name} ({(m.shader ? m.shader.name : "-")})"))));
            }
        }
        // The success text derives its counts from the array lengths, not from the ids it checked.
        if (fails.Count == 0)
            Ok($"Buntglas und Feuer: {GlassAndFire.GlassHues.Length} Glasfarben, {GlassAndFire.Fires.Length} Feuer × "
                + $"{GlassAndFire.FlameHues.Length} Flammenfarben, je mit Farbstoff; Glas umgefärbt, Licht im Ton der Flamme");
        else
            Fail("Buntglas und Feuer: " + string.Join("; ", fails));
    }

    /// <summary>
    /// Torfdach und Teppiche: jedes Dach- und Teppichteil trägt ein Material mit seiner Farbe
    /// im Namen und aufgelöste Kosten; gefärbte Teile kosten ihren Farbstoff.
    /// </summary>
    private static void CheckDyed()
    {
        List<string> fails = new();
        int made = 0;
        // Roofs and rugs share one loop: each pair supplies its looks, its parts and its id
        // builder, and every look is combined with every part code.
        foreach ((Dyed.Look[] looks, (string Code, string Part, string Appear)[] parts, Func<Dyed.Look, string, string> idOf) in new[]
                 {
                     (Dyed.Roofs, Dyed.RoofParts, (Func<Dyed.Look, string, string>)Dyed.RoofId),
                     (Dyed.Rugs, Dyed.RugParts, (Func<Dyed.Look, string, string>)Dyed.RugId)
                 })
        foreach (Dyed.Look look in looks)
        foreach ((string code, _, _) in parts)
        {
            string id = idOf(look, code);
            GameObject prefab = PrefabManager.Instance.GetPrefab(id);
            Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
            // A piece counts as painted when any material on any child renderer ends with "_dyed_"
            // plus the look key, compared ordinally.
            bool painted = prefab && prefab.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials)
                .Any(m => m && m.name.EndsWith("_dyed_" + look.Key, StringComparison.Ordinal));
            // A look with a null Dye skips the dye-cost test; otherwise at least one resource must
            // be named after that dye. Only pieces that pass every test increment made.
            if (!piece || piece.m_resources.Length == 0 || piece.m_resources.Any(r => !r.m_resItem)
                || !painted || (look.Dye != null && piece.m_resources.All(r => r.m_resItem.name != look.Dye)))
                fails.Add($"{id}: Bauteil {(bool)piece}, umgemalt {painted}");
            else made++;
        }
        // made counts the parts that actually passed, while the bracketed figures come from the
        // array lengths.
        if (fails.Count == 0)
            Ok($"Torfdach und Teppiche: {made} Teile ({Dyed.Roofs.Length} Dächer × {Dyed.RoofParts.Length}, "
                + $"{Dyed.Rugs.Length} Farben × {Dyed.RugParts.Length} Teppiche), alle umgemalt, Kosten aufgelöst, Teppiche mit Farbstoff");
        else
            Fail("Torfdach und Teppiche: " + string.Join("; ", fails));
    }

    /// <summary>
    /// Fotos von Buntglas und farbigen Feuern bei Tag und bei Nacht, auf Wunsch von
    /// Obstholz-Blockhaus und Möbeln, dann von Betten, Lagerfeuern, Dächern und Teppichen.
    /// </summary>
    private static IEnumerator GlassFirePhotos(Player player, bool all)
    {
        FaceTheSun();
        Park(player);
        List<GameObject> built = new();
        // The same flame hues set the column count for every fire row in all three scenes.
        GlassAndFire.Hue[] hues = GlassAndFire.FlameHues;
        // Glass panes are placed 1.05 m apart from x -4 at height .6, so pane i = 3 sits at x
        // -0.85.
        for (int i = 0; i < GlassAndFire.GlassHues.Length; i++)
            built.Add(PutF(GlassAndFire.GlassId(GlassAndFire.GlassHues[i]), new Vector3(-4f + i * 1.05f, .6f, -5f)));
        // Torches at z -2.5 and braziers at z .5 share columns 4 m apart, starting at x -8.
        for (int i = 0; i < hues.Length; i++)
        {
            built.Add(PutF(GlassAndFire.FireId("Torch", hues[i]), new Vector3(-8f + i * 4f, 0f, -2.5f)));
            built.Add(PutF(GlassAndFire.FireId("Brazier", hues[i]), new Vector3(-8f + i * 4f, 0f, .5f)));
        }
        // A 2.5 s wait before the day shots.
        yield return new WaitForSeconds(2.5f);
        PhotoF("glas_und_feuer", new Vector3(0f, 1.6f, 7f), new Vector3(0f, .8f, -1f), 70f);
        PhotoF("glas_und_feuer_nah", new Vector3(0f, 1.2f, -3.5f), new Vector3(0f, .6f, -5f), 60f);
        Remove(built);
        yield return new WaitForSeconds(.4f);
        // Nacht: Fackeln, Eisenfackeln und Wandleuchten in jeder Flammenfarbe.
        EnvMan env = EnvMan.instance;
        // The night rows use 3 m columns; sconces are placed 1.3 m up at z -7.
        for (int i = 0; i < hues.Length; i++)
        {
            built.Add(PutF(GlassAndFire.FireId("Torch", hues[i]), new Vector3(-6f + i * 3f, 0f, -2f)));
            built.Add(PutF(GlassAndFire.FireId("IronTorch", hues[i]), new Vector3(-6f + i * 3f, 0f, -4.5f)));
            built.Add(PutF(GlassAndFire.FireId("Sconce", hues[i]), new Vector3(-6f + i * 3f, 1.3f, -7f)));
        }
        // The night shots run with m_debugTime at 0; it is set to .5 afterwards, before the
        // objects are removed.
        env.m_debugTime = 0f;
        yield return new WaitForSeconds(3f);
        PhotoF("fackeln_nacht", new Vector3(0f, 1.8f, 4f), new Vector3(0f, 1f, -4f), 60f);
        PhotoF("fackeln_nacht_nah", new Vector3(-3f, 1.4f, .5f), new Vector3(-3f, 1.2f, -2f), 45f);
        env.m_debugTime = .5f;
        Remove(built);
        yield return new WaitForSeconds(.4f);
        // When all is false the array is empty, so no wood is placed. Otherwise cherry is placed
        // at z -1 and whitebeam at z -5.
        foreach ((OrchardWood wood, float z) in all
                     ? new[] { (Orchard.Woods.First(w => w.Key == "Cherry"), -1f), (Orchard.Woods.First(w => w.Key == "Whitebeam"), -5f) }
                     : Array.Empty<(OrchardWood, float)>())
        {
            // The local function captures the current loop's wood, so each row uses its own ids.
            string WoodId(string part) => OrchardBuild.Id(wood, part);
            // The logs are stacked .5 m apart: two Log4 pieces and a Log2 on top.
            built.Add(PutF(WoodId("Log4"), new Vector3(-6f, .25f, z)));
            built.Add(PutF(WoodId("Log4"), new Vector3(-6f, .75f, z)));
            built.Add(PutF(WoodId("Log2"), new Vector3(-6.5f, 1.25f, z)));
            built.Add(PutF(WoodId("LogPole2"), new Vector3(-3.6f, 1f, z)));
            built.Add(PutF(WoodId("Fence"), new Vector3(-2.2f, 0f, z)));
            built.Add(PutF(WoodId("Chair"), new Vector3(-.4f, 0f, z)));
            built.Add(PutF(WoodId("CarvedChair"), new Vector3(.6f, 0f, z)));
            built.Add(PutF(WoodId("RoundTable"), new Vector3(2f, 0f, z)));
            built.Add(PutF(WoodId("CarvedBench"), new Vector3(3.8f, 0f, z)));
            built.Add(PutF(WoodId("LongTable"), new Vector3(6.2f, 0f, z)));
        }
        // The furniture is photographed and removed only in the full run. Without it, this step
        // adds nothing.
        if (all)
        {
            yield return new WaitForSeconds(1.5f);
            PhotoF("obstholz_blockhaus_moebel", new Vector3(0f, 3f, 7f), new Vector3(0f, .6f, -3f), 65f);
            Remove(built);
            yield return new WaitForSeconds(.4f);
        }
        // Bett und Drachenbett aus Kirschholz, Lagerfeuer in jeder Farbe, gefärbte Dächer und Teppiche.
        OrchardWood cherry = Orchard.Woods.First(w => w.Key == "Cherry");
        built.Add(PutF(OrchardBuild.Id(cherry, "Bed"), new Vector3(-7f, 0f, -6f)));
        built.Add(PutF(OrchardBuild.Id(cherry, "DragonBed"), new Vector3(-3.5f, 0f, -6f)));
        for (int i = 0; i < hues.Length; i++)
            built.Add(PutF(GlassAndFire.FireId("Campfire", hues[i]), new Vector3(-8f + i * 4f, 0f, -1.5f)));
        // The first two roof looks are placed side by side, 3 m apart.
        built.Add(PutF(Dyed.RoofId(Dyed.Roofs[0], "Roof26"), new Vector3(2f, .6f, -6f), 0f));
        built.Add(PutF(Dyed.RoofId(Dyed.Roofs[1], "Roof26"), new Vector3(5f, .6f, -6f), 0f));
        for (int i = 0; i < Dyed.Rugs.Length; i++)
        {
            // Rugs lie .02 m above the ground, 2.6 m apart, with deer rugs at z 2 and straw rugs
            // at z 4.
            built.Add(PutF(Dyed.RugId(Dyed.Rugs[i], "Deer"), new Vector3(-6f + i * 2.6f, .02f, 2f), 0f));
            built.Add(PutF(Dyed.RugId(Dyed.Rugs[i], "Straw"), new Vector3(-6f + i * 2.6f, .02f, 4f), 0f));
        }
        // Everything from the final scene is photographed twice and then removed, followed by the
        // same short pause.
        yield return new WaitForSeconds(2.5f);
        PhotoF("betten_lagerfeuer_dach", new Vector3(0f, 2.6f, 4f), new Vector3(0f, .6f, -5f), 70f);
        PhotoF("teppiche", new Vector3(0f, 4f, 7.5f), new Vector3(0f, 0f, 3f), 55f);
        Remove(built);
        yield return new WaitForSeconds(.4f);
    }
}

/*
 * Checks the orchard-wood content in the test world. FellingPhotos is a coroutine that plants one
 * tree per wood in a row and hits each one. It photographs the result, then lays floor and wall
 * pieces of three woods side by side for a colour photo, and finally removes everything it built.
 * CheckPieces goes over every piece id of every wood. Listed checks each id against the Hammer
 * table, and each clone's prefab is compared with its vanilla template through Recoloured,
 * SnapsOf, Solids and the material floats. The end result is a single Ok or a single Fail that
 * joins all collected problems.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev;

internal static partial class WorldTestOrchard
{
    // Der Axthieb: je Obstholz ein Baum, direkt mit 5000 Schaden getroffen; gemeldet wird, was der Treffer erwischt.
    static IEnumerator FellingPhotos(Player player)
    {
        FaceTheSun();
        Park(player);
        var built = new List<GameObject>();
        var hits = new List<string>();
        var woods = Orchard.Woods.ToList();
        for (int i = 0; i < woods.Count; i++)
        {
            TreeDef def = ContentLoader.Trees.First(t => t.Id == woods[i].Tree);
            // Trees stand 5 m apart along z = -14: i = 0 gives x = -12.5, i = 1 gives -7.5 (the
            // close-up photo's target), and so on.
            Vector3 center = Turned(new Vector3(-12.5f + i * 5f, 0f, -14f));
            WorldTest.Clear(deck + center, 3.0f);            // Platz räumen
            GameObject tree = PlantTree(def, center);
            built.Add(tree);
            // Waits one frame after planting before the tree's colliders are looked up.
            yield return null;
            var piece = tree ? tree.GetComponentInChildren<Collider>() : null;
            // The hit goes to the IDestructible above the first collider found, which is not
            // necessarily the tree's root object.
            IDestructible target = piece ? piece.GetComponentInParent<IDestructible>() : null;
            // Records the type that is hit, or "nichts" if none, before the damage is dealt, so
            // the report names the target and not the result.
            hits.Add($"{woods[i].Key} → {target?.GetType().Name ?? "nichts"}");
            HitData hit = Blow(player, tree.transform.position + Vector3.up * 1f, 5000f, 0f, 9);
            hit.m_dir = Turned(Vector3.right);
            target?.Damage(hit);
        }
        // Leaves six seconds between the hits and the photos.
        yield return new WaitForSeconds(6f);
        PhotoF("obstholz_faellen", new Vector3(0f, 5f, -5f), new Vector3(0f, 0.4f, -14f), 65f);
        PhotoF("obstholz_faellen_nah", new Vector3(-7.5f, 2.2f, -10f), new Vector3(-7.5f, 0.3f, -14f), 55f);
        WorldTest.Info("Obstholz Fällen (Fotos obstholz_faellen*): der Axthieb trifft " + string.Join(", ", hits));
        // The 18 m radius around the row's middle clears the felling area before the colour setup.
        WorldTest.Clear(deck + Turned(new Vector3(0f, 0f, -14f)), 18.0f);

        // Die Holzfarbe: drei Hölzer (Apfel, Mehlbeere, Traubenkirsche), je Boden und Wand nebeneinander.
        List<OrchardWood> compare = woods.Where(w => w.Key == "Apple" || w.Key == "Whitebeam" || w.Key == "BirdCherry").ToList();
        for (int k = 0; k < compare.Count; k++)
        {
            // Centres the pieces on x = 0: with three matches, k = 0, 1, 2 gives -4.5, 0 and 4.5.
            // With fewer matches, the row stays centred.
            float x = (k - (compare.Count - 1) / 2f) * 4.5f;
            built.Add(PutF(OrchardBuild.Id(compare[k], "Floor"), new Vector3(x, 0.15f, -4f), 0f));
            built.Add(PutF(OrchardBuild.Id(compare[k], "Wall"), new Vector3(x, 1.0f, -5f), 0f));
        }
        yield return new WaitForSeconds(1.5f);
        PhotoF("obstholz_holzfarbe", new Vector3(0f, 2.6f, 3.5f), new Vector3(0f, 0.8f, -4.5f), 60f);
        WorldTest.Info("Obstholz Holzfarbe (Foto obstholz_holzfarbe): " + string.Join(" · ", compare.Select(w => w.Key)));
        // built holds both the planted trees and the placed pieces.
        Remove(built);
        yield return new WaitForSeconds(0.5f);
    }

    // Die Bauteile aus Obstholz: jedes im Hammer unter seinem Holz; die Abbilder der Vanilla-Teile
    // eingefärbt, mit den Snap-Punkten, der Kollision und der Oberfläche ihrer Vorlage.
    static void CheckPieces()
    {
        List<string> problems = new();
        List<Piece> hammer = WorldTest.TablePieces("Hammer");
        int count = 0;
        foreach (OrchardWood wood in Orchard.Woods)
        {
            // Clones and ways count for every wood, stores only for the woods in their In list,
            // and hall entries only where their Wood equals the wood's key.
            IEnumerable<string> ids = OrchardBuild.Clones.Select(c => OrchardBuild.Id(wood, c.Key))
                .Concat(OrchardBuild.Ways.Select(w => OrchardBuild.Id(wood, w.Key)))
                .Concat(OrchardBuild.Stores.Where(s => s.In.Contains(wood)).Select(s => OrchardBuild.Id(wood, s.Key)))
                .Concat(OrchardBuild.Hall.Where(h => h.Wood == wood.Key).Select(h => h.Id));
            foreach (string id in ids)
            {
                // Counts every id checked; the total appears in the success message.
                count++;
                string listed = Listed(hammer, id, wood);
                if (listed != null) problems.Add(listed);
            }
            foreach (OrchardBuild.CloneDef def in OrchardBuild.Clones)
            {
                string id = OrchardBuild.Id(wood, def.Key);
                GameObject prefab = ZNetScene.instance.GetPrefab(id);
                GameObject template = ZNetScene.instance.GetPrefab(def.Template);
                // A missing prefab, template or Piece skips the comparisons, because SnapsOf needs
                // a Piece component.
                if (!prefab || !template || !prefab.GetComponent<Piece>() || !template.GetComponent<Piece>())
                {
                    problems.Add($"{id}: Prefab {(bool)prefab}, Vorlage {def.Template} {(bool)template}");
                    continue;
                }
                if (!Recoloured(prefab)) problems.Add(id + ": nicht eingefärbt");
                if (!SnapsOf(prefab).SequenceEqual(SnapsOf(template))) problems.Add($"{id}: Snap-Punkte anders als {def.Template}");
                if (Solids(prefab) != Solids(template)) problems.Add($"{id}: Kollision anders als {def.Template}");
                // Umgefärbt wird nur die Farbe: Glanz und Relief bleiben die der Vorlage.
                List<Material> mine = prefab.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).ToList();
                List<Material> theirs = template.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).ToList();
                // Material lists must have the same length. Pairs are compared by position, and a
                // pair with a null side passes. A single pair with a different _Glossiness or
                // _BumpScale makes Contains(false) report the piece.
                if (mine.Count != theirs.Count || mine.Zip(theirs, (m, t) => !m || !t
                        || SameFloat(m, t, "_Glossiness") && SameFloat(m, t, "_BumpScale")).Contains(false))
                    problems.Add($"{id}: Oberfläche anders als {def.Template}");
            }
        }
        if (problems.Count == 0)
            WorldTest.Ok($"Obstholz Bauteile: {count} im Hammer unter ihrem Holz (Kosten, Reiter, Icon, Station, Name); "
                + $"{OrchardBuild.Clones.Length} Abbilder je Holz eingefärbt, mit Snap-Punkten, Kollision und Oberfläche der Vorlage");
        else WorldTest.Fail("Obstholz Bauteile: " + string.Join("; ", problems));
    }

    // Die Snap-Positionen des Piece-Prefabs (GetSnapPoints), sortiert nach Ordinal.
    static List<string> SnapsOf(GameObject prefab)
    {
        List<Transform> snaps = new();
        prefab.GetComponent<Piece>().GetSnapPoints(snaps);
        // Positions are rounded to two decimals, so 1.004 and 0.996 both become "1.00". The
        // ordinal sort makes the comparison ignore child order.
        return snaps
            .Select(p => $"{p.localPosition.x:0.00}/{p.localPosition.y:0.00}/{p.localPosition.z:0.00}")
            .OrderBy(s => s, System.StringComparer.Ordinal).ToList();
    }

    static string Solids(GameObject prefab)
    {
        // Only non-trigger colliders enter, inactive ones included. Each is described by its type
        // and local position only, so sizes are not compared.
        return string.Join("|", prefab.GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger)
            .Select(c => $"{c.GetType().Name}@{c.transform.localPosition.x:0.00}/{c.transform.localPosition.y:0.00}/{c.transform.localPosition.z:0.00}")
            .OrderBy(s => s, System.StringComparer.Ordinal));
    }

    // Bauteil im Hammer: aufgelöste Kosten mit dem Holz, eigener Reiter, Icon, Station und übersetzter Name;
    // null, wenn alles passt.
    static string Listed(List<Piece> hammer, string id, OrchardWood wood)
    {
        // Returns the first failing check, in this order: presence, resolved costs, wood cost,
        // tab, then icon, station and name.
        Piece p = hammer.FirstOrDefault(q => q.name == id);
        if (!p) return id + " fehlt im Hammer";
        // Rules out null items here, so the m_resItem dereference on the next line cannot fail.
        if (p.m_resources.Length == 0 || p.m_resources.Any(r => !r.m_resItem || Unresolved(r.m_resItem.gameObject)))
            return id + ": Kosten unaufgelöst";
        if (p.m_resources.All(r => r.m_resItem.name != wood.Item)) return id + ": kostet kein " + wood.Item;
        Piece.PieceCategory? tab = PieceManager.Instance.GetPieceCategory(OrchardBuild.Category(wood));
        if (!tab.HasValue || p.m_category != tab.Value || p.m_usage != OrchardBuild.OwnTabOnly)
            return $"{id}: Reiter {p.m_category}/{p.m_usage} statt {tab}";
        // A localized name that starts with "[" counts as a failure.
        if (!p.m_icon || !p.m_craftingStation || Localization.instance.Localize(p.m_name).StartsWith("[", System.StringComparison.Ordinal))
            return $"{id}: Icon {(bool)p.m_icon}, Station {(bool)p.m_craftingStation}, Name '{Localization.instance.Localize(p.m_name)}'";
        return null;
    }

    // Eingefärbt heißt: jede Stufe (new/worn/broken) hat Materialien, und jedes trägt km oder snow im Namen.
    static bool Recoloured(GameObject prefab)
    {
        WearNTear w = prefab.GetComponent<WearNTear>();
        if (!w) return false;
        // Distinct checks a stage object shared by several stages only once; null stages are
        // skipped.
        foreach (GameObject mesh in new[] { w.m_new, w.m_worn, w.m_broken }.Where(s => s).Distinct())
        {
            List<Material> mats = mesh.GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials).Where(m => m).ToList();
            // A stage without materials fails, and so does any non-null material whose name lacks
            // both "km" and "snow".
            if (mats.Count == 0 || mats.Any(m => !m.name.Contains("km") && !m.name.Contains("snow"))) return false;
        }
        return true;
    }
}

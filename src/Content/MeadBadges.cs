/*
 * Redraws the inventory icons of fermented drinks whose buff has a category. Apply picks those
 * meads, ranks each within its family by how many same-family meads feed into it, then passes the
 * current icon to Compose. Compose copies the icon's pixels through a temporary render texture in
 * Read and paints a dark disc holding the badge item's icon in the upper-right corner. It adds
 * gold pips in the lower-left for the rank, and FillCircle and Blend do the anti-aliased alpha
 * painting. The new sprite replaces the item's icons, and Applied records badge and pips per item
 * for display.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Elvatec.Content
{
    /// <summary>
    /// Eigene Icons für die Met-Familie: Met-Icon = vorhandenes Icon + kleines Wappen der Wirkung
    /// auf einer runden Plakette, dazu Rangpips je Stufe. Die Pixel werden gelesen, ergänzt und
    /// als neue Sprite gesetzt. Applied merkt sich die Zuschläge für die Anzeige.
    /// </summary>
    internal static class MeadBadges
    {
        // Wirkungsfamilie → Wappenitem (PrefabName).
        internal static readonly Dictionary<string, string> FamilyBadge = new()
        {
            ["km_carry"] = "BeltStrength", ["km_fishing"] = "FishingRod", ["km_netcatch"] = "Fish1",
            ["km_skill_mining"] = "PickaxeIron", ["km_skill_wood"] = "AxeIron",
            ["km_skill_cooking"] = "CookedMeat", ["km_skill_farming"] = "Cultivator",
            ["km_skill_bows"] = "BowFineWood", ["km_skill_magic"] = "StaffFireball", ["km_skill_all"] = "TrophyEikthyr",
            ["km_fire"] = "SurtlingCore", ["km_frost"] = "FreezeGland", ["km_luck"] = "TrophyBoar",
            ["km_comfort"] = "Torch", ["km_blunt"] = "ElderBark", ["km_thor"] = "MaceIron",
            ["km_damage"] = "SwordIron", ["km_dry"] = "TrophyNeck", ["km_fall"] = "Feathers",
            ["km_jump"] = "TrophyHare", ["km_learning"] = "Amber", ["km_regen_hp"] = "Raspberry",
            ["km_regen_st"] = "Blueberries", ["km_regen_eitr"] = "Eitr", ["km_run"] = "WolfPelt",
            ["km_shieldwall"] = "ShieldBronzeBuckler", ["km_sneak"] = "HelmetTrollLeather", ["km_speed"] = "TrophyDeer",
            ["km_spirit"] = "TrophyWraith", ["km_stamina_use"] = "Honey", ["km_swim"] = "TrophySerpent",
            ["km_spawn"] = "TrophyWolf", ["km_coins"] = "Coins", ["km_warm"] = "Coal", ["km_work"] = "Hammer",
            ["km_antidote"] = "Bilebag", ["km_frith"] = "Dandelion",
            // Tränke
            ["healthpotion"] = "Bloodbag", ["staminapotion"] = "Vineberry", ["eitrpotion"] = "Sap",
            ["km_poison"] = "Guck", ["km_heidrun"] = "YggdrasilWood",
        };

        /// <summary>
        /// Abweichungen vom Wappen der Wirkung je Met.
        /// </summary>
        internal static readonly Dictionary<string, string> MeadBadge = new()
        {
            ["KM_MeadPeace"] = "Dandelion",
        };

        // id → angewandtes Wappen und Rangpips.
        internal static readonly Dictionary<string, (string family, int pips)> Applied = new();

        /// <summary>Baut die Icons der Mischungen um und merkt die Zuschlaege fuer die Anzeige.</summary>
        public static void Apply(IEnumerable<ItemDef> items)
        {
            // Cleared first so it reflects only this pass; on a headless device it stays empty.
            Applied.Clear();
            // Ohne Grafikgerät lässt sich nichts rendern.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            // Materialised once because the sequence is walked several times below.
            var list = items.ToList();
            // Duplicate ids collapse to their first definition; the same holds for buffs on the
            // next line.
            var byId = list.GroupBy(d => d.Id).ToDictionary(g => g.Key, g => g.First());
            var buffs = ContentLoader.Buffs.GroupBy(b => b.Id).ToDictionary(g => g.Key, g => g.First());
            // A family is the category of the item's buff; it is null when the item has no buff or
            // the buff is unknown.
            string fam(ItemDef def) => def.Buff != null && buffs.TryGetValue(def.Buff, out var bd) ? bd.Category : null;
            // Meads are drinks with a ferment source and a buff of known family.
            var meads = list.Where(d => d.Drink && d.FermentFrom != null && d.Buff != null && fam(d) != null).ToList();
            var ranks = new Dictionary<string, int>();
            // Rank is 1 for a base mead. If the recipe of the ferment source uses another mead of
            // the same family, the rank is that mead's rank plus one, capped at 3 and memoised in
            // ranks. Example: A base is 1, B fermented from a mix containing A is 2, C from B is
            // 3, and D from C also stays 3.
            int rank(ItemDef def, int depth = 0)
            {
                if (ranks.TryGetValue(def.Id, out var known)) return known;
                int r = 1;
                // The depth limit of 5 stops recursion through cyclic recipes; an unknown ferment
                // source leaves the rank at 1.
                if (depth < 5 && byId.TryGetValue(def.FermentFrom, out var from))
                    foreach (var ing in from.Ingredients)
                        if (byId.TryGetValue(ing.Item, out var src) && meads.Contains(src) && fam(src) == fam(def))
                            r = Mathf.Max(r, rank(src, depth + 1) + 1);
                return ranks[def.Id] = Mathf.Min(r, 3);
            }
            bool stairs(ItemDef m) => rank(m) > 1;
            // Only families with at least one mead above rank 1 get pips; in the others, every
            // mead gets 0.
            var stepped = new HashSet<string>(meads.Where(stairs).Select(fam));
            // Badge pixels per badge name, shared by all meads in this pass.
            var cache = new Dictionary<string, Color32[]>();
            foreach (var def in meads)
            {
                var ci = ContentLoader.GetItem(def.Id);
                var icons = ci?.ItemDrop?.m_itemData?.m_shared?.m_icons;
                // Items without a registered, non-null first icon are left unchanged.
                if (icons == null || icons.Length == 0 || !icons[0]) continue;
                string family = fam(def);
                // A per-mead override wins over the family badge; if neither exists, badge is null
                // and only pips are drawn.
                if (!MeadBadge.TryGetValue(def.Id, out var badge)) // Prefabnamen (keine Loc-Keys)
                    FamilyBadge.TryGetValue(family, out badge);
                int pips = stepped.Contains(family) ? rank(def) : 0;
                var sprite = Compose(icons[0], badge, pips, cache, def.Id);
                // Null when the icon pixels could not be read; the original icon is then kept.
                if (sprite == null) continue;
                ci.ItemDrop.m_itemData.m_shared.m_icons = new[] { sprite };
                Applied[def.Id] = (badge, pips);
            }
        }

        // Wappen: dunkle Plakette; Rangpips (Gold) mit dunklem Rand.
        private static readonly Color32 Disc = new(24, 20, 16, 215);
        /// <summary>
        /// Gold for the pips; the disc colour above is a mostly opaque dark brown.
        /// </summary>
        private static readonly Color32 Pip = new(242, 200, 90, 255);
        private static readonly Color32 PipRim = new(30, 22, 10, 230);

        private static Sprite Compose(Sprite icon, string badge, int pips, Dictionary<string, Color32[]> cache, string id)
        {
            // Size comes from the icon's width alone, so the result is square.
            int size = Mathf.RoundToInt(icon.rect.width);
            var pixels = Read(icon, size);
            if (pixels == null) return null;
            // For a 64-pixel icon, the disc is round(26.88) = 27 and the pad is max(2,
            // round(2.56)) = 3.
            int disc = Mathf.RoundToInt(size * 0.42f);
            int pad = Mathf.Max(2, Mathf.RoundToInt(size * 0.04f));
            if (badge != null)
            {
                // Null results are cached too, so a missing badge prefab is looked up only once
                // per pass.
                if (!cache.TryGetValue(badge, out var wappen))
                {
                    var prefab = PrefabManager.Instance.GetPrefab(badge);
                    var wsprite = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons?.FirstOrDefault() : null;
                    // The badge icon is resampled to disc by disc pixels.
                    wappen = cache[badge] = wsprite ? Read(wsprite, disc) : null;
                }
                if (wappen != null)
                {
                    // Rows start at the bottom in Unity textures, so size minus half the disc
                    // minus pad is the upper-right corner. At 64, the centre is at 47.5, 47.5.
                    float cx = size - disc * 0.5f - pad, cy = size - disc * 0.5f - pad;
                    FillCircle(pixels, size, cx, cy, disc * 0.5f, Disc);
                    // The badge fills 80 % of the disc: at 27 it is 22 pixels, inset by (27-22)/2
                    // = 2.
                    int inner = Mathf.RoundToInt(disc * 0.8f), off = (disc - inner) / 2;
                    for (int r = 0; r < inner; r++)
                        for (int cIdx = 0; cIdx < inner; cIdx++)
                        {
                            // Nearest-neighbour sampling maps each inner pixel back into the
                            // disc-sized badge array.
                            var p = wappen[(r * disc / inner) * disc + (cIdx * disc / inner)];
                            // Blended rather than copied, so transparent badge pixels leave the
                            // disc visible.
                            Blend(pixels, size, size - disc - pad + off + cIdx, size - disc - pad + off + r, p);
                        }
                }
            }
            // At 64 pixels the pip radius is 4.16.
            float pipR = size * 0.065f;
            for (int i = 0; i < pips; i++)
            {
                // Pips run left to right along the bottom; at 64, centres sit near x 8.8, 18.8 and
                // 28.8, with y near 8.8.
                float px = pad + pipR * 1.4f + i * pipR * 2.4f, py = pad + pipR * 1.4f;
                // The slightly larger dark rim is drawn first, then the gold pip on top.
                FillCircle(pixels, size, px, py, pipR + 1.2f, PipRim);
                FillCircle(pixels, size, px, py, pipR, Pip);
            }
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: false) { name = "km_icon_badge_" + id };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(pixels);
            // makeNoLongerReadable is true, so the CPU copy of the pixels is released after
            // upload.
            tex.Apply(false, true);
            var sp = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            sp.name = "km_icon_" + id;
            return sp;
        }

        /// <summary>
        /// Blits the sprite's part of its texture into a temporary render texture of the requested
        /// size, which scales it, then reads it back. The source texture therefore does not need to
        /// be CPU-readable. It returns null for a missing texture or a size of zero or less.
        /// </summary>
        private static Color32[] Read(Sprite sprite, int size)
        {
            var tex = sprite.texture;
            if (!tex || size <= 0) return null;
            var r = sprite.textureRect;
            // The previously active render texture is restored in finally, and the temporary one
            // is released even if reading fails.
            var prev = RenderTexture.active;
            var rt = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32);
            try
            {
                // Scale and offset turn the sprite's pixel rect into UV coordinates within its
                // texture.
                var scale = new Vector2(r.width / tex.width, r.height / tex.height);
                var offset = new Vector2(r.x / tex.width, r.y / tex.height);
                Graphics.Blit(tex, rt, scale, offset);
                RenderTexture.active = rt;
                var shot = new Texture2D(size, size, TextureFormat.RGBA32, false);
                shot.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                shot.Apply();
                var pixels = shot.GetPixels32();
                // The readback texture is destroyed once its pixels are copied out.
                Object.Destroy(shot);
                return pixels;
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        /// <summary>
        /// Coverage ramps over one pixel at the edge. With radius 4, a pixel centre at distance 4
        /// gets cover 0.5 and half the alpha. Bounds are padded by one pixel, and Blend clips
        /// anything outside the image.
        /// </summary>
        private static void FillCircle(Color32[] pixels, int size, float cx, float cy, float radius, Color32 color)
        {
            for (int y = Mathf.FloorToInt(cy - radius - 1); y <= Mathf.CeilToInt(cy + radius + 1); y++)
                for (int x = Mathf.FloorToInt(cx - radius - 1); x <= Mathf.CeilToInt(cx + radius + 1); x++)
                {
                    float d = Mathf.Sqrt((x + 0.5f - cx) * (x + 0.5f - cx) + (y + 0.5f - cy) * (y + 0.5f - cy));
                    float cover = Mathf.Clamp01(radius + 0.5f - d);
                    if (cover <= 0f) continue;
                    var c = color; c.a = (byte)(c.a * cover);
                    Blend(pixels, size, x, y, c);
                }
        }

        /// <summary>
        /// Paints with straight-alpha "over" compositing: out alpha = a + b(1 - a). For example,
        /// disc alpha 215 over an opaque pixel gives out alpha 1 and roughly 84 % disc colour.
        /// </summary>
        private static void Blend(Color32[] pixels, int size, int x, int y, Color32 top)
        {
            // Pixels off the image and fully transparent paint are ignored.
            if (x < 0 || y < 0 || x >= size || y >= size || top.a == 0) return;
            int i = y * size + x;
            var bottom = pixels[i];
            float a = top.a / 255f, outA = a + (bottom.a / 255f) * (1f - a);
            byte mix(byte t, byte b) => (byte)Mathf.Clamp(Mathf.RoundToInt((t * a + b * (bottom.a / 255f) * (1f - a)) / outA), 0, 255);
            // mix is only evaluated below this check, so it never divides by a zero out alpha.
            if (outA <= 0f) return;
            pixels[i] = new Color32(mix(top.r, bottom.r), mix(top.g, bottom.g), mix(top.b, bottom.b), (byte)Mathf.RoundToInt(outA * 255));
        }
    }
}

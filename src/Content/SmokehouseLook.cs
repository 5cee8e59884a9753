/*
 * Gives two cooking-station pieces their look and part of their behaviour. SmokeLook.Load first
 * caches meshes and materials taken from existing game prefabs, and it must succeed before Box or
 * Log run, since both read the cached meshes. BuildHouse or BuildRack then assembles stretched
 * plank boxes, logs, twine and a fitted roof under a given parent. At runtime HangingGoods, which
 * needs a CookingStation on the same object, turns and scales each new visual in the station's
 * slots once and marks it with Hung. SmokehousePatches hook two CookingStation methods and, for
 * stations Smokehouse.IsHouse accepts, raise the amount handed out for a done item and replace
 * long delta-time steps with Smokehouse.UsefulTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Elvatec.Content
{
    // Turns and scales whatever a cooking station shows in its slots so that it hangs from the hook.
    internal sealed class HangingGoods : MonoBehaviour
    {
        /// <summary>
        /// Bounds on the factor applied to a visual's scale, so a tiny or huge mesh is not shrunk
        /// or grown without limit.
        /// </summary>
        private const float MinScale = 0.3f;
        private const float MaxScale = 1.5f;
        private const float Oblong = 1.25f;   // longer by this factor than the thinnest axis
        /// <summary>
        /// Round items are scaled to this share of the target length; the house length 0.3 gives
        /// 0.18.
        /// </summary>
        private const float RoundShare = 0.6f;

        /// <summary>
        /// Cached in Awake; if the object has no CookingStation, LateUpdate returns at once.
        /// </summary>
        private CookingStation station;
        /// <summary>
        /// Target hanging length for oblong goods, chosen once in Awake from the prefab name.
        /// </summary>
        private float length;

        private void Awake()
        {
            station = GetComponent<CookingStation>();
            // The house carries six slots in two rows of three, the rack eight on two rails.
            length = Utils.GetPrefabName(gameObject) == "KM_piece_Smokehouse" ? SmokeLook.HouseGoodsLength : SmokeLook.RackGoodsLength;
        }

        /// <summary>
        /// Runs after Unity's Update calls and before rendering, so a visual the station placed in
        /// a slot this frame is arranged before it is drawn; visuals that already carry Hung are
        /// skipped, so each one is arranged at most once.
        /// </summary>
        private void LateUpdate()
        {
            // Unity's bool test also catches a station that has been destroyed.
            Transform[] slots = station ? station.m_slots : null;
            if (slots == null)
            {
                return;
            }
            foreach (Transform slot in slots)
            {
                // A destroyed or unassigned slot entry is skipped.
                if (!slot)
                {
                    continue;
                }
                for (int i = slot.childCount - 1; i >= 0; i--)
                {
                    Transform visual = slot.GetChild(i);
                    if (!visual.GetComponent<Hung>())
                    {
                        Arrange(visual, length);
                    }
                }
            }
        }

        /// <summary>
        /// Hung is added before any other work, so a visual that throws or has no visible mesh is
        /// not tried again each frame. Position and rotation are reset so Measure sees the mesh
        /// straight in the slot's frame; the existing local scale is kept and later multiplied.
        /// </summary>
        private static void Arrange(Transform visual, float length)
        {
            visual.gameObject.AddComponent<Hung>();
            try
            {
                visual.localPosition = Vector3.zero;
                visual.localRotation = Quaternion.identity;
                Bounds bounds;
                // Measured in the slot's frame, the visual's parent; with no enabled mesh the
                // visual stays at the slot origin with its scale unchanged.
                if (!Measure(visual.parent, visual, out bounds))
                {
                    return;
                }

                // An oblong item is turned so that its longest axis stands upright.
                Vector3 size = bounds.size;
                // along is the largest axis and across the smallest, ties going to x, then y. For
                // size (0.1, 0.4, 0.2), along is 1 (y) and across is 0 (x).
                int along = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
                int across = size.x <= size.y && size.x <= size.z ? 0 : size.y <= size.z ? 1 : 2;
                // along equals across only when all three sides are equal. (0.1, 0.4, 0.2) is
                // oblong because 0.4 > 0.1 × 1.25; (0.3, 0.35, 0.3) is not, because 0.35 < 0.375.
                bool oblong = along != across && size[along] > size[across] * Oblong;
                // LookRotation sends forward to the thin axis and up to the long one; its inverse
                // turns the item so that its long axis points along the slot's up and its thin
                // axis along forward.
                Quaternion sideways = oblong
                    ? Quaternion.Inverse(Quaternion.LookRotation(Axis(across), Axis(along)))
                    : Quaternion.identity;

                // Oblong items get the given length, round ones that times RoundShare.
                float wanted = oblong ? length : length * RoundShare;
                // The wanted length is divided by the longest side, which is floored at 0.01, and
                // the result is clamped. At rack length 0.36, an oblong item with a 0.6 longest
                // side gets 0.6; a round item 0.1 across gets 0.216 / 0.1 = 2.16, clamped to 1.5.
                float scale = Mathf.Clamp(wanted / Mathf.Max(size[along], 0.01f), MinScale, MaxScale);
                // Vertical drop after scaling: the long side, now upright, for oblong items, or
                // the unturned y size for round ones.
                float hanging = (oblong ? size[along] : size.y) * scale;
                // Centred on itself and hung below the slot by half its drop.
                Vector3 centre = sideways * (bounds.center * scale);
                visual.localRotation = sideways;
                visual.localScale = visual.localScale * scale;
                // The centre lands half the drop below the slot, so the item's top sits level with
                // the slot point; a drop of 0.36 puts the centre 0.18 below.
                visual.localPosition = new Vector3(-centre.x, -centre.y - hanging / 2f, -centre.z);
            }
            catch (Exception e)
            {
                // The error is reported and swallowed; Hung is already on the visual, so it is not
                // attempted again.
                Smokehouse.Report("Ware am Haken", e);
            }
        }

        /// <summary>
        /// 0, 1 and 2 map to the x, y and z unit axes; any other index falls through to z.
        /// </summary>
        private static Vector3 Axis(int index)
        {
            return index == 0 ? Vector3.right : index == 1 ? Vector3.up : Vector3.forward;
        }

        // Bounds of all the visible meshes below 'visual', measured in the frame of 'space'.
        internal static bool Measure(Transform space, Transform visual, out Bounds bounds)
        {
            // Inverted extremes, so the first mapped corner sets both min and max.
            Vector3 min = Vector3.one * float.MaxValue, max = Vector3.one * float.MinValue;
            bool any = false;
            foreach (MeshFilter filter in visual.GetComponentsInChildren<MeshFilter>())
            {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                // Only enabled renderers with a mesh count, and GetComponentsInChildren skips
                // inactive children here, unlike BoundsIn.
                if (!filter.sharedMesh || !renderer || !renderer.enabled)
                {
                    continue;
                }
                Bounds local = filter.sharedMesh.bounds;
                // Maps mesh-local points through world space into the frame of 'space', so every
                // scale and rotation in between is included.
                Matrix4x4 matrix = space.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                // Each of the eight box corners is mapped: bit 0 picks the x sign, bit 1 y and bit
                // 2 z, so corner 5 (binary 101) is (+x, −y, +z). The result encloses the turned
                // box and can be larger than the mesh itself.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = local.center + Vector3.Scale(local.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    Vector3 mapped = matrix.MultiplyPoint3x4(point);
                    min = Vector3.Min(min, mapped);
                    max = Vector3.Max(max, mapped);
                }
                any = true;
            }
            // With nothing counted, the result is false with zero-sized bounds at the origin.
            bounds = any ? new Bounds((min + max) / 2f, max - min) : new Bounds(Vector3.zero, Vector3.zero);
            return any;
        }

        // Marks a visual that has already been arranged.
        internal sealed class Hung : MonoBehaviour
        {
        }
    }

    [HarmonyPatch]
    internal static class SmokehousePatches
    {
        /// <summary>
        /// Delta-time results at or below this value pass through unchanged.
        /// </summary>
        private const float LongStep = 3f;

        // Taking a finished item from the house hands out its full yield.
        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.RPC_RemoveDoneItem))]
        [HarmonyPrefix]
        private static void MoreFromTheSmoke(CookingStation __instance, ref int amount)
        {
            // As a prefix with ref amount, the change is seen by the game's method that runs next.
            // Only the first slot whose stored prefab the station reports as done is used: amount
            // grows by YieldOf − 1, so an incoming 1 with a yield of 3 becomes 3.
            try
            {
                if (!Smokehouse.IsHouse(__instance))
                {
                    return;
                }
                // Slot contents are read from the station's ZDO under keys slot0, slot1 and so on;
                // a slot with no stored value reads as empty and is skipped.
                ZDO zdo = __instance.m_nview.GetZDO();
                for (int i = 0; i < __instance.m_slots.Length; i++)
                {
                    string prefab = zdo.GetString("slot" + i, "");
                    if (prefab == "" || !__instance.IsItemDone(prefab))
                    {
                        continue;
                    }
                    amount += Smokehouse.YieldOf(prefab) - 1;
                    return;
                }
            }
            catch (Exception e)
            {
                // Errors are reported and swallowed, so the game's method still runs with whatever
                // amount was reached.
                Smokehouse.Report("Ertrag", e);
            }
        }

        // A long catch-up step of the house is cut down to the time that is of use to it.
        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.GetDeltaTime))]
        [HarmonyPostfix]
        private static void OnlyWhileItSmokes(CookingStation __instance, ref float __result)
        {
            try
            {
                // A postfix: short steps, and stations that are not the house, keep the game's
                // value.
                if (__result <= LongStep || !Smokehouse.IsHouse(__instance))
                {
                    return;
                }
                __result = Smokehouse.UsefulTime(__instance, __result);
            }
            catch (Exception e)
            {
                Smokehouse.Report("Nachholen", e);
            }
        }
    }

    // ---- appearance: meshes taken from pieces already in the game, nothing invented ---------------
    internal static class SmokeLook
    {
        /// <summary>
        /// House measures in metres; HouseWall is the height of the posts and of the upright wall
        /// planks.
        /// </summary>
        public const float HouseWidth = 1.6f;
        public const float HouseDepth = 1.4f;
        public const float HouseWall = 1.75f;
        public const float RoofHeight = 0.72f;
        /// <summary>
        /// Height of the house's rails; slots sit at y 1.38, so Hook draws twine from 1.48 down to
        /// 1.36.
        /// </summary>
        private const float HouseRail = 1.5f;
        public const float HouseGoodsLength = 0.3f;

        public const float RackWidth = 2.6f;
        public const float RackHeight = 2f;
        public const float RackDepth = 1.0f;
        private const float RackPost = 1.2f;
        private const float RackTopRail = 1.9f;
        private const float RackLowRail = 1.2f;
        /// <summary>
        /// Each rack hook's rail height is its slot's y plus this, so its twine runs from 0.14
        /// above the slot to 0.02 below it.
        /// </summary>
        private const float RackHang = 0.16f;
        public const float RackGoodsLength = 0.36f;

        /// <summary>
        /// Multiplied by Tint into each copied material's colour.
        /// </summary>
        private static readonly Color Sooty = new Color(0.56f, 0.48f, 0.42f);
        private static readonly Color SootyLog = new Color(0.62f, 0.55f, 0.50f);
        private static readonly Color Bleached = new Color(1f, 0.97f, 0.90f);
        private static readonly Color Twine = new Color(0.45f, 0.38f, 0.28f);
        private static readonly Color HearthStone = new Color(0.60f, 0.58f, 0.56f);

        // Positions in metres from the piece's origin.
        public static readonly Vector3 Hearth = new Vector3(0f, 0.09f, 0f); // the fire set into the floor
        public static readonly Vector3 Chimney = new Vector3(0f, 2.77f, 0f);
        /// <summary>
        /// Two rows of three at z +0.22 and −0.22; BuildHouse lays one rail per distinct z, giving
        /// two rails.
        /// </summary>
        public static readonly Vector3[] HouseSlots =
        {
            new Vector3(-0.45f, 1.38f, 0.22f), new Vector3(0f, 1.38f, 0.22f), new Vector3(0.45f, 1.38f, 0.22f),
            new Vector3(-0.45f, 1.38f, -0.22f), new Vector3(0f, 1.38f, -0.22f), new Vector3(0.45f, 1.38f, -0.22f)
        };
        // Two tiers of four.
        public static readonly Vector3[] RackSlots =
        {
            new Vector3(-0.78f, 1.74f, 0f), new Vector3(-0.26f, 1.74f, 0f),
            new Vector3(0.26f, 1.74f, 0f), new Vector3(0.78f, 1.74f, 0f),
            new Vector3(-0.78f, 1.04f, 0f), new Vector3(-0.26f, 1.04f, 0f),
            new Vector3(0.26f, 1.04f, 0f), new Vector3(0.78f, 1.04f, 0f)
        };

        /// <summary>
        /// Set by Load and read by every Box and Log call; they stay null until Load succeeds.
        /// </summary>
        private static Mesh cube, log;
        private static Material plankSource, logSource, stoneSource;
        /// <summary>
        /// Cache behind Tint, keyed by source name and tint colour.
        /// </summary>
        private static readonly Dictionary<string, Material> Tinted = new Dictionary<string, Material>();

        /// <summary>
        /// Returns true at once when both meshes are already cached. It logs and returns false if
        /// either source prefab yields no renderer. The stone material falls back to the plank
        /// material when fire_pit has no renderer whose material name starts with "stone".
        /// </summary>
        public static bool Load()
        {
            if (cube && log)
            {
                return true;
            }
            // 'wood_pole_log' carries more than one mesh; the one with the most vertices is the log.
            MeshRenderer plank = Finest("wood_beam").FirstOrDefault();
            MeshRenderer pole = Finest("wood_pole_log").OrderByDescending(r => r.GetComponent<MeshFilter>().sharedMesh.vertexCount).FirstOrDefault();
            if (!plank || !pole)
            {
                Jotunn.Logger.LogError("Räucherhaus: Vanilla-Teile fehlen (wood_beam " + (bool)plank + ", wood_pole_log " + (bool)pole + ")");
                return false;
            }

            cube = plank.GetComponent<MeshFilter>().sharedMesh;
            plankSource = plank.sharedMaterial;
            log = pole.GetComponent<MeshFilter>().sharedMesh;
            logSource = pole.sharedMaterial;
            MeshRenderer fire = Finest("fire_pit").FirstOrDefault(r =>
                r.sharedMaterial && r.sharedMaterial.name.StartsWith("stone"));
            stoneSource = fire ? fire.sharedMaterial : plankSource;
            Jotunn.Logger.LogInfo("Räucherhaus: Würfel " + cube.name + " " + cube.bounds.size +
                ", Stamm " + log.name + " " + log.bounds.size +
                ", Material " + plankSource.name + "/" + logSource.name + "/" + stoneSource.name);
            return true;
        }

        // ---- house: walls of planks, goods hang on rails under its roof ----
        public static void BuildHouse(Transform parent)
        {
            // Through Tint's cache, every house shares these materials.
            Material plank = Tint(plankSource, Sooty);
            Material trunk = Tint(logSource, SootyLog);
            const float hw = HouseWidth / 2f, hd = HouseDepth / 2f;
            Material twine;

            // Four logs at the corners.
            foreach (float sx in new float[] { -1f, 1f })
            foreach (float sz in new float[] { -1f, 1f })
            {
                // Posts stand 0.08 in from each corner; the front-right foot is at (0.72, 0,
                // 0.62).
                Vector3 foot = new Vector3(sx * (hw - 0.08f), 0f, sz * (hd - 0.08f));
                Log(parent, "post", trunk, foot, foot + Vector3.up * HouseWall, 0.16f);
            }

            // The back wall: five planks across.
            for (int i = 0; i < 5; i++)
            {
                // Centres run from −0.64 to 0.64 in steps of (1.6 − 0.32) / 4 = 0.32.
                float px = -hw + 0.16f + i * (HouseWidth - 2f * 0.16f) / 4f;
                // Sized with HouseWall along x and then rolled 90° about z, so the length stands
                // upright and the 0.3 side runs across the wall.
                Box(parent, "back", plank, new Vector3(px, HouseWall / 2f, -hd + 0.06f),
                    new Vector3(HouseWall, 0.3f, 0.05f), Quaternion.Euler(0f, 0f, 90f));
            }
            // Side walls, four planks each.
            for (int i = 0; i < 4; i++)
            {
                // Centres at −0.5, −0.167, 0.167 and 0.5, in steps of (1.4 − 0.4) / 3.
                float pz = -hd + 0.2f + i * (HouseDepth - 0.4f) / 3f;
                foreach (float sx in new float[] { -1f, 1f })
                {
                    // The turn stands the length upright, runs the 0.32 width along z and puts the
                    // 0.05 thickness along x.
                    Box(parent, "side", plank, new Vector3(sx * (hw - 0.06f), HouseWall / 2f, pz),
                        new Vector3(HouseWall, 0.32f, 0.05f), Quaternion.Euler(0f, 90f, 90f));
                }
            }

            // The front gets only a lintel at 1.68 and a sill at 0.58, with no planks between
            // them.
            Box(parent, "lintel", plank, new Vector3(0f, 1.68f, hd - 0.05f),
                new Vector3(HouseWidth, 0.14f, 0.1f), Quaternion.identity);
            Box(parent, "sill", plank, new Vector3(0f, 0.58f, hd - 0.05f),
                new Vector3(1.4f, 0.1f, 0.1f), Quaternion.identity);

            // The hearth, in the fire_pit's stone, set into the floor.
            Box(parent, "hearth", Tint(stoneSource, HearthStone),
                new Vector3(0f, 0.04f, 0f), new Vector3(1.3f, 0.08f, 1.1f), Quaternion.identity);

            // The rails under the roof, and a length of twine from each rail to its slot.
            twine = Tint(plankSource, Twine);
            // One rail per distinct slot depth, running between x = ±0.7 at HouseRail height.
            foreach (float depth in HouseSlots.Select(s => s.z).Distinct())
            {
                Log(parent, "rail", trunk, new Vector3(-hw + 0.1f, HouseRail, depth),
                    new Vector3(hw - 0.1f, HouseRail, depth), 0.07f);
            }
            foreach (Vector3 slot in HouseSlots)
            {
                Hook(parent, twine, slot, HouseRail);
            }

            // The roof: wood_roof_top, turned crosswise and stretched over the walls.
            Fit(parent, "wood_roof_top", new Vector3(0f, 2.01f, 0f),
                new Vector3(HouseWidth + 0.55f, RoofHeight, HouseDepth + 0.45f), 90f);
        }

        // ---- rack: two posts with feet and braces, two rails with eight hooks ----
        public static void BuildRack(Transform parent)
        {
            Material bleached = Tint(logSource, Bleached);
            Material twine = Tint(plankSource, Twine);
            // Half the foot length, so each foot runs 1 m along z.
            const float zz = 0.5f;
            float[] posts = new float[] { -RackPost, RackPost };
            foreach (float px in posts)
            {
                Log(parent, "post", bleached, new Vector3(px, 0f, 0f), new Vector3(px, RackHeight, 0f), 0.13f);
                Log(parent, "foot", bleached, new Vector3(px, 0.06f, -zz), new Vector3(px, 0.06f, zz), 0.12f);
                // braces from each end of the foot to the post
                foreach (float z in new float[] { -1f, 1f })
                {
                    // Each brace runs from 0.06 inside an end of the foot, at height 0.08, up to
                    // the post at 0.7.
                    Log(parent, "brace", bleached, new Vector3(px, 0.08f, z * (zz - 0.06f)),
                        new Vector3(px, 0.7f, 0f), 0.07f);
                }
            }
            // The top rail spans RackWidth plus 0.05 on each side, past the posts; the low rail
            // runs only between the posts at ±1.2.
            Log(parent, "rail", bleached, new Vector3(-RackWidth / 2f - 0.05f, RackTopRail, 0f),
                new Vector3(RackWidth / 2f + 0.05f, RackTopRail, 0f), 0.09f);
            Log(parent, "rail", bleached, new Vector3(-RackPost, RackLowRail, 0f),
                new Vector3(RackPost, RackLowRail, 0f), 0.08f);

            foreach (Vector3 slot in RackSlots)
            {
                // slot.y + RackHang equals the rail above it: 1.74 + 0.16 = 1.9 for the top rail
                // and 1.04 + 0.16 = 1.2 for the low one.
                Hook(parent, twine, slot, slot.y + RackHang);
            }
        }

        private static void Hook(Transform parent, Material twine, Vector3 slot, float rail)
        {
            // A vertical twine from just below the rail to just above the slot.
            const float hover = 0.02f;
            float high = rail - hover;
            float low = slot.y - hover;
            // Twine of 0.02 or shorter is not drawn.
            if (high - low > 0.02f)
            {
                // Sized along x and rolled 90° about z, so the twine stands upright, centred
                // between high and low.
                Box(parent, "twine", twine, new Vector3(slot.x, (high + low) / 2f, slot.z),
                    new Vector3(high - low, 0.014f, 0.014f), Quaternion.Euler(0f, 0f, 90f));
            }
        }

        // ---- the building blocks themselves ----

        public static GameObject Box(Transform parent, string name, Material material,
            Vector3 center, Vector3 size, Quaternion rotation)
        {
            // k is the wanted size over the cube mesh's size on each axis, so a mesh 2 long on x
            // fitted to 1 gets k.x 0.5. The turned, scaled mesh centre is subtracted so the box's
            // centre, not the mesh pivot, lands on 'center'.
            Bounds b = cube.bounds;
            Vector3 k = new Vector3(size.x / Safe(b.size.x), size.y / Safe(b.size.y), size.z / Safe(b.size.z));
            GameObject go = Part(parent, name, cube, material);
            go.transform.localRotation = rotation;
            go.transform.localScale = k;
            go.transform.localPosition = center - rotation * Vector3.Scale(b.center, k);
            return go;
        }

        public static GameObject Log(Transform parent, string name, Material material, Vector3 from, Vector3 to, float diameter)
        {
            // The log mesh runs along its z axis: stretched to the distance, turned from 'from' to 'to'.
            Bounds b = log.bounds;
            // Diameter sets the x and y scale and distance the z scale; the centre lands at the
            // midpoint, so a post from y 0 to 1.75 is centred at 0.875.
            float length = Vector3.Distance(from, to);
            Quaternion rotation = Quaternion.FromToRotation(Vector3.forward, (to - from).normalized);
            Vector3 k = new Vector3(diameter / Safe(b.size.x), diameter / Safe(b.size.y), length / Safe(b.size.z));
            GameObject go = Part(parent, name, log, material);
            go.transform.localRotation = rotation;
            go.transform.localScale = k;
            go.transform.localPosition = (from + to) / 2f - rotation * Vector3.Scale(b.center, k);
            return go;
        }

        private static GameObject Part(Transform parent, string name, Mesh mesh, Material material)
        {
            // The part takes the parent's layer and is parented with worldPositionStays false, so
            // later local values are relative to the parent.
            GameObject go = new GameObject("km_" + name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return go;
        }

        // ---- a whole piece of the game, copied mesh by mesh and fitted into the given box ----
        public static GameObject Fit(Transform parent, string prefabName, Vector3 center, Vector3 size, float yaw)
        {
            // Copies each shown renderer of the prefab, with its materials, into a new group
            // placed in the prefab root's frame and turned by yaw. The group is then scaled and
            // shifted so that the union of its mapped mesh bounds fills 'size'. Returns null with
            // a warning if the prefab or its visible meshes are missing.
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            List<MeshRenderer> sources = Finest(prefabName);
            if (!prefab || sources.Count == 0)
            {
                Jotunn.Logger.LogWarning("Räucherhaus: '" + prefabName + "' fehlt oder hat nichts Sichtbares");
                return null;
            }

            GameObject root = new GameObject("km_" + prefabName) { layer = parent.gameObject.layer };
            root.transform.SetParent(parent, false);

            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            // Removes the prefab root's own transform, so parts are placed relative to it wherever
            // the prefab sits.
            Matrix4x4 unparent = prefab.transform.worldToLocalMatrix;
            Vector3 lo = Vector3.one * float.MaxValue, hi = Vector3.one * float.MinValue;
            foreach (MeshRenderer source in sources)
            {
                Mesh mesh = source.GetComponent<MeshFilter>().sharedMesh;
                // Maps mesh-local points into the turned root frame; its fourth column is the
                // part's position.
                Matrix4x4 shape = Matrix4x4.Rotate(turn) * unparent * source.transform.localToWorldMatrix;
                GameObject part = Part(root.transform, source.name, mesh, null);
                part.GetComponent<MeshRenderer>().sharedMaterials = source.sharedMaterials;
                part.transform.localPosition = (Vector3)shape.GetColumn(3);
                part.transform.localRotation = turn * Quaternion.Inverse(prefab.transform.rotation) * source.transform.rotation;
                // The source's world-space scale becomes the part's local scale under the group.
                part.transform.localScale = source.transform.lossyScale ;
                Grow(ref lo, ref hi, mesh.bounds, shape);
            }

            Vector3 extentOld = hi - lo;
            // Each axis is scaled on its own, so proportions are not kept; a roof 4 wide fitted
            // into 2.15 gets 0.5375 on x.
            Vector3 newscale = new Vector3(size.x / Safe(extentOld.x), size.y / Safe(extentOld.y), size.z / Safe(extentOld.z));
            root.transform.localScale = newscale;
            // The group is scaled to the size and moved so that its centre lands on 'center'.
            root.transform.localPosition = center - Vector3.Scale((lo + hi) / 2f, newscale);
            Jotunn.Logger.LogInfo($"Räucherhaus: {prefabName} ({sources.Count} Teile) von {extentOld} auf {size} gebracht");
            return root;
        }

        // Bounds of all the meshes below 'part', measured in the frame of 'root'.
        public static bool BoundsIn(Transform root, GameObject part, out Bounds bounds)
        {
            // Uses the same corner mapping as Measure, through Grow, but counts inactive children
            // and disabled renderers; a null part gives false.
            Vector3 min = Vector3.one * float.MaxValue, max = Vector3.one * float.MinValue;
            bool any = false;
            foreach (MeshFilter filter in part ? part.GetComponentsInChildren<MeshFilter>(true) : new MeshFilter[0])
            {
                if (!filter.sharedMesh || !filter.GetComponent<MeshRenderer>())
                {
                    continue;
                }
                Grow(ref min, ref max, filter.sharedMesh.bounds, root.worldToLocalMatrix * filter.transform.localToWorldMatrix);
                any = true;
            }
            bounds = any ? new Bounds((min + max) / 2f, max - min) : new Bounds(Vector3.zero, Vector3.zero);
            return any;
        }

        // Everything the piece draws, at its finest level of detail; without a usable LOD group, every
        // shown mesh of the prefab.
        private static List<MeshRenderer> Finest(string prefabName)
        {
            // A missing prefab gives an empty list.
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (!prefab)
            {
                return new List<MeshRenderer>();
            }
            // A renderer counts as shown when it is enabled, has a mesh, and every object from it
            // up to the prefab root, which is excluded, is itself active.
            Func<MeshRenderer, bool> shown = renderer =>
            {
                if (!renderer || !renderer.enabled)
                {
                    return false;
                }
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (!filter || !filter.sharedMesh)
                {
                    return false;
                }
                for (Transform t = renderer.transform; t && t != prefab.transform; t = t.parent)
                {
                    if (!t.gameObject.activeSelf)
                    {
                        return false;
                    }
                }
                return true;
            };
            LODGroup group = prefab.GetComponentInChildren<LODGroup>(true);
            LOD[] levels = group ? group.GetLODs() : null;
            // Takes the LOD 0 renderers of the first LOD group found. If none pass 'shown', every
            // renderer under the prefab, inactive ones included, is filtered by 'shown' instead.
            List<MeshRenderer> visible = levels != null && levels.Length > 0 && levels[0].renderers != null
                ? levels[0].renderers.OfType<MeshRenderer>().Where(shown).ToList()
                : new List<MeshRenderer>();
            return visible.Count > 0
                ? visible
                : prefab.GetComponentsInChildren<MeshRenderer>(true).Where(shown).ToList();
        }

        /// <summary>
        /// Widens min and max by the eight corners of bounds mapped through matrix, using the same
        /// corner bits as Measure.
        /// </summary>
        private static void Grow(ref Vector3 min, ref Vector3 max, Bounds bounds, Matrix4x4 matrix)
        {
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 point = bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                Vector3 mapped = matrix.MultiplyPoint3x4(point);
                min = Vector3.Min(min, mapped);
                max = Vector3.Max(max, mapped);
            }
        }

        // One tint per (material, colour), so every plank of a house shares one material.
        private static Material Tint(Material source, Color tint)
        {
            if (!source)
            {
                return null;
            }
            // The key is the source name plus the tint's RGB hex; alpha is not part of it.
            string key = source.name + "|" + ColorUtility.ToHtmlStringRGB(tint);
            Material made;
            // A cached material that has been destroyed fails Unity's bool test and is rebuilt.
            if (Tinted.TryGetValue(key, out made) && made)
            {
                return made;
            }
            made = new Material(source);
            made.name = source.name + "_km";
            if (made.HasProperty("_Color"))
            {
                // The colour is multiplied component by component only when the shader has _Color;
                // otherwise the copy keeps the source's look.
                made.color = source.color * tint;
            }
            Tinted[key] = made;
            return made;
        }

        private static float Safe(float value)
        {
            // Magnitudes below 0.0001 become 1, so a flat mesh axis returns the wanted size itself
            // as the scale: 0.05 over an extent of 0 gives 0.05.
            return Mathf.Abs(value) < 0.0001f ? 1f : value;
        }
    }
}

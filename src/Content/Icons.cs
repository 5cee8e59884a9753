using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Logger = Jotunn.Logger;

namespace Elvatec.Content
{
    /// <summary>Renders item icons through JVL and crops them to the object.</summary>
    internal static class Icons
    {
        /// <summary>What stays of a sprite once it has been cut down – small, but readable.</summary>
        public const int Size = 128;

        /// <summary>What JVL renders to – twice the 128 px kept.</summary>
        private const int RenderSize = 256;

        /// <summary>How much of the Size x Size square the object may take up once cut down – a little air so strokes do not stop at the edge.</summary>
        public const float Fill = 0.9f;

        /// <summary>Alpha at which a pixel counts as part of the object – AA edges have to add up, single specks must not.</summary>
        private const byte Visible = 13;

        /// <summary>No graphics device, as on a dedicated server.</summary>
        private static bool Headless => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

        public static void LogSummary()
        {
            Logger.LogInfo("Icons: " + rendered + " gerendert (" + renderedTwice + " davon ein zweites Mal aus der Nähe), "
                + Chosen.Count + " mit eigener Ansicht, " + Clock.ElapsedMilliseconds + " ms");
        }

        /// <summary>JVL's isometric view.</summary>
        public static Sprite Render(GameObject prefab) => Render(prefab, RenderManager.IsometricRotation);

        // ---------------------------------------------------------------- what to look at

        /// <summary>Measures the mesh and picks a view that fits its shape, so identical meshes do not end up with the same icon.</summary>
        public static Sprite RenderItem(GameObject prefab, string id, bool upright = false)
        {
            Quaternion rotation = RenderManager.IsometricRotation;
            try { rotation = PickView(prefab, id, upright); }
            catch (Exception ex) { Logger.LogWarning("Icon-Ansicht für " + id + ": " + ex.Message); }
            return Render(prefab, rotation);
        }

        // ---------------------------------------------------------------- the views

        /// <summary>Where a shape may look from – elevation above the ground, spin around it, roll in the lens. They keep a distance to each other, so each shape gets ten.</summary>
        private readonly struct View
        {
            public readonly float Pitch, Yaw, Roll;
            public View(float pitch, float yaw, float roll) { Pitch = pitch; Yaw = yaw; Roll = roll; }
        }

        private sealed class Shape
        {
            public string Name;
            public View[] Views;
            public float MinPitch, MaxPitch;
        }

        private static readonly Shape Flat = new Shape { Name = "flach", MinPitch = 40f, MaxPitch = 76f, Views = new[] { new View(55f, 25f, 0f), new View(70f, 115f, 16f), new View(42f, -35f, -22f), new View(62f, 200f, -34f), new View(48f, 70f, 28f), new View(75f, 0f, 0f), new View(40f, 160f, 12f), new View(58f, -80f, 34f), new View(45f, 250f, -12f), new View(66f, 40f, -26f) } };
        private static readonly Shape Low = new Shape { Name = "niedrig", MinPitch = 26f, MaxPitch = 54f, Views = new[] { new View(38f, 35f, 0f), new View(50f, 120f, 18f), new View(28f, -40f, -24f), new View(44f, 210f, -32f), new View(32f, 75f, 30f), new View(52f, 0f, -8f), new View(26f, 165f, 12f), new View(46f, -85f, 34f), new View(30f, 255f, -14f), new View(40f, 45f, -36f) } };
        private static readonly Shape Chunky = new Shape { Name = "rundlich", MinPitch = 12f, MaxPitch = 50f, Views = new[] { new View(25f, 50f, 24f), new View(46f, -30f, 0f), new View(14f, 130f, -18f), new View(38f, 20f, -34f), new View(30f, 220f, 4f), new View(48f, -70f, 28f), new View(18f, 100f, 36f), new View(34f, 170f, 14f), new View(42f, 0f, -16f), new View(20f, -110f, -30f) } };
        private static readonly Shape Upright = new Shape { Name = "aufrecht", MinPitch = 5f, MaxPitch = 32f, Views = new[] { new View(12f, 0f, 18f), new View(24f, 60f, -24f), new View(8f, 140f, 34f), new View(28f, -45f, -8f), new View(14f, 200f, -38f), new View(22f, 100f, 6f), new View(6f, -90f, -28f), new View(30f, 30f, 26f), new View(18f, 250f, 0f), new View(10f, -140f, 40f) } };

        /// <summary>Which views each shape+mesh combination already handed out – so the second of two identical drops looks different from the first.</summary>
        private static readonly Dictionary<string, List<int>> Taken = new Dictionary<string, List<int>>();

        /// <summary>Which view each item got, by id.</summary>
        public static readonly Dictionary<string, string> Chosen = new Dictionary<string, string>();

        private static Quaternion PickView(GameObject prefab, string id, bool upright)
        {
            Vector3 size;
            string mesh;
            if (!prefab || string.IsNullOrEmpty(id) || !Measure(prefab, out size, out mesh))
                return RenderManager.IsometricRotation;

            // Height over the larger ground side; the floor of 0.0001 keeps a mesh with no ground
            // extent from dividing by zero.
            float linear = size.y / Mathf.Max(size.x, size.z, 0.0001f);
            // Example: 0.2 x 0.05 x 0.2 gives 0.25, so Flat; 0.1 x 0.3 x 0.1 gives 3, so Upright.
            // The upright flag wins over the measure.
            Shape shape = upright || linear > 1.25f ? Upright
                : linear < 0.3f ? Flat
                : linear < 0.7f ? Low
                : Chunky;

            // Identical meshes with the same shape share one list, so their picks spread over the
            // ten views.
            string family = mesh + "|" + shape.Name;
            if (!Taken.TryGetValue(family, out List<int> taken)) Taken[family] = taken = new List<int>();

            // Each view is handed out once before any is used again; later rounds are turned further.
            int views = shape.Views.Length;
            int rounds = taken.Count / views;       // how often the whole set has been gone through already
            // The stable hash keeps an item's starting view the same from run to run; the uint
            // cast keeps a negative hash from giving a negative index.
            int start = (int)((uint)id.GetStableHashCode() % views);
            int pick = start;
            for (int offset = 0; offset < views; offset++)
            {
                int candidate = (start + offset) % views;
                // With ten views and 13 taken, rounds is 1 and a candidate is skipped once it has
                // been used twice.
                if (taken.Count(t => t == candidate) > rounds) continue;   // already used in this round
                pick = candidate;
                break;
            }
            taken.Add(pick);
            Chosen[id] = family + " #" + (pick + 1) + "/" + (rounds + 1);

            View view = shape.Views[pick];
            // Each completed round turns the yaw by a further 67°, so round two of view 3 is not a
            // copy of round one.
            float pitch = view.Pitch, yaw = view.Yaw + rounds * 67f, roll = view.Roll;
            if (rounds > 0)
            {
                // Odd rounds go 8° higher, even rounds 8° lower, both held in the shape's pitch
                // range.
                pitch = Mathf.Clamp(pitch + (rounds % 2 == 1 ? 8f : -8f), shape.MinPitch, shape.MaxPitch);
                roll = rounds % 2 == 1 ? -roll : roll * 0.5f;
            }
            yaw = AvoidEndOn(yaw, size);

            // Yaw first, then pitch, then roll in the lens, because Unity multiplies quaternions
            // right to left.
            return Quaternion.AngleAxis(roll, Vector3.forward) * Quaternion.AngleAxis(pitch, Vector3.right) * Quaternion.AngleAxis(yaw, Vector3.up);
        }

        /// <summary>Seen from its end a long mesh is a dot – so the long side is kept within 55° of facing the lens.</summary>
        private static float AvoidEndOn(float yaw, Vector3 size)
        {
            // Sides within a factor of 1.5 of each other count as not long; their yaw is left
            // alone.
            if (Mathf.Max(size.x, size.z) < Mathf.Min(size.x, size.z) * 1.5f) return yaw;
            float atAngle = size.x >= size.z ? 0f : 90f;                    // 0 lays the long side along x
            float reversed = Mathf.Repeat(yaw, 360f) >= 180f ? 180f : 0f;   // front or back, by the yaw's half
            // The yaw's place in its half-turn maps to -55° to +55°: 0° gives -55, 90° gives 0,
            // 179° gives about +55.
            return atAngle + reversed + (Mathf.Repeat(yaw, 180f) / 180f * 110f - 55f);
        }

        private static bool Measure(GameObject prefab, out Vector3 size, out string biggestMesh)
        {
            Transform root = prefab.transform;
            Matrix4x4 toRoot = root.worldToLocalMatrix;
            Bounds bounds = default;
            bool found = false;
            float biggest = -1f;
            biggestMesh = null;

            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Particles, disabled renderers and inactive children would add bounds that the
                // render does not show.
                if (renderer is ParticleSystemRenderer || !renderer.enabled || !ActiveBelow(renderer.transform, root)) continue;
                Mesh mesh = renderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh
                    : renderer.GetComponent<MeshFilter>() is MeshFilter filter && filter ? filter.sharedMesh : null;
                if (!mesh) continue;
                // All eight corners go through the child-to-root matrix, so rotated or scaled
                // children are measured in the prefab's own axes.
                Matrix4x4 m = toRoot * renderer.transform.localToWorldMatrix;
                Bounds local = mesh.bounds;
                Bounds corners = default;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    if (i == 0) corners = new Bounds(corner, Vector3.zero);
                    else corners.Encapsulate(corner);
                }
                if (found) bounds.Encapsulate(corners); else { bounds = corners; found = true; }
                // The biggest mesh is named with its vertex count, so two meshes with one name but
                // different geometry do not share a family.
                if (corners.size.magnitude > biggest) { biggest = corners.size.magnitude; biggestMesh = mesh.name + ":" + mesh.vertexCount; }
            }

            size = bounds.size;
            return found;
        }

        /// <summary>Only renderers whose objects are active up to the prefab's root count.</summary>
        private static bool ActiveBelow(Transform transform, Transform root)
        {
            for (Transform t = transform; t && t != root; t = t.parent)
                if (!t.gameObject.activeSelf) return false;
            return true;
        }

        // ---------------------------------------------------------------- the render

        private static readonly Stopwatch Clock = new Stopwatch();
        private static int rendered, renderedTwice;

        /// <summary>Renders at RenderSize, once more from another distance if the object is small or cut off, and crops the result to Size. Without a graphics device JVL renders directly.</summary>
        private static Sprite Render(GameObject prefab, Quaternion rotation)
        {
            if (!prefab) return null;
            // Without a graphics device no pixels can be read back for cropping, so JVL's sprite
            // is returned as it is.
            if (Headless) return RenderManager.Instance.Render(prefab, rotation);

            Clock.Start();
            Sprite first = Raw(prefab, rotation, 1f);
            if (!first) { Clock.Stop(); return null; }
            rendered++;

            try
            {
                RectInt box; float reach; bool touches;
                if (!Frame(first, out box, out reach, out touches)) return first;

                // Small in the frame or cut off at its edge: render once more, closer or further away.
                if (touches || reach < 0.6f)
                {
                    renderedTwice++;
                    // A cut-off object is rendered 1.7 times as far away; a small one is brought
                    // closer so it reaches about 0.82. Example: reach 0.41 gives a multiplier of
                    // 0.5. The 0.05 floor keeps a tiny object from putting the camera inside it.
                    Sprite close = Raw(prefab, rotation, touches ? 1.7f : Mathf.Max(0.05f, reach / 0.82f));
                    RectInt closeBox; float closeReach; bool closeTouches;
                    // The bitwise | means that after a cut-off first render the second one is
                    // taken even if it still touches the edge, as long as Frame finds something.
                    if (close && Frame(close, out closeBox, out closeReach, out closeTouches) && !closeTouches | touches)
                    {
                        Discard(first);                              // the first render is no longer needed once the second one works
                        first = close;
                        box = closeBox;
                    }
                    else Discard(close);
                }

                Sprite cropped = Crop(first, box, prefab.name);
                // The uncropped render is freed here; on an exception it is returned instead,
                // uncropped.
                Discard(first);
                return cropped;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Icon von " + prefab.name + " nicht zugeschnitten: " + ex.Message);
                return first;
            }
            finally { Clock.Stop(); }
        }

        private static Sprite Raw(GameObject prefab, Quaternion rotation, float distance)
        {
            var request = new RenderManager.RenderRequest(prefab) { Rotation = rotation, Width = RenderSize, Height = RenderSize, DistanceMultiplier = distance };
            return RenderManager.Instance.Render(request);
        }

        private static void Discard(Sprite sprite)
        {
            if (!sprite) return;
            Texture2D texture = sprite.texture;
            UnityEngine.Object.DestroyImmediate(sprite);
            // Each JVL sprite has its own texture, so it is destroyed along with the sprite.
            if (texture) UnityEngine.Object.DestroyImmediate(texture);
        }

        /// <summary>The object's bounding box in the picture (origin at the bottom left, as Unity keeps them) and how far it reaches around the centre.</summary>
        private static bool Frame(Sprite sprite, out RectInt box, out float reach, out bool touches)
        {
            box = default;
            reach = 0f;
            touches = false;

            Texture2D texture = sprite.texture;
            // Frame needs readable pixels; otherwise false sends the uncropped sprite back.
            if (!texture || !texture.isReadable || texture.width < 8 || texture.height < 8) return false;

            int w = texture.width, h = texture.height;
            Color32[] px = texture.GetPixels32();

            int minX = w, minY = h, maxX = -1, maxY = -1;
            for (int y = 0; y < h; y++)
            {
                int row = y * w;
                for (int x = 0; x < w; x++)
                {
                    // Pixels below alpha 13 count as empty, so faint specks do not stretch the
                    // box.
                    if (px[row + x].a < Visible) continue;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }
            if (maxX < 0) return false;

            box = new RectInt(minX, minY, maxX - minX + 1, maxY - minY + 1);

            float cx = (w - 1) / 2f, cy = (h - 1) / 2f;
            // Reach is the farthest edge from the centre as a share of the half-width. Example: at
            // 256 px a box from 64 to 191 reaches about 0.5.
            reach = Mathf.Max(Mathf.Max(cx - minX, maxX - cx) / (w / 2f), Mathf.Max(cy - minY, maxY - cy) / (h / 2f));
            touches = minX == 0 || minY == 0 || maxX == w - 1 || maxY == h - 1;
            return true;
        }

        /// <summary>A square crop around the object's own centre, scaled to Size x Size.</summary>
        private static Sprite Crop(Sprite sprite, RectInt box, string name)
        {
            Texture2D texture = sprite.texture;
            int w = texture.width, h = texture.height;
            Color32[] px = texture.GetPixels32();

            // A 115 px box gives a side of about 128 at a fill of 0.9, so the object keeps a
            // margin.
            float side = Mathf.Max(box.width, box.height) / Fill;
            float left = box.x + box.width / 2f - side / 2f;       // exact fractions, kept as floats
            float bottom = box.y + box.height / 2f - side / 2f;
            float scale = side / Size;                             // source pixels per output pixel

            // Up to four by four samples per output pixel, averaged: the colour weighted by alpha, the alpha as coverage.
            int n = Mathf.Clamp(Mathf.CeilToInt(scale), 1, 4);

            Color32[] result = new Color32[Size * Size];
            for (int oy = 0; oy < Size; oy++)
                for (int ox = 0; ox < Size; ox++)
                {
                    float r = 0, g = 0, b = 0, alpha = 0;
                    for (int sy = 0; sy < n; sy++)
                    {
                        int yy = Mathf.FloorToInt(bottom + (oy + (sy + 0.5f) / n) * scale);
                        if (yy < 0 || yy >= h) continue;
                        for (int sx = 0; sx < n; sx++)
                        {
                            int xx = Mathf.FloorToInt(left + (ox + (sx + 0.5f) / n) * scale);
                            if (xx < 0 || xx >= w) continue;
                            Color32 p = px[yy * w + xx];
                            r += p.r * p.a; g += p.g * p.a; b += p.b * p.a;   // a mean of *coverage* weighted towards the object, and the colour of the object alone
                            alpha += p.a;
                        }
                    }
                    // Pixels with nothing under them stay fully transparent, which is the array's
                    // default.
                    if (alpha <= 0f) continue;
                    result[oy * Size + ox] = new Color32(
                        (byte)Mathf.Clamp(Mathf.RoundToInt(r / alpha), 0, 255),
                        (byte)Mathf.Clamp(Mathf.RoundToInt(g / alpha), 0, 255),
                        (byte)Mathf.Clamp(Mathf.RoundToInt(b / alpha), 0, 255),
                        (byte)Mathf.Clamp(Mathf.RoundToInt(alpha / (n * n)), 0, 255));
                }

            var texture2D = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "km_icon_" + name, wrapMode = TextureWrapMode.Clamp };
            texture2D.SetPixels32(result);
            // Apply with true makes the texture no longer readable, so the icon cannot be cropped
            // again.
            texture2D.Apply(false, true);

            Sprite cropped = Sprite.Create(texture2D, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f));
            cropped.name = "km_icon_" + name;
            return cropped;
        }
    }
}

/*
 * Builds the pingvin on the Hen: a flock spawn on low Deep North ground, fish as feed, no
 * breeding, emptied drops, a lower voice, and a FaunaAnimal component for its rule in Rules.
 * BuildCostume hides the hen's renderers and adds generated Ellipsoid meshes through Part, which
 * hangs each piece on a bone found by Bone and cancels the bone's scale. Three head holders are
 * wired into LevelEffects, so the star level picks the head. CostumeBones records which bone each
 * piece hangs on, for a warning when bones are not found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Elvatec.Content.Biomes;
using static Elvatec.Content.Biomes.Make;

namespace Elvatec.Content
{
    // =========================================================================
    // The penguin of the Deep North: a tameable flock bird that sheds down when fed.
    // It is built on the hen, whose own renderers are hidden under a costume of
    // ellipsoid parts; the head comes in three looks (adelie, auk, emperor), one per star.
    // =========================================================================
    internal static partial class Fauna
    {
        public const string Penguin      = "KM_Penguin";
        public const string PenguinDown  = "KM_PenguinDown";
        public const string PenguinBlubber = "KM_PenguinBlubber";
        /// <summary>
        /// Group shared by every pingvin.
        /// </summary>
        public const string PenguinGroup = "km_penguin";
        /// <summary>
        /// Prefix for the name of every costume object and head holder.
        /// </summary>
        public const string CostumeName  = "km_costume";

        /// <summary>
        /// Root scale, applied after the costume is built.
        /// </summary>
        public const float PenguinScale = 1.25f;
        /// <summary>
        /// Written to the Humanoid, replacing the hen's health.
        /// </summary>
        public const float PenguinHealth = 60f;
        /// <summary>
        /// Below 1, so every cloned pingvin sound plays lower.
        /// </summary>
        public const float PenguinPitch = 0.7f;

        /// <summary>
        /// Fish fed to the pingvin; Feed drops names that have no prefab.
        /// </summary>
        public static readonly string[] PenguinFeed = { "FishRaw", "Fish1", "Fish2", "Fish4_cave", "Fish10", "KM_Stockfish" };

        /// <summary>
        /// Costume colours. The body takes Back and Belly, the emperor head Back and Cheek, and
        /// each beak one of AdelieBeak, Beak or Back.
        /// </summary>
        private static readonly Color AdelieBeak = Make.Hex("3A2622");
        private static readonly Color Back = Make.Hex("1E1E26");
        private static readonly Color Belly = Make.Hex("EEEDE6");
        private static readonly Color Cheek = Make.Hex("F2B53A");
        private static readonly Color Beak = Make.Hex("E0782A");
        private static readonly Color Feet = Make.Hex("D9702E");
        private static readonly Color EyeWhite = Make.Hex("F4F4F4");
        private static readonly Color Pupil = Make.Hex("0A0A0A");

        /// <summary>
        /// Down and blubber items, both dropped on death: one or two down always, and blubber at 60
        /// %.
        /// </summary>
        public static readonly ContentSet PenguinSet = new ContentSet
        {
            Name = "Pingvin",
            Items = new[]
            {
                new ItemDef
                {
                    Id = PenguinDown, CloneFrom = "Feathers", Tint = Rgb(0.85f, 0.85f, 0.9f),
                    NameEn = "Pingvin down", Value = 30,
                    DescEn = "Soft grey down from a pingvin of the Deep North. Haldor pays well for it, and a tame, well-fed pingvin sheds some now and then."
                },
                new ItemDef
                {
                    Id = PenguinBlubber, CloneFrom = "SealBlubber", Tint = Rgb(1f, 0.95f, 0.85f),
                    NameEn = "Pingvin blubber",
                    DescEn = "A thick layer of fat that keeps a pingvin warm in the ice sea. Render it into blubber oil for a northern lantern in a clay oven."
                }
            },
            Drops = new[]
            {
                new DropDef { Creature = Penguin, Item = PenguinDown, Min = 1, Max = 2, Chance = 1f },
                new DropDef { Creature = Penguin, Item = PenguinBlubber, Chance = 0.6f }
            }
        };

        // which bone each costume part hangs on, for the log
        internal static readonly Dictionary<string, string> CostumeBones = new Dictionary<string, string>();

        /// <summary>
        /// Adds the pingvin strings and continues the chain into AddFrostTranslations.
        /// </summary>
        private static void AddPenguinTranslations(Dictionary<string, string> english)
        {
            english[ContentLoader.Token(Penguin)] = "Pingvin";
            english["km_fauna_penguin_hungry"] = "is too hungry to preen";
            english["km_fauna_penguin_full"] = "has shed enough down for now";
            AddFrostTranslations(english);
        }

        private static void AddPenguin()
        {
            // Flocks of three to five, at most six spawned.
            var spawn = Encounter(Penguin, Heightmap.Biome.DeepNorth, max: 6, interval: 600f, chance: 12f, distance: 64f);
            spawn.MinGroupSize = 3;
            spawn.MaxGroupSize = 5;
            // Altitude from -0.5 to 6 and a tilt under 15 keep spawns on low, flat ground near sea
            // level.
            spawn.MinAltitude = -0.5f;
            spawn.MaxAltitude = 6f;
            spawn.MaxTilt = 15f;
            var penguin = Clone(Penguin, "Hen", spawn);
            if (penguin == null) return;
            var prefab = penguin.Prefab;
            var humanoid = prefab.GetComponent<Humanoid>();
            if (humanoid)
            {
                humanoid.m_group = PenguinGroup;
                humanoid.m_defaultItems = Array.Empty<GameObject>();
                humanoid.m_health = PenguinHealth;
            }
            var ai = prefab.GetComponent<MonsterAI>();
            if (ai)
            {
                ai.m_fleeIfNotAlerted = false;
                ai.m_fleeIfLowHealth = 2f;
                // Unlike the tjäder, a hurt pingvin stops counting as recently hurt after 20 s.
                ai.m_fleeTimeSinceHurt = 20f;
                ai.m_attackPlayerObjects = false;
                ai.m_avoidWater = false;
                ai.m_consumeItems = Feed(new List<ItemDrop>(), PenguinFeed);
            }
            var tameable = prefab.GetComponent<Tameable>();
            // Forces the wild state, so pingvins have to be tamed.
            if (tameable) tameable.m_startsTamed = false;
            // the penguin does not breed
            var procreation = prefab.GetComponent<Procreation>();
            // Destroys the component on the prefab itself, so no clone of it can breed.
            if (procreation) UnityEngine.Object.DestroyImmediate(procreation);
            ClearDrops(prefab);
            // The costume is built before the root is scaled. Part reads root.lossyScale, so
            // pieces made now match an unscaled root and then grow with it to 1.25.
            BuildCostume(prefab);
            prefab.transform.localScale = Vector3.one * PenguinScale;
            LowerVoice(prefab);
            prefab.AddComponent<FaunaAnimal>();
            Add(penguin);
        }

        private static void BuildCostume(GameObject prefab)
        {
            // Cleared on every build, so it only describes the most recent costume.
            CostumeBones.Clear();
            var root = prefab.transform;
            // Switches off every hen renderer, inactive ones included, while particle renderers
            // keep working.
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true).Where(r => !(r is ParticleSystemRenderer)).ToList())
                renderer.enabled = false;
            var animator = prefab.GetComponentInChildren<Animator>(true);
            // With its renderers switched off, the Animator could be culled as invisible.
            // AlwaysAnimate keeps the bones moving, so the costume pieces follow them.
            if (animator) animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            // Candidate names are tried in order, and the body falls back to the root when no hip
            // bone is found.
            var hip = Bone(root, "hip", "pelvis", "spine");
            var wingL = Bone(root, "l.wing", "wing.l", "leftwing", "l_wing");
            var wingR = Bone(root, "r.wing", "wing.r", "rightwing", "r_wing");
            var footL = Bone(root, "l.foot", "foot.l", "leftfoot", "l_foot");
            var footR = Bone(root, "r.foot", "foot.r", "rightfoot", "r_foot");
            var body = hip ? hip : root;

            // The body is an ellipsoid whose triangles in front (z above 0.055) and below 0.2 go
            // to submesh 1, coloured Belly; all others use Back. A triangle centred at (0, 0,
            // 0.17) is belly, and one at (0, 0.25, 0.17) is back.
            var renderers = new List<Renderer>
            {
                // dark back, white belly at the front below the chest
                Part(root, body, "body", Ellipsoid(new Vector3(0.18f, 0.285f, 0.17f), 20, 14, c => c.z > 0.055f && c.y < 0.2f ? 1 : 0),
                    new Vector3(0f, 0.31f, 0f), Quaternion.identity, Back, Belly)
            };

            var variants = new List<GameObject>();
            // Each head look gets its own holder under the body, so a whole look is switched on or
            // off as one object.
            foreach (var kind in new[] { "adelie", "auk", "emperor" })
            {
                var holder = new GameObject(CostumeName + "_" + kind) { layer = body.gameObject.layer };
                holder.transform.SetParent(body, false);
                variants.Add(holder);
                var head = holder.transform;
                var emperor = kind == "emperor";
                // Only for the emperor do head triangles far to the side (|x| above 0.045), low
                // and not at the back take Cheek. For the other looks the slot is always 0, so the
                // head has one submesh and Part ignores the Cheek colour.
                var auk = kind == "auk";
                // the emperor's cheek patches are coloured
                renderers.Add(Part(root, head, kind + "_head",
                    Ellipsoid(new Vector3(0.09f, 0.085f, 0.09f), 16, 12, c => emperor && Mathf.Abs(c.x) > 0.045f && c.y < 0.01f && c.z > -0.03f ? 1 : 0),
                    new Vector3(0f, 0.665f, 0.04f), Quaternion.identity, Back, Cheek));
                // Beak size per look: the auk's is the largest and black, the emperor's is orange,
                // and the adelie's is small and dark.
                var beakSize = auk ? new Vector3(0.02f, 0.028f, 0.06f)
                    : emperor ? new Vector3(0.018f, 0.015f, 0.055f)
                    : new Vector3(0.016f, 0.014f, 0.042f);
                renderers.Add(Part(root, head, kind + "_beak", Ellipsoid(beakSize, 10, 6, c => 0),
                    new Vector3(0f, auk ? 0.655f : 0.65f, auk ? 0.155f : 0.15f), Quaternion.Euler(12f, 0f, 0f),
                    auk ? Back : emperor ? Beak : AdelieBeak));
                // Only the auk gets a white stripe across the beak and white spots beside the
                // eyes.
                if (auk)
                    renderers.Add(Part(root, head, "auk_stripe", Ellipsoid(new Vector3(0.021f, 0.005f, 0.026f), 8, 4, c => 0),
                        new Vector3(0f, 0.66f, 0.17f), Quaternion.Euler(12f, 0f, 0f), EyeWhite));
                // Each side mirrors X by -1 or 1, and names get _l or _r.
                foreach (var side in new[] { -1f, 1f })
                {
                    var prefix = kind + (side < 0f ? "_l" : "_r");
                    if (auk)
                        renderers.Add(Part(root, head, prefix + "_spot", Ellipsoid(new Vector3(0.012f, 0.024f, 0.03f), 8, 6, c => 0),
                            new Vector3(side * 0.07f, 0.69f, 0.085f), Quaternion.Euler(0f, side * 35f, 0f), EyeWhite));
                    // Adelie eyes have a radius of 0.022 against 0.014 for the other looks.
                    renderers.Add(Part(root, head, prefix + "_eye", Ellipsoid(Vector3.one * (kind == "adelie" ? 0.022f : 0.014f), 8, 6, c => 0),
                        new Vector3(side * 0.05f, 0.69f, 0.105f), Quaternion.identity, EyeWhite));
                    renderers.Add(Part(root, head, prefix + "_pupil", Ellipsoid(Vector3.one * 0.009f, 6, 4, c => 0),
                        new Vector3(side * 0.055f, 0.691f, 0.118f), Quaternion.identity, Pupil));
                }
            }
            // Only the adelie head starts active, and the other two wait for a star level to
            // switch them on.
            variants[1].SetActive(false);
            variants[2].SetActive(false);
            // one head per star level
            var levels = SetStars(prefab, new[] { Star(1.1f, 0f, 0f, 0f), Star(1.2f, 0f, 0f, 0f) }, false);
            levels.m_baseEnableObject = variants[0];
            levels.m_levelSetups[0].m_enableObject = variants[1];
            levels.m_levelSetups[1].m_enableObject = variants[2];

            foreach (var side in new[] { -1f, 1f })
            {
                // Flippers and feet hang on their bones when found, otherwise on the body. The
                // ellipsoid offset moves each mesh so its pivot sits at the top of the flipper,
                // 0.13 above its centre, or at the back of the foot, 0.05 behind its centre.
                var wing = side < 0f ? wingL : wingR;
                renderers.Add(Part(root, wing ? wing : body, side < 0f ? "flipper_l" : "flipper_r",
                    Ellipsoid(new Vector3(0.014f, 0.15f, 0.045f), 10, 8, c => 0, new Vector3(0f, -0.13f, 0f)),
                    new Vector3(side * 0.172f, 0.46f, 0f), Quaternion.Euler(-15f, 0f, side * 8f), Back));
                var foot = side < 0f ? footL : footR;
                renderers.Add(Part(root, foot ? foot : body, side < 0f ? "foot_l" : "foot_r",
                    Ellipsoid(new Vector3(0.045f, 0.014f, 0.065f), 10, 6, c => 0, new Vector3(0f, 0f, 0.05f)),
                    new Vector3(side * 0.084f, 0.015f, 0f), Quaternion.identity, Feet));
            }

            // The hen's LOD group gets a single LOD that holds only the costume renderers,
            // skipping destroyed entries. It culls below 2 % of screen height.
            var lod = prefab.GetComponentInChildren<LODGroup>(true);
            if (lod)
            {
                lod.SetLODs(new[] { new LOD(0.02f, renderers.Where(r => r).ToArray()) });
                lod.RecalculateBounds();
            }

            // Summary entries for the warning, where a dash marks a bone that was not found.
            CostumeBones["hip"] = hip ? hip.name : "-";
            CostumeBones["wings"] = wingL && wingR ? wingL.name + "/" + wingR.name : "-";
            CostumeBones["feet"] = footL && footR ? footL.name + "/" + footR.name : "-";
            // If any bone is not found, the warning lists the summary and every transform name
            // under the root, to compare against the candidate names.
            if (!hip || !wingL || !wingR || !footL || !footR)
                Jotunn.Logger.LogWarning("Pingvin: nicht alle Knochen gefunden – " +
                                         string.Join(", ", CostumeBones.Select(p => p.Key + "=" + p.Value)) +
                                         "; Knochen: " + string.Join(" ", root.GetComponentsInChildren<Transform>(true).Select(t => t.name)));
        }

        // first an exact name match, then a name containing one of the candidates
        private static Transform Bone(Transform root, params string[] names)
        {
            // Exact case-insensitive matches are tried for all candidates first, then substring
            // matches. For hip, pelvis, spine, an exact Pelvis beats a partial Hip_end. Returns
            // null when nothing matches.
            var all = root.GetComponentsInChildren<Transform>(true);
            foreach (var name in names)
            {
                var exact = all.FirstOrDefault(t => string.Equals(t.name, name, StringComparison.OrdinalIgnoreCase));
                if (exact) return exact;
            }
            foreach (var name in names)
            {
                var partial = all.FirstOrDefault(t => t.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
                if (partial) return partial;
            }
            return null;
        }

        // a mesh part placed in the root's space and parented to a bone, undoing the bone's scale
        private static Renderer Part(Transform root, Transform bone, string name, Mesh mesh, Vector3 position, Quaternion rotation, params Color[] colors)
        {
            // The piece is posed in world space from root-space coordinates, then parented to the
            // bone with its world pose kept.
            var part = new GameObject(CostumeName + "_" + name) { layer = bone.gameObject.layer };
            part.transform.SetPositionAndRotation(root.TransformPoint(position), root.rotation * rotation);
            part.transform.SetParent(bone, true);
            var boneScale = bone.lossyScale;
            var rootScale = root.lossyScale;
            // Local scale is root scale over bone scale on each axis, so the piece ends up scaled
            // like the root whatever the bone's scale. With a root at 1 and a bone at 0.01, the
            // local scale is 100.
            part.transform.localScale = new Vector3(rootScale.x / Safe(boneScale.x), rootScale.y / Safe(boneScale.y), rootScale.z / Safe(boneScale.z));
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer renderer = part.AddComponent<MeshRenderer>();
            // One material per submesh, and extra colours are ignored. This is how a one-submesh
            // head drops its Cheek colour.
            renderer.sharedMaterials = colors.Take(mesh.subMeshCount).Select(c => Models.MaterialFor(c)).ToArray();
            // Overwrites any earlier entry with the same piece name.
            CostumeBones[name] = bone.name;
            return renderer;
        }

        /// <summary>
        /// Treats a near-zero scale as 1, so Part never divides by it.
        /// </summary>
        private static float Safe(float value) => Mathf.Abs(value) < 0.0001f ? 1f : value;

        /// <summary>A UV sphere scaled to the given radii; slot picks submesh 0 or 1 for each triangle.</summary>
        internal static Mesh Ellipsoid(Vector3 radii, int segments, int rings, Func<Vector3, int> slot, Vector3 offset = default)
        {
            // Builds a (rings + 1) × (segments + 1) vertex grid, with the seam column duplicated
            // so UVs run from 0 to 1. Twenty segments and 14 rings give 315 vertices and 560
            // triangles. Theta runs from the top pole to the bottom.
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            for (var ring = 0; ring <= rings; ring++)
            {
                var theta = Mathf.PI * ring / rings;
                for (var segment = 0; segment <= segments; segment++)
                {
                    var phi = 2f * Mathf.PI * segment / segments;
                    var unit = new Vector3(Mathf.Sin(theta) * Mathf.Sin(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Cos(phi));
                    vertices.Add(Vector3.Scale(unit, radii) + offset);
                    // Dividing the unit direction by the radii gives the direction of the
                    // ellipsoid's surface normal, which is then normalised.
                    normals.Add(new Vector3(unit.x / radii.x, unit.y / radii.y, unit.z / radii.z).normalized);
                    uvs.Add(new Vector2((float)segment / segments, (float)ring / rings));
                }
            }
            var triangles = new[] { new List<int>(), new List<int>() };
            for (var ring = 0; ring < rings; ring++)
            {
                for (var segment = 0; segment < segments; segment++)
                {
                    var a = ring * (segments + 1) + segment;
                    var b = a + segments + 1;
                    // Each grid quad is split into two triangles with the same winding.
                    foreach (var triangle in new[] { new[] { a, b, a + 1 }, new[] { a + 1, b, b + 1 } })
                    {
                        // The slot sees the triangle centre with the offset removed, so its tests
                        // use the ellipsoid's own coordinates.
                        var centre = (vertices[triangle[0]] + vertices[triangle[1]] + vertices[triangle[2]]) / 3f - offset;
                        // Slot results outside 0–1 are clamped into range.
                        triangles[Mathf.Clamp(slot(centre), 0, 1)].AddRange(triangle);
                    }
                }
            }
            var mesh = new Mesh { name = "km_ellipsoid" };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            // A second submesh exists only if some triangle went to slot 1, so single-colour
            // pieces get one submesh.
            var submeshes = triangles[1].Count > 0 ? 2 : 1;
            mesh.subMeshCount = submeshes;
            for (var i = 0; i < submeshes; i++) mesh.SetTriangles(triangles[i], i);
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void LowerVoice(GameObject prefab) => Revoice(prefab, PenguinPitch, "_km_penguin");

        // clones every sound effect of the creature with its pitch scaled
        private static void Revoice(GameObject prefab, float pitch, string suffix)
        {
            // Gathers the hit, death, idle and alert effect lists. For each sound effect, it
            // reuses a registered clone named after the prefab plus the suffix, or else clones the
            // sound, multiplies its min and max pitch and registers it. It then points the effect
            // at the clone; pitch 0.7 turns 0.9–1.1 into 0.63–0.77. Effects without a ZSFX, or
            // whose clone fails, stay as they are.
            var character = prefab.GetComponent<Character>();
            var ai = prefab.GetComponent<BaseAI>();
            var lists = new List<EffectList>();
            if (character)
            {
                lists.Add(character.m_hitEffects);
                lists.Add(character.m_deathEffects);
            }
            if (ai)
            {
                lists.Add(ai.m_idleSound);
                lists.Add(ai.m_alertedEffects);
            }
            foreach (var list in lists.Where(l => l?.m_effectPrefabs != null))
            {
                foreach (var effect in list.m_effectPrefabs)
                {
                    var sound = effect != null && effect.m_prefab ? effect.m_prefab.GetComponent<ZSFX>() : null;
                    if (!sound) continue;
                    var name = effect.m_prefab.name + suffix;
                    // Reusing clones by name means a sound shared by several effects or creatures
                    // is cloned and pitched only once per suffix.
                    var clone = PrefabManager.Instance.GetPrefab(name);
                    if (!clone)
                    {
                        clone = PrefabManager.Instance.CreateClonedPrefab(name, effect.m_prefab);
                        var sfx = clone ? clone.GetComponent<ZSFX>() : null;
                        if (!sfx) continue;
                        sfx.m_minPitch *= pitch;
                        sfx.m_maxPitch *= pitch;
                        PrefabManager.Instance.AddPrefab(clone);
                    }
                    effect.m_prefab = clone;
                }
            }
        }
    }
}

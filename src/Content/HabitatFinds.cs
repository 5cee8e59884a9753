/*
 * Builds pickable prefabs for dungeon finds and a troll-cave larder, then places them while the
 * world generates. Register must run first: it clones one prefab per FindDef through MakeFind,
 * gives two of them new looks, and builds Larder last. PlaceInDungeon takes the first FindDef
 * whose themes overlap the dungeon's, gets a count from Wanted, and tries shuffled rooms with
 * PlaceInRoom. PlaceInRoom samples points and filters them with NearDoor, FindFloor and Visible.
 * PlaceLarder reads the cave's loot markers and spawns one or two parcels beside them. Both
 * placement paths do nothing in Client mode and spawn through Spawn.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using Elvatec.Content.Biomes;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Elvatec.Content
{
    // The interior's free gathering: finds are pickables cloned from the mod's own ones and
    // placed by the mod itself at generation.
    // Two shapes:
    //  - finds, one prefab per dungeon theme, spread over the dungeon's rooms.
    //  - the larder, one prefab only, placed next to the loot markers of troll caves.

    internal static class HabitatFinds
    {
        /// <summary>
        /// Serves as the cloned prefab's id and as the key that ContentLoader.Token turns into the
        /// larder's display name.
        /// </summary>
        public const string LarderId = "KM_Find_TrollLarder";

        // Pick points keep this far from the walls and from any doorway.
        private const float WallMargin = 1.2f;
        /// <summary>
        /// Compared as a squared horizontal distance in NearDoor, so height differences between a
        /// doorway and a point never count.
        /// </summary>
        private const float DoorClearance = 2.2f;

        // Cached layer mask (GetMask allocates otherwise).
        private static int water;

        /// <summary>
        /// FindFor returns the first entry whose themes overlap, so order decides which find a
        /// mixed-theme dungeon gets. Fields left unset keep the FindDef defaults: the chanterelles
        /// use 600 minutes respawn, one per 22 rooms, at most 3, and a 0.35 m floor tolerance.
        /// </summary>
        internal static readonly FindDef[] Finds =
        {
            new FindDef
            {
                Id = "KM_Find_FunnelChanterelles", From = "KM_Pickable_FunnelChanterelles",
                Themes = Room.Theme.ForestCrypt | Room.Theme.ForestCryptHildir,
            },
            new FindDef
            {
                Id = "KM_Find_Horseradish", From = "KM_Pickable_Horseradish",
                Themes = Room.Theme.SunkenCrypt, RoomsPerFind = 24, Max = 2,
            },
            new FindDef
            {
                Id = "KM_Find_IcelandMoss", From = "KM_Pickable_IcelandMoss",
                Themes = Room.Theme.Cave | Room.Theme.CaveHildir, RoomsPerFind = 12,
                FloorTolerance = 1.5f,
            },
            new FindDef
            {
                Id = "KM_Find_GlowMoss", From = "KM_Pickable_GlowMoss",
                Themes = Room.Theme.DvergerTown, RoomsPerFind = 20, FloorTolerance = 0.8f,
            },
        };

        /// <summary>
        /// Scratch list reused by every PlaceInDungeon call; it is cleared before and after each
        /// use.
        /// </summary>
        private static readonly List<Room> Shuffled = new List<Room>();

        /// <summary>
        /// Stays null when MakeLarder fails, and PlaceLarder then places nothing.
        /// </summary>
        internal static GameObject Larder { get; private set; }

        /// <summary>
        /// The Finds loop must come before the Prefab lookups below, because those read def.Prefab.
        /// Each later step checks its prefab, so a failed clone skips its own reshaping and leaves
        /// the other finds unaffected.
        /// </summary>
        public static void Register()
        {
            foreach (FindDef def in Finds)
                def.Prefab = MakeFind(def.Id, def.From, def.RespawnMinutes);

            // Unity's implicit bool on GameObject is false for null here, which covers a find
            // whose clone failed.
            GameObject horseradish = Prefab("KM_Find_Horseradish");
            if (horseradish)
                Remodel(horseradish, (Make.Model("herb_plant", 1.1f, new[] { ("leaf", "C9CF9A"), ("stem", "E6DFC2") }),
                    Vector3.zero, 37f));

            // The point light is added as a child of the visual root, so it sits on the same
            // transform as the model.
            GameObject glow = Prefab("KM_Find_GlowMoss");
            if (glow)
            {
                GameObject light = new GameObject("glow");
                light.transform.SetParent(Visual(glow), false);
                light.transform.localPosition = Vector3.up * 0.25f;
                UnityEngine.Light source = light.AddComponent<UnityEngine.Light>();
                source.type = UnityEngine.LightType.Point;
                source.color = Make.Hex("6FD0C0");
                source.range = 3f;
                source.intensity = 1.2f;
                // Three metres of range with no shadows keeps the glow a local effect.
                source.shadows = UnityEngine.LightShadows.None;
            }

            Larder = MakeLarder();
        }

        /// <summary>
        /// Linear search by id; returns null both for an unknown id and for a find whose clone
        /// failed.
        /// </summary>
        private static GameObject Prefab(string id)
        {
            foreach (FindDef def in Finds)
                if (def.Id == id) return def.Prefab;
            return null;
        }

        /// <summary>
        /// Returns null when the clone or its Pickable is missing. In that case AddPrefab is never
        /// called, so nothing half-built is registered.
        /// </summary>
        private static GameObject MakeFind(string id, string from, float respawnMinutes)
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(id, from);
            Pickable pickable = prefab ? prefab.GetComponent<Pickable>() : null;
            if (!pickable)
            {
                Logger.LogError($"{id}: Vorlage '{from}' fehlt");
                return null;
            }

            // Finds stay where they are placed: no falling, no habitat settling.
            Strip(prefab.GetComponent<StaticPhysics>());
            Strip(prefab.GetComponent<HabitatSnap>());

            // The respawn time comes from the caller: FindDef.RespawnMinutes for finds, 900 for
            // the larder.
            pickable.m_respawnTimeMinutes = respawnMinutes;
            PrefabManager.Instance.AddPrefab(prefab);
            return prefab;
        }

        // Troll caves are fixed locations, so one prefab covers all of them.
        private static GameObject MakeLarder()
        {
            // Starts from the cep pickable and then swaps its model, its drop and its name. Both
            // the clone and KM_BearFat must exist, or nothing is built.
            GameObject prefab = MakeFind(LarderId, "KM_Pickable_Cep", 900f);
            GameObject fat = PrefabManager.Instance.GetPrefab("KM_BearFat");
            if (!prefab || !fat)
            {
                Logger.LogError($"{LarderId}: Vorlage oder KM_BearFat fehlt");
                return null;
            }

            // Three parts at small offsets and different yaws form one pile: two fat chunks and a
            // marrow bone.
            Remodel(prefab,
                (Make.Model("fat_chunk", 1.7f, new[] { ("fat", "F0DFB0") }), new Vector3(-0.09f, 0f, 0.02f), 20f),
                (Make.Model("fat_chunk", 1.3f, new[] { ("fat", "E8D6A6") }), new Vector3(0.1f, 0f, -0.07f), 115f),
                (Make.Model("marrow_bone", 1.6f, new[] { ("bone", "E6DCC8"), ("marrow", "C98A5A") }),
                    new Vector3(0.03f, 0f, 0.15f), 65f));

            // MakeFind already confirmed this component, so it is not null here.
            Pickable pickable = prefab.GetComponent<Pickable>();
            pickable.m_itemPrefab = fat;
            pickable.m_amount = 2;
            // The display name is a localization token: a dollar sign followed by the token for
            // LarderId.
            pickable.m_overrideName = "$" + ContentLoader.Token(LarderId);
            // Picking the larder trains no skill, and m_harvestable is false.
            pickable.m_pickRaiseSkill = Skills.SkillType.None;
            pickable.m_harvestable = false;

            // Always some bone fragments alongside.
            GameObject bones = PrefabManager.Instance.GetPrefab("BoneFragments");
            if (bones)
            {
                // One roll at full chance with a single entry, so every pick also yields one or
                // two bone fragments.
                pickable.m_extraDrops = new DropTable { m_dropMin = 1, m_dropMax = 1, m_dropChance = 1f };
                pickable.m_extraDrops.m_drops.Add(new DropTable.DropData
                {
                    m_item = bones, m_stackMin = 1, m_stackMax = 2, m_weight = 1f,
                });
            }

            // Keep the pick colliders at least 0.25 m wide in world space.
            foreach (SphereCollider collider in prefab.GetComponentsInChildren<SphereCollider>(true))
                collider.radius = Mathf.Max(collider.radius, 0.25f / Mathf.Max(0.01f, collider.transform.lossyScale.x));

            // LarderSpot sets the parcel at marker height. This component later moves it once onto
            // the floor it finds below.
            prefab.AddComponent<HabitatFloorSnap>();
            return prefab;
        }

        // Pickables with a hide-when-picked child carry their visuals on that child.
        private static Transform Visual(GameObject prefab)
        {
            // Falls back to the prefab root when there is no Pickable or no hide-when-picked
            // child.
            Pickable pickable = prefab.GetComponent<Pickable>();
            return pickable && pickable.m_hideWhenPicked ? pickable.m_hideWhenPicked.transform : prefab.transform;
        }

        // Replaces the mod's own model with a composition.
        private static void Remodel(GameObject prefab, params (ModelRef model, Vector3 position, float yaw)[] parts)
        {
            // The root is resolved before anything is destroyed, so new parts attach to the same
            // transform that held the old model.
            Transform root = Visual(prefab);
            // DestroyImmediate takes the old km_model objects out at once, rather than at frame
            // end.
            foreach (MeshFilter clone in prefab.GetComponentsInChildren<MeshFilter>(true))
                if (clone.gameObject.name == "km_model") UnityEngine.Object.DestroyImmediate(clone.gameObject);
            // Each part is rotated only around the vertical axis by its yaw.
            foreach ((ModelRef model, Vector3 position, float yaw) in parts)
                Models.Attach(root, model, position, Quaternion.Euler(0f, yaw, 0f), 1f, true);
        }

        private static void Strip(Component component)
        {
            // A null or already-destroyed component is skipped, so prefabs without StaticPhysics
            // or HabitatSnap pass through.
            if (component) UnityEngine.Object.DestroyImmediate(component);
        }

        internal static FindDef FindFor(Room.Theme themes)
        {
            // Themes are bit flags, so any shared bit is a match.
            foreach (FindDef def in Finds)
                if ((def.Themes & themes) != 0) return def;
            return null;
        }

        // Scarcity is the point: about one per RoomsPerFind rooms, rounded at random, at most Max.
        internal static int Wanted(FindDef def, int rooms)
        {
            // Example: 30 rooms with RoomsPerFind 24 gives 1.25 plus a random value in [0,1]. That
            // floors to 2 when the random value is at least 0.75 and to 1 otherwise, then is
            // clamped to Max. A RoomsPerFind below 1 is treated as 1.
            return Mathf.Clamp(Mathf.FloorToInt(rooms / Mathf.Max(1f, def.RoomsPerFind) + UnityEngine.Random.value),
                0, def.Max);
        }

        // Only a dungeon generated right now has rooms to spread the finds over.
        internal static int PlaceInDungeon(Room.Theme themes, List<Room> rooms, ZoneSystem.SpawnMode mode)
        {
            FindDef def = FindFor(themes);
            // A missing def, failed prefab, null room list or Client mode all place nothing and
            // return 0.
            if (def == null || !def.Prefab || rooms == null || mode == ZoneSystem.SpawnMode.Client) return 0;
            int want = Wanted(def, rooms.Count);
            if (want <= 0) return 0;

            Shuffled.Clear();
            // Entrance and divider rooms are never used, and null entries in the list are skipped.
            foreach (Room room in rooms)
                if (room && !room.m_entrance && !room.m_divider) Shuffled.Add(room);
            // Fisher–Yates shuffle, so every eligible room is equally likely to be tried first.
            for (int i = Shuffled.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                (Shuffled[i], Shuffled[j]) = (Shuffled[j], Shuffled[i]);
            }

            int placed = 0;
            Physics.SyncTransforms(); // rooms teleport before colliders follow
            // Rooms where PlaceInRoom fails are passed over. The result can be lower than want if
            // too few rooms yield a spot.
            foreach (Room room in Shuffled)
            {
                if (placed >= want) break;
                if (PlaceInRoom(room, def, mode)) placed++;
            }
            Shuffled.Clear();
            return placed;
        }

        internal static GameObject PlaceInRoom(Room room, FindDef def, ZoneSystem.SpawnMode mode)
        {
            // These are half-extents minus the wall margin. A room narrower than 3 m on either
            // axis gives a value below 0.3 and is skipped.
            float x = room.m_size.x * 0.5f - WallMargin;
            float z = room.m_size.z * 0.5f - WallMargin;
            if (!def.Prefab || x < 0.3f || z < 0.3f) return null;

            RoomConnection[] connections = room.GetConnections();
            bool backfaces = Physics.queriesHitBackfaces;
            // Rays that start inside mesh colliders can hit back faces while this is on. The
            // finally block restores the global setting even if a query throws.
            Physics.queriesHitBackfaces = true;
            try
            {
                // Eight random columns at most; each rejected column simply moves on to the next
                // attempt.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    // The point is drawn in room-local space, so it follows the room's rotation.
                    // Only its x and z matter downstream.
                    Vector3 column = room.transform.TransformPoint(
                        new Vector3(UnityEngine.Random.Range(-x, x), 0f, UnityEngine.Random.Range(-z, z)));
                    if (NearDoor(connections, column)) continue;
                    if (!FindFloor(room, connections, column, def.FloorTolerance, out Vector3 floor)) continue;
                    if (!Visible(connections, floor)) continue;
                    return Spawn(def.Prefab, floor, mode);
                }
            }
            finally
            {
                Physics.queriesHitBackfaces = backfaces;
            }
            return null;
        }

        private static bool NearDoor(RoomConnection[] connections, Vector3 point)
        {
            foreach (RoomConnection connection in connections)
            {
                Vector3 flat = connection.transform.position - point;
                flat.y = 0f;
                if (flat.sqrMagnitude < DoorClearance * DoorClearance) return true;
            }
            return false;
        }

        // Down from just above each level the room's doorways use; the first level with a clear
        // floor that is dry and has headroom wins.
        private static readonly List<float> Levels = new List<float>();

        /// <summary>
        /// Returns the first accepted hit; floor stays at default when every level fails.
        /// </summary>
        private static bool FindFloor(Room room, RoomConnection[] connections, Vector3 column,
            float tolerance, out Vector3 floor)
        {
            floor = default;
            int mask = ZoneSystem.instance.m_solidRayMask;

            // The rooms' own levels, taken from the doorways; without any, the room's bottom.
            Levels.Clear();
            foreach (RoomConnection connection in connections)
            {
                float level = connection.transform.position.y;
                // Water doorways give no level. Levels within 0.5 m of one already listed are
                // merged into it, keeping the first.
                if (connection.m_type != "water" && !Levels.Exists(known => Mathf.Abs(known - level) < 0.5f))
                    Levels.Add(level);
            }
            // Without usable doorways, the bottom face of the room's bounds is the only level
            // tried.
            if (Levels.Count == 0) Levels.Add(room.transform.position.y - room.m_size.y * 0.5f);

            foreach (float level in Levels)
            {
                // With tolerance 0.35, the ray starts 1.55 m above the level and runs 1.95 m,
                // ending 0.4 m below it. A hit is then accepted only if its normal y is at least
                // 0.85, it lies within 0.4 m of the level, IsFloor accepts the collider, it is
                // dry, and nothing solid sits within 1.2 m above.
                Vector3 top = new Vector3(column.x, level + tolerance + WallMargin, column.z);
                if (!Physics.Raycast(top, Vector3.down, out RaycastHit hit,
                        tolerance * 2f + 1.25f, mask, QueryTriggerInteraction.Ignore)
                    || hit.normal.y < 0.85f
                    || Mathf.Abs(hit.point.y - level) > tolerance + 0.05f
                    || !IsFloor(room, hit.collider)
                    || Underwater(hit.point)
                    || Physics.Raycast(hit.point + Vector3.up * 0.1f, Vector3.up, WallMargin, mask,
                        QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                floor = hit.point;
                return true;
            }
            return false;
        }

        private static bool Underwater(Vector3 point)
        {
            // The layer mask is looked up once and cached. 0 marks it as not fetched yet.
            if (water == 0) water = LayerMask.GetMask("WaterVolume");
            // Water volumes are queried with QueryTriggerInteraction.Collide so trigger colliders
            // count. The upward ray also catches water whose surface lies within 3 m overhead.
            return Physics.CheckSphere(point + Vector3.up * 0.2f, 0.05f, water, QueryTriggerInteraction.Collide)
                || Physics.Raycast(point + Vector3.up * 0.1f, Vector3.up, 3f, water,
                    QueryTriggerInteraction.Collide);
        }

        // The room's own geometry, or a building piece that is no container, door or pickable.
        private static bool IsFloor(Room room, Collider collider)
        {
            // Any collider under the room's own transform counts as floor without further checks.
            if (collider.transform.IsChildOf(room.transform)) return true;
            ZNetView view = collider.GetComponentInParent<ZNetView>();
            // Outside the room's hierarchy, only networked objects with WearNTear qualify, so
            // finds do not end up on chests, doors or other pickables.
            return view && view.GetComponent<WearNTear>() && !view.GetComponent<Container>()
                && !view.GetComponent<Door>() && !view.GetComponent<Pickable>();
        }

        /// <summary>
        /// A point counts as visible when a clear line exists to at least one doorway. A room with
        /// no connections accepts every point.
        /// </summary>
        private static bool Visible(RoomConnection[] connections, Vector3 floor)
        {
            if (connections.Length == 0) return true;
            int mask = ZoneSystem.instance.m_solidRayMask;
            Vector3 from = floor + Vector3.up * 0.6f;
            foreach (RoomConnection connection in connections)
            {
                // The target is 0.8 m above the doorway, moved 0.7 m back toward the find, so the
                // doorway's own frame does not block the line.
                Vector3 to = Vector3.MoveTowards(connection.transform.position + Vector3.up * 0.8f, from, 0.7f);
                if (!Physics.Linecast(from, to, mask, QueryTriggerInteraction.Ignore)) return true;
            }
            return false;
        }

        /// <summary>
        /// The previous m_ghostInit is restored in finally, so a failing Instantiate cannot leave
        /// the global flag changed.
        /// </summary>
        private static GameObject Spawn(GameObject prefab, Vector3 position, ZoneSystem.SpawnMode mode)
        {
            bool ghost = mode == ZoneSystem.SpawnMode.Ghost;
            bool previous = ZNetView.m_ghostInit;
            ZNetView.m_ghostInit = ghost;
            try
            {
                GameObject instance = UnityEngine.Object.Instantiate(prefab, position,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                // Ghost pass: only the ZDO is wanted, the instance goes again.
                if (ghost) UnityEngine.Object.Destroy(instance);
                return instance;
            }
            finally
            {
                ZNetView.m_ghostInit = previous;
            }
        }

        // ---- Troll cave ---------------------------------------------------------

        internal static bool IsTrollCave(ZoneSystem.ZoneLocation location)
        {
            string name = location.m_prefabName;
            // When m_prefabName is empty, the asset reference's name is used instead. A name that
            // is still null means not a troll cave.
            if (string.IsNullOrEmpty(name) && location.m_prefab.IsValid) name = location.m_prefab.Name;
            return name != null && name.StartsWith("TrollCave", StringComparison.Ordinal);
        }

        // Where the troll keeps its stock: the cave's own loot markers, read from the location's
        // asset. Containers are preferred, pickables otherwise; the center is the mean of all
        // markers on the level of the first one.
        internal static List<Vector3> LarderMarkers(ZoneSystem.ZoneLocation location, Vector3 pos,
            Quaternion rot, out Vector3 center)
        {
            List<Vector3> containers = new List<Vector3>();
            List<Vector3> pickables = new List<Vector3>();
            center = pos;
            // An invalid asset reference returns an empty list, and center stays at pos.
            if (!location.m_prefab.IsValid) return containers;

            // Every Load is matched by the Release in finally, including on the early return for a
            // missing asset.
            location.m_prefab.Load();
            try
            {
                GameObject asset = location.m_prefab.Asset;
                if (!asset) return containers;
                foreach (ZNetView marker in Utils.GetEnabledComponentsInChildren<ZNetView>(asset))
                {
                    // Each marker's offset from the asset root is rotated by rot and added to pos,
                    // giving its position in this placed location.
                    Vector3 world = pos + rot * asset.transform.InverseTransformPoint(marker.transform.position);
                    if (marker.GetComponent<Container>())
                        containers.Add(world);
                    else if (marker.GetComponent<Pickable>() || marker.GetComponent<PickableItem>())
                        pickables.Add(world);
                }
            }
            finally
            {
                location.m_prefab.Release();
            }

            List<Vector3> stock = containers.Count > 0 ? containers : pickables;
            // With no markers at all, the empty list goes back and center remains pos.
            if (stock.Count == 0) return stock;

            center = Vector3.zero;
            int n = 0;
            // The center averages both groups, not only the chosen one.
            foreach (List<Vector3> group in new[] { containers, pickables })
                foreach (Vector3 marker in group)
                    if (Mathf.Abs(marker.y - stock[0].y) < 30f) // upper caves are deeply recessed: own level
                    {
                        center += marker;
                        n++;
                    }
            // stock[0] always passes its own height test, so n is at least 1 here and the division
            // is safe.
            center /= n;
            return stock;
        }

        // The stock lies next to one of the markers, turned towards the center.
        internal static int PlaceLarder(ZoneSystem.ZoneLocation location, Vector3 pos,
            Quaternion rot, ZoneSystem.SpawnMode mode)
        {
            if (!Larder || mode == ZoneSystem.SpawnMode.Client) return 0;
            // Most caves hold one parcel; a second parcel is the rarer case.
            int parcels = (UnityEngine.Random.value < 0.75f ? 1 : 0)
                + (UnityEngine.Random.value < 0.3f ? 1 : 0);
            // The chances work out to no parcel 17.5%, one parcel 60%, and two parcels 22.5%.
            if (parcels == 0) return 0;

            Vector3 center;
            List<Vector3> markers = LarderMarkers(location, pos, rot, out center);
            if (markers.Count == 0) return 0;

            // Parcels go on consecutive markers from a random start, wrapping around. With one
            // marker, both parcels share it and the second is turned 70 degrees further.
            int first = UnityEngine.Random.Range(0, markers.Count);
            for (int i = 0; i < parcels; i++)
                Spawn(Larder, LarderSpot(markers[(first + i) % markers.Count], center, i * 70f), mode);
            // Returns the number of parcels requested, which counts ghost-mode spawns too.
            return parcels;
        }

        /// <summary>
        /// Gives a spot 1 to 1.4 m from the marker, roughly toward the center with up to 35 degrees
        /// of random turn plus the given offset. The spot keeps the marker's height.
        /// </summary>
        internal static Vector3 LarderSpot(Vector3 marker, Vector3 center, float turn)
        {
            Vector3 away = center - marker;
            away.y = 0f;
            // A center closer than 0.5 m horizontally gives no usable direction, so a random
            // heading is used instead.
            Vector3 direction = away.sqrMagnitude > 0.25f ? away.normalized
                : Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            Vector3 spot = marker + Quaternion.Euler(0f, turn + UnityEngine.Random.Range(-35f, 35f), 0f)
                * direction * UnityEngine.Random.Range(1f, 1.4f);
            spot.y = marker.y;
            return spot;
        }

        /// <summary>
        /// Registered definitions and their placement rules; the numeric defaults apply to any find
        /// that does not set its own.
        /// </summary>
        internal sealed class FindDef
        {
            public string Id;
            public string From;
            public Room.Theme Themes;
            /// <summary>
            /// Filled in by Register; null when cloning failed, which turns off every placement for
            /// that find.
            /// </summary>
            public GameObject Prefab;
            public float RespawnMinutes = 600f;
            /// <summary>
            /// Average number of rooms per find, used by Wanted.
            /// </summary>
            public float RoomsPerFind = 22f;
            public int Max = 3;
            /// <summary>
            /// Allowed vertical distance in metres between a doorway's level and the floor hit in
            /// FindFloor.
            /// </summary>
            public float FloorTolerance = 0.35f;
        }
    }
}

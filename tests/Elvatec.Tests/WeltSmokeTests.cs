using System.Linq;
using Elvatec.Content;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Elvatec.Tests
{
    /// <summary>
    /// The smokehouse as the world test plays it: a station that the game catches up in one long step after the player
    /// was away.
    /// </summary>
    public class WeltSmokeTests
    {
        private static Player Me => Player.m_localPlayer;

        /// <summary>Moves the local player to an empty spot of the test's own (back afterwards).</summary>
        private static Vector3 Spot(RulesStage stage, float x)
        {
            Vector3 before = Me.transform.position;
            stage.Later(() => Me.transform.position = before);
            var spot = new Vector3(x, before.y, 9000f);
            Me.transform.position = spot;
            return spot;
        }

        /// <summary>An instance of a prefab the game knows (ZNetScene), destroyed when the stage ends.</summary>
        private static GameObject Place(RulesStage stage, string prefab, Vector3 at)
        {
            GameObject template = ZNetScene.instance.GetPrefab(prefab);
            Assert.True(template, prefab + " is not in ZNetScene");
            GameObject go = Object.Instantiate(template, at, Quaternion.identity);
            stage.Later(() => { if (go) Object.DestroyImmediate(go); });
            return go;
        }

        private static ItemDrop GameItem(string id)
        {
            ItemDrop drop = ObjectDB.instance.GetItemPrefab(id)?.GetComponent<ItemDrop>();
            Assert.True(drop, id + " is not in ObjectDB");
            return drop;
        }

        /// <summary>Gives the player exactly this many of the item for the test; what they had comes back after.</summary>
        private static void Give(RulesStage stage, string id, int amount)
        {
            Inventory inventory = Me.GetInventory();
            ItemDrop drop = GameItem(id);
            string name = drop.m_itemData.m_shared.m_name;
            int had = inventory.CountItems(name);
            inventory.RemoveItem(name, had);
            stage.Later(() =>
            {
                inventory.RemoveItem(name, inventory.CountItems(name));
                if (had > 0) inventory.AddItem(drop.gameObject, had);
            });
            inventory.AddItem(drop.gameObject, amount);
        }

        /// <summary>The player's stack of the item.</summary>
        private static ItemDrop.ItemData Held(string id)
        {
            string name = GameItem(id).m_itemData.m_shared.m_name;
            return Me.GetInventory().GetAllItems().First(i => i.m_shared.m_name == name);
        }

        /// <summary>The player turns to look at the object (at the near side of its body) and a frame passes, so it
        /// aims at it; it looks back again when the stage ends.</summary>
        private static void LookAt(RulesStage stage, GameObject go)
        {
            Vector3 before = Me.m_lookDir;
            stage.Later(() => Me.SetLookDir(before));
            Vector3 eye = Me.GetEyePoint();
            Bounds body = go.GetComponentsInChildren<Collider>().First(c => !c.isTrigger).bounds;
            Vector3 near = Vector3.Max(body.min, Vector3.Min(body.max, eye));
            Me.SetLookDir(Vector3.MoveTowards(near, body.center, 0.05f) - eye);
            PlayerLoop.Step(0.02f);
        }

        [Fact]
        public void ASmokehouseCaughtUpAfterAnAbsenceBurnsWoodOnlyWhileItSmokes()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 16700f);
            Smokehouse.Way way = Smokehouse.Ways.First(w => w.Station == Smokehouse.House && w.From == "KM_BoarBelly");
            CookingStation house = Place(stage, Smokehouse.House, spot - Vector3.forward * 3f).GetComponent<CookingStation>();
            const int wood = 5;
            Give(stage, "Wood", wood);
            Give(stage, way.From, 1);
            LookAt(stage, house.m_addFuelSwitch.gameObject);
            for (int i = 0; i < wood; i++) Me.UseItem(null, Held("Wood"), false);
            LookAt(stage, house.m_addFoodSwitch.gameObject);
            Me.UseItem(null, Held(way.From), false);

            // Away for five minutes: the game catches the station up in one step.
            PlayerLoop.Step(300f);
            PlayerLoop.Step(0.1f);

            Assert.Equal(way.To, house.m_nview.GetZDO().GetString("slot0", ""));
            // Only the smoking burnt wood (two logs), not the whole absence (more than three).
            Assert.Equal(wood - way.Seconds / Smokehouse.SecondsPerWood, house.GetFuel(), 1);
        }
    }
}

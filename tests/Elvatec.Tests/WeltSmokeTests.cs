using System.Linq;
using Elvatec.Content;
using UnityEngine;
using Xunit;
using static Elvatec.Tests.Play;

namespace Elvatec.Tests
{
    /// <summary>
    /// The smokehouse as the world test plays it: a station that the game catches up in one long step after the player
    /// was away.
    /// </summary>
    public class WeltSmokeTests
    {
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

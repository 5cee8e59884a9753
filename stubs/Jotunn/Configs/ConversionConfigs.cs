// Stand-in for the modding library's (Jotunn) item-conversion configs: only what the plug-in calls.
namespace Jotunn.Configs
{
    /// <summary>One conversion of a station: FromItem into ToItem (prefab names). Station is the station's prefab name.</summary>
    public abstract class ConversionConfig
    {
        public string Station { get; set; }
        public string FromItem { get; set; }
        public string ToItem { get; set; }
    }

    /// <summary>A cooking conversion (CookingStation.m_conversion); the station defaults to the game's cooking station.</summary>
    public class CookingConversionConfig : ConversionConfig
    {
        public float CookTime { get; set; } = 10f;

        public CookingConversionConfig()
        {
            Station = "piece_cookingstation";
        }
    }

    /// <summary>A fermenter conversion (Fermenter.m_conversion); the station defaults to the game's fermenter.</summary>
    public class FermenterConversionConfig : ConversionConfig
    {
        public int ProducedItems { get; set; } = 1;

        public FermenterConversionConfig()
        {
            Station = "fermenter";
        }
    }

    /// <summary>A smelter conversion (Smelter.m_conversion); the station defaults to the game's smelter.</summary>
    public class SmelterConversionConfig : ConversionConfig
    {
        public SmelterConversionConfig()
        {
            Station = "smelter";
        }
    }
}

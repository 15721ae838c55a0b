// Stand-in for Assembly-CSharp (Sons.Atmosphere.TemperatureManager): the temperature ranges the world environment reads; plain fields.
#nullable disable
namespace Sons.Atmosphere
{
    public partial class TemperatureManager
    {
        public global::UnityEngine.Vector2 _dayMinMax;
        public global::UnityEngine.Vector2 _nightMinMax;
        public bool _appliedDay;
        public bool _appliedNight;
    }
}

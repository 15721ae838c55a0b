// Stand-in for Assembly-CSharp (Sons.Atmosphere.SeasonsManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Atmosphere
{
    public partial class SeasonsManager : global::UnityEngine.MonoBehaviour
    {
        public SeasonsManager(nint pointer) : base(pointer) { }
        public SeasonsManager() : base() { }
        public static global::Sons.Atmosphere.SeasonsManager _Instance_k__BackingField;
        public object _activeSeason;
        public global::SeasonProperties _springProperties;
        public global::SeasonProperties _summerProperties;
        public global::SeasonProperties _fallProperties;
        public global::SeasonProperties _winterProperties;
        public static bool _seasonSwitchInstant;
    }
}

// Stand-in for Assembly-CSharp (Sons.StatSystem.StatProjectSettings): the project fade rates Dortelio reads.
#nullable disable
namespace Sons.StatSystem
{
    public partial class StatProjectSettings
    {
        public float _hydrationFadeRate;
        public float _fullnessFadeRate;
        public float _restFadeRate;
        public float _temperatureFadeRate;
    }
}

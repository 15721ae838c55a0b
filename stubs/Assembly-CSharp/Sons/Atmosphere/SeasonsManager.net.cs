// Stand-in for Assembly-CSharp (Sons.Atmosphere.SeasonsManager): the instance property over its backing field.
#nullable disable
namespace Sons.Atmosphere
{
    public partial class SeasonsManager
    {
        public static global::Sons.Atmosphere.SeasonsManager Instance
        {
            get => _Instance_k__BackingField;
            set => _Instance_k__BackingField = value;
        }
    }
}

// Stand-in for bolt (Bolt.PropertyInterpolationSettings): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial struct PropertyInterpolationSettings
    {
        public bool Enabled;
    }
}

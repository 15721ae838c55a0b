// Stand-in for BepInEx.Core (BepInEx.Bootstrap.ICacheable): only the members Dortelio calls.
namespace BepInEx.Bootstrap;

/// <summary>A discovery result that can be kept in the type cache between runs.</summary>
public partial interface ICacheable
{
    void Save(BinaryWriter bw);

    void Load(BinaryReader br);
}

// Stand-in for RedLoader (RedLoader.Bootstrap.ICacheable): a discovery result kept in the type cache.
namespace RedLoader.Bootstrap;

public partial interface ICacheable
{
    void Save(BinaryWriter bw);

    void Load(BinaryReader br);
}

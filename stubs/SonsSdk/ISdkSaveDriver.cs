// Stand-in for SonsSdk (SonsSdk.ISdkSaveDriver): the members its Dortelio implementers provide.
namespace SonsSdk;

public partial interface ISdkSaveDriver
{
    void Register<T>(ICustomSaveable<T> saveable);

    void Unregister<T>(ICustomSaveable<T> saveable);

    void Initialize();

    void RegisterSerializer();

    string Serialize<T>(CustomRegisteredSerializers<T> registration);

    void Deserialize<T>(CustomRegisteredSerializers<T> registration, string json);

    ModSaveData Serialize();

    void Deserialize(ref string pendingData);
}

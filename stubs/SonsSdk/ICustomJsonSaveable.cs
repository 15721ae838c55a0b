// Stand-in for SonsSdk (SonsSdk.ICustomJsonSaveable<T>): only the members Dortelio calls.
namespace SonsSdk;

/// <summary>A saveable that writes and reads its own JSON.</summary>
public partial interface ICustomJsonSaveable<T> : ICustomSaveable<T>
{
    string Serialize(T obj);

    T Deserialize(string json);
}

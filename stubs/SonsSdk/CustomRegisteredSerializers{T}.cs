// Stand-in for SonsSdk (SonsSdk.CustomRegisteredSerializers<T>): only the members Dortelio calls.
namespace SonsSdk;

/// <summary>A saveable of data type T; its (de)serialization goes through the save driver.</summary>
public partial class CustomRegisteredSerializers<T>(ICustomSaveable<T> serializer) : ICustomRegisteredSerializer
{
    public ICustomSaveable<T> Serializer { get; } = serializer;

    public bool Is(object saveable) => ReferenceEquals(Serializer, saveable);

    public string Serialize() => SonsSaveTools.Driver.Serialize(this);

    public void Deserialize(string json) => SonsSaveTools.Driver.Deserialize(this, json);
}

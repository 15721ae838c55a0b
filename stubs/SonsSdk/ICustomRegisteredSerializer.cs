// Stand-in for SonsSdk (SonsSdk.ICustomRegisteredSerializer): only the members Dortelio calls.
namespace SonsSdk;

/// <summary>A registered saveable, whatever its data type.</summary>
public partial interface ICustomRegisteredSerializer
{
    /// <summary>True when this registration is for that saveable.</summary>
    bool Is(object saveable);

    string Serialize();

    void Deserialize(string json);
}

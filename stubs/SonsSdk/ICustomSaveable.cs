// Stand-in for SonsSdk (SonsSdk.ICustomSaveable<T>): only the members Dortelio calls.
namespace SonsSdk;

/// <summary>A mod's save data under one name: Save makes it, Load takes it back.</summary>
public partial interface ICustomSaveable<T>
{
    string Name { get; }

    T Save();

    void Load(T obj);
}

// Stand-in for SonsSdk (SonsGameManager.ModManagerUi): only the members Dortelio calls.
namespace SonsGameManager;

/// <summary>RedLoader's legacy mod manager page.</summary>
public static partial class ModManagerUi
{
    public static bool Created { get; private set; }

    public static void Create() => Created = true;
}

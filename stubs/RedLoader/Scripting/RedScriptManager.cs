// Stand-in for RedLoader (RedLoader.Scripting.RedScriptManager): only the members Dortelio calls.
namespace RedLoader.Scripting;

/// <summary>The script loader: started once, then ticked every frame.</summary>
public static partial class RedScriptManager
{
    public static bool Initialized { get; private set; }

    public static long Updates { get; private set; }

    public static void Init() => Initialized = true;

    public static void Update()
    {
        if (Initialized) Updates++;
    }
}

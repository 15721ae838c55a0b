// Stand-in for the game's own part of the process: the game's audio start, which creates its FMOD Studio system.
namespace GameHost;

public static partial class GamePlay
{
    /// <summary>
    /// As the game starts, it creates its FMOD Studio system: FMOD makes the system and the game's
    /// studio system holds it, initialized, as the instance the game's audio reaches.
    /// </summary>
    private static void StartAudio()
    {
        object?[] created = { null };
        EngineType("FMODUnity", "FMOD.Studio.System").GetMethod("create")!.Invoke(null, created);
        object studio = Activator.CreateInstance(EngineType("Assembly-CSharp", "FMOD_StudioSystem"))!;
        SetField(studio, "System", created[0]);
        SetField(studio, "isInitialized", true);
        Console.WriteLine("GameHost: FMOD Studio system initialized");
    }
}

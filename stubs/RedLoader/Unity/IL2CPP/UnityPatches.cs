// Stand-in for RedLoader (RedLoader.Unity.IL2CPP.UnityPatches): only the members Dortelio calls.
namespace RedLoader.Unity.IL2CPP;

/// <summary>Sends the game's Unity log to RedLoader's log.</summary>
public static partial class UnityPatches
{
    public static bool Applied { get; private set; }

    public static void CreateAndApply()
    {
        if (Applied) return;
        global::UnityEngine.Application.logMessageReceived += (message, stackTrace, type) =>
        {
            if (type == global::UnityEngine.LogType.Log) RLog.Msg("[Unity] " + message);
            else if (type == global::UnityEngine.LogType.Warning) RLog.Warning("[Unity] " + message);
            else RLog.Error("[Unity] " + message + Environment.NewLine + stackTrace);
        };
        Applied = true;
    }
}

// Stand-in for UnityEngine.CoreModule (UnityEngine.Debug): log calls that reach Application's log callbacks.
namespace UnityEngine;

public partial class Debug
{
    public static bool isDebugBuild { get; set; }

    /// <summary>
    /// The stack trace is always empty, where Unity passes the caller's.
    /// </summary>
    public static void Log(object? message) => Application.Emit(Format(message), string.Empty, LogType.Log);
    public static void Log(object? message, Object? context) => Log(message);
    public static void LogFormat(string format, params object?[] args) => Log(string.Format(format, args));
    public static void LogWarning(object? message) => Application.Emit(Format(message), string.Empty, LogType.Warning);
    public static void LogWarning(object? message, Object? context) => LogWarning(message);
    public static void LogWarningFormat(string format, params object?[] args) => LogWarning(string.Format(format, args));
    public static void LogError(object? message) => Application.Emit(Format(message), string.Empty, LogType.Error);
    public static void LogError(object? message, Object? context) => LogError(message);
    public static void LogErrorFormat(string format, params object?[] args) => LogError(string.Format(format, args));
    public static void LogException(System.Exception exception) =>
        Application.Emit(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? string.Empty, LogType.Exception);
    public static void LogException(System.Exception exception, Object? context) => LogException(exception);

    public static void LogAssertion(object? message) => Application.Emit(Format(message), string.Empty, LogType.Assert);

    public static void Assert(bool condition)
    {
        if (!condition) LogAssertion("Assertion failed");
    }

    public static void Assert(bool condition, object? message)
    {
        if (!condition) LogAssertion(message);
    }

    public static void DrawLine(Vector3 start, Vector3 end)
    {
    }

    public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f)
    {
    }

    public static void DrawRay(Vector3 start, Vector3 dir)
    {
    }

    public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f)
    {
    }

    private static string Format(object? message) => message?.ToString() ?? "Null";
}

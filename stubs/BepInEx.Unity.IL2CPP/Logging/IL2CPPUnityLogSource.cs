// Stand-in for BepInEx.Unity.IL2CPP (BepInEx.Unity.IL2CPP.Logging.IL2CPPUnityLogSource): only the members Dortelio calls.
using System.Linq.Expressions;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Unity.IL2CPP.Logging;

/// <summary>
/// The "Unity" source: subscribes to UnityEngine.Application.logMessageReceived (found by name, as the
/// engine assemblies load after this one) and raises a record for each Unity log message.
/// </summary>
public partial class IL2CPPUnityLogSource : ILogSource
{
    private readonly EventInfo? _event;
    private readonly Delegate? _handler;

    public IL2CPPUnityLogSource()
    {
        _event = Type.GetType("UnityEngine.Application, UnityEngine.CoreModule")?.GetEvent("logMessageReceived");
        var invoke = _event?.EventHandlerType?.GetMethod("Invoke");
        if (_event == null || invoke == null)
            return;
        var parameters = invoke.GetParameters().Select(parameter => Expression.Parameter(parameter.ParameterType)).ToArray();
        if (parameters.Length != 3)
            return;
        var call = Expression.Call(Expression.Constant(this), typeof(IL2CPPUnityLogSource).GetMethod(nameof(OnUnityLog), BindingFlags.Instance | BindingFlags.NonPublic)!,
            Expression.Convert(parameters[0], typeof(object)), Expression.Convert(parameters[2], typeof(object)));
        _handler = Expression.Lambda(_event.EventHandlerType!, call, parameters).Compile();
        _event.AddEventHandler(null, _handler);
    }

    public string SourceName => "Unity";

    public event EventHandler<LogEventArgs>? LogEvent;

    public void Dispose()
    {
        if (_event != null && _handler != null)
            _event.RemoveEventHandler(null, _handler);
    }

    /// <summary>Unity's LogType: Error, Assert, Warning, Log, Exception.</summary>
    private void OnUnityLog(object message, object logType)
    {
        var level = Convert.ToInt32(logType) switch
        {
            0 or 1 or 4 => LogLevel.Error,
            2 => LogLevel.Warning,
            _ => LogLevel.Info
        };
        LogEvent?.Invoke(this, new LogEventArgs(message, level, this));
    }
}

// Stand-in for UnityEngine.CoreModule (UnityEngine.Events.PersistentCall): a serialized listener: a target and a method name.
namespace UnityEngine.Events;

public partial class PersistentCall : Il2CppSystem.Object
{
    public PersistentCall(IntPtr pointer) : base(pointer)
    {
    }

    public PersistentCall()
    {
    }

    public Object? target { get; set; }

    public string methodName { get; set; } = string.Empty;

    public PersistentListenerMode mode { get; set; }

    public UnityEventCallState callState { get; set; } = UnityEventCallState.RuntimeOnly;

    public ArgumentCache arguments { get; set; } = new();

    /// <summary>Calls the named method on the target (with the event's arguments when the mode says so).</summary>
    internal void Invoke(object?[] args)
    {
        if (target == null || !target) return;
        var type = target.GetType();
        object?[] call = mode switch
        {
            PersistentListenerMode.Void => System.Array.Empty<object?>(),
            PersistentListenerMode.Bool => new object?[] { arguments.boolArgument },
            PersistentListenerMode.Float => new object?[] { arguments.floatArgument },
            PersistentListenerMode.Int => new object?[] { arguments.intArgument },
            PersistentListenerMode.String => new object?[] { arguments.stringArgument },
            PersistentListenerMode.Object => new object?[] { arguments.unityObjectArgument },
            _ => args,
        };
        var method = type.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
            .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == call.Length);
        method?.Invoke(target, call);
    }
}

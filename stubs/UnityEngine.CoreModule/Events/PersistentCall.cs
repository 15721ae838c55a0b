// Stand-in for UnityEngine.CoreModule (UnityEngine.Events.PersistentCall): a serialized listener: a target and a method name.
using System.Reflection;

namespace UnityEngine.Events;

public partial class PersistentCall : Il2CppSystem.Object
{
    public PersistentCall(IntPtr pointer) : base(pointer)
    {
    }

    public PersistentCall()
    {
    }

    public Object? m_Target;
    public string m_TargetAssemblyTypeName = string.Empty;
    public string? m_MethodName = string.Empty;
    public PersistentListenerMode m_Mode;
    public ArgumentCache m_Arguments = new();
    public UnityEventCallState m_CallState = UnityEventCallState.RuntimeOnly;

    public Object? target { get => m_Target; set => m_Target = value; }
    public string methodName { get => m_MethodName ?? string.Empty; set => m_MethodName = value; }
    public PersistentListenerMode mode { get => m_Mode; set => m_Mode = value; }
    public ArgumentCache arguments { get => m_Arguments; set => m_Arguments = value; }
    public UnityEventCallState callState { get => m_CallState; set => m_CallState = value; }

    public bool IsValid() => m_Target != null && !string.IsNullOrEmpty(m_MethodName);

    /// <summary>Calls the named method on the target (with the fixed argument, or the event's arguments).</summary>
    internal void Invoke(object?[] args)
    {
        if (m_Target == null || !m_Target || m_CallState == UnityEventCallState.Off) return;
        object?[] call = m_Mode switch
        {
            PersistentListenerMode.Void => System.Array.Empty<object?>(),
            PersistentListenerMode.Bool => new object?[] { m_Arguments.m_BoolArgument },
            PersistentListenerMode.Float => new object?[] { m_Arguments.m_FloatArgument },
            PersistentListenerMode.Int => new object?[] { m_Arguments.m_IntArgument },
            PersistentListenerMode.String => new object?[] { m_Arguments.m_StringArgument },
            PersistentListenerMode.Object => new object?[] { m_Arguments.m_ObjectArgument },
            _ => args,
        };
        // Picks by name and parameter count only; Unity also matches the parameter types.
        var method = m_Target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(m => m.Name == m_MethodName && m.GetParameters().Length == call.Length);
        method?.Invoke(m_Target, call);
    }
}

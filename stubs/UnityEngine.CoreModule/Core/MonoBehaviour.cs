// Stand-in for UnityEngine.CoreModule (UnityEngine.MonoBehaviour): script components; lifecycle messages and coroutines run from PlayerLoopHost.
using System.Collections.Concurrent;
using System.Reflection;

namespace UnityEngine;

public partial class MonoBehaviour : Behaviour
{
    private static readonly ConcurrentDictionary<(System.Type, string), MethodInfo?> Messages = new();

    private bool _awoken;
    private bool _started;
    private bool _destroyRan;

    public MonoBehaviour(IntPtr pointer) : base(pointer)
    {
    }

    public MonoBehaviour()
    {
    }

    public bool useGUILayout { get; set; } = true;

    public Coroutine StartCoroutine(Il2CppSystem.Collections.IEnumerator routine) => PlayerLoopHost.Start(this, routine);

    public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);

    public Coroutine StartCoroutine(string methodName, Il2CppSystem.Object? value)
    {
        var method = FindMessage(GetType(), methodName, value == null ? 0 : 1)
            ?? throw new MissingMethodException(GetType().FullName, methodName);
        var result = method.Invoke(this, value == null ? null : new object[] { value });
        return result switch
        {
            Il2CppSystem.Collections.IEnumerator wrapped => StartCoroutine(wrapped),
            System.Collections.IEnumerator managed => StartCoroutine(new Il2CppSystem.Collections.IEnumerator(managed)),
            _ => throw new ArgumentException($"{methodName} does not return an enumerator."),
        };
    }

    public Coroutine StartCoroutineManaged(string methodName, Il2CppSystem.Object? value) => StartCoroutine(methodName, value);

    public Coroutine StartCoroutineManaged2(Il2CppSystem.Collections.IEnumerator enumerator) => StartCoroutine(enumerator);

    public void StopCoroutine(Coroutine? routine) => PlayerLoopHost.Stop(routine);

    public void StopCoroutine(Il2CppSystem.Collections.IEnumerator? routine) => PlayerLoopHost.Stop(this, routine);

    public void StopCoroutine(string methodName) => PlayerLoopHost.StopAll(this);

    public void StopAllCoroutines() => PlayerLoopHost.StopAll(this);

    public void Invoke(string methodName, float time) => InvokeDelayed(this, methodName, time, -1f);

    public void InvokeRepeating(string methodName, float time, float repeatRate) => InvokeDelayed(this, methodName, time, repeatRate);

    /// <summary>The engine call behind Invoke and InvokeRepeating (a negative repeat rate runs once).</summary>
    public static void InvokeDelayed(MonoBehaviour self, string methodName, float time, float repeatRate) =>
        PlayerLoopHost.Schedule(self, methodName, time, repeatRate);

    public void CancelInvoke() => PlayerLoopHost.CancelInvokes(this, null);

    public void CancelInvoke(string methodName) => PlayerLoopHost.CancelInvokes(this, methodName);

    public bool IsInvoking(string methodName) => PlayerLoopHost.IsInvoking(this, methodName);

    public static void print(object? message) => Debug.Log(message);

    /// <summary>Calls a lifecycle message (Awake, Update, OnGUI...) if the script declares it.</summary>
    internal bool SendLifecycle(string message)
    {
        var method = FindMessage(GetType(), message, 0);
        if (method == null) return false;
        try
        {
            method.Invoke(this, null);
        }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            Debug.LogException(ex.InnerException);
        }

        return true;
    }

    internal static MethodInfo? FindMessage(System.Type type, string name, int parameterCount) =>
        Messages.GetOrAdd((type, name + "/" + parameterCount), key =>
        {
            for (var t = key.Item1; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == parameterCount);
                if (found != null) return found;
            }

            return null;
        });

    /// <summary>Awake then OnEnable, once the GameObject is active (as the engine does on AddComponent).</summary>
    internal void RunAwake()
    {
        if (_awoken || Destroyed || Owner == null || !Owner.activeInHierarchy) return;
        _awoken = true;
        SendLifecycle("Awake");
        if (enabled && !Destroyed) SendLifecycle("OnEnable");
    }

    /// <summary>Start, once, before the first Update it gets.</summary>
    internal void RunStartOnce()
    {
        if (_started || !_awoken) return;
        _started = true;
        SendLifecycle("Start");
    }

    internal void RunEnabledChanged(bool enabledNow)
    {
        if (!_awoken)
        {
            RunAwake();
            return;
        }

        SendLifecycle(enabledNow ? "OnEnable" : "OnDisable");
    }

    internal void RunDestroy()
    {
        if (_destroyRan) return;
        _destroyRan = true;
        PlayerLoopHost.StopAll(this);
        PlayerLoopHost.CancelInvokes(this, null);
        if (_awoken)
        {
            if (isActiveAndEnabled) SendLifecycle("OnDisable");
            SendLifecycle("OnDestroy");
        }
    }
}

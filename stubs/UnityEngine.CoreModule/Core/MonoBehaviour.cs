// Stand-in for UnityEngine.CoreModule (UnityEngine.MonoBehaviour): script components; lifecycle messages and coroutines run from PlayerLoopHost.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;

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

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Coroutine StartCoroutine(Il2CppSystem.Collections.IEnumerator routine) => StartCoroutineManaged2(routine);

    public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);

    public Coroutine StartCoroutine(string methodName, Il2CppSystem.Object? value) => StartCoroutineManaged(methodName, value);

    /// <summary>The engine call behind StartCoroutine(name, value): runs the named enumerator method.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Coroutine StartCoroutineManaged(string methodName, Il2CppSystem.Object? value)
    {
        // A missing method throws here, unlike Unity, which logs an error and starts nothing.
        var method = FindMessage(GetType(), methodName, value == null ? 0 : 1)
            ?? throw new MissingMethodException(GetType().FullName, methodName);
        var result = method.Invoke(this, value == null ? null : new object[] { value });
        var coroutine = result switch
        {
            Il2CppSystem.Collections.IEnumerator wrapped => StartCoroutineManaged2(wrapped),
            System.Collections.IEnumerator managed => StartCoroutineManaged2(new Il2CppSystem.Collections.IEnumerator(managed)),
            _ => throw new ArgumentException($"{methodName} does not return an enumerator."),
        };
        coroutine.MethodName = methodName;
        return coroutine;
    }

    /// <summary>The engine call behind StartCoroutine(enumerator).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Coroutine StartCoroutineManaged2(Il2CppSystem.Collections.IEnumerator enumerator) => PlayerLoopHost.Start(this, enumerator);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopCoroutine(Coroutine? routine) => StopCoroutineManaged(routine);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopCoroutine(Il2CppSystem.Collections.IEnumerator? routine) => StopCoroutineFromEnumeratorManaged(routine);

    /// <summary>The engine call behind StopCoroutine(coroutine).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopCoroutineManaged(Coroutine? routine) => PlayerLoopHost.Stop(routine);

    /// <summary>The engine call behind StopCoroutine(enumerator).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopCoroutineFromEnumeratorManaged(Il2CppSystem.Collections.IEnumerator? routine) => PlayerLoopHost.Stop(this, routine);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopCoroutine(string methodName) => PlayerLoopHost.StopNamed(this, methodName);

    public void StopAllCoroutines() => PlayerLoopHost.StopAll(this);

    public void Invoke(string methodName, float time) => InvokeDelayed(this, methodName, time, -1f);

    public void InvokeRepeating(string methodName, float time, float repeatRate) => InvokeDelayed(this, methodName, time, repeatRate);

    /// <summary>The engine call behind Invoke and InvokeRepeating (a negative repeat rate runs once).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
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

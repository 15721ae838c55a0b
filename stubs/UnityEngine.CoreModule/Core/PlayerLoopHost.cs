// Stand-in for UnityEngine.CoreModule (the engine's player loop): the host calls Frame/FixedStep/Gui/Quit and the scripts' messages and coroutines run.
using System.Reflection;

namespace UnityEngine;

/// <summary>
/// The engine's frame loop, driven by the host stand-in: each call runs the matching messages on every active
/// MonoBehaviour (Start before the first Update), steps coroutines and fires Invoke timers.
/// </summary>
public static partial class PlayerLoopHost
{
    private static readonly object Gate = new();
    private static readonly List<Coroutine> Routines = new();
    private static readonly List<(MonoBehaviour Owner, string Method, double At, float Repeat)> Timers = new();

    /// <summary>One frame: clock, Start, Update, coroutines, timers, LateUpdate.</summary>
    public static void Frame(float deltaTime)
    {
        Time.Advance(deltaTime);
        foreach (var behaviour in Active())
        {
            behaviour.RunStartOnce();
            if (behaviour.isActiveAndEnabled) behaviour.SendLifecycle("Update");
        }

        StepCoroutines(fixedStep: false);
        RunTimers();
        foreach (var behaviour in Active()) behaviour.SendLifecycle("LateUpdate");
        StepCoroutines(fixedStep: false, endOfFrame: true);
    }

    /// <summary>One physics step: FixedUpdate with Time.inFixedTimeStep set.</summary>
    public static void FixedStep()
    {
        Time.AdvanceFixed();
        Time.inFixedTimeStep = true;
        try
        {
            foreach (var behaviour in Active())
            {
                behaviour.RunStartOnce();
                if (behaviour.isActiveAndEnabled) behaviour.SendLifecycle("FixedUpdate");
            }

            StepCoroutines(fixedStep: true);
        }
        finally
        {
            Time.inFixedTimeStep = false;
        }
    }

    /// <summary>One GUI pass: OnGUI on every active script.</summary>
    public static void Gui()
    {
        foreach (var behaviour in Active()) behaviour.SendLifecycle("OnGUI");
    }

    /// <summary>A clean quit: OnApplicationQuit on every script, then Application.quitting.</summary>
    public static void Quit()
    {
        foreach (var behaviour in Object.LiveOf<MonoBehaviour>(typeof(MonoBehaviour)))
            behaviour.SendLifecycle("OnApplicationQuit");
        Application.Quit();
    }

    private static List<MonoBehaviour> Active() =>
        Object.LiveOf<MonoBehaviour>(typeof(MonoBehaviour)).Where(b => b.isActiveAndEnabled).ToList();

    internal static Coroutine Start(MonoBehaviour owner, Il2CppSystem.Collections.IEnumerator routine)
    {
        if (routine == null) throw new ArgumentNullException(nameof(routine));
        var coroutine = new Coroutine(owner, routine);
        lock (Gate) Routines.Add(coroutine);
        Step(coroutine, fixedStep: false, endOfFrame: false);
        return coroutine;
    }

    internal static void Stop(Coroutine? routine)
    {
        if (routine == null) return;
        routine.Finished = true;
        lock (Gate) Routines.Remove(routine);
    }

    internal static void Stop(MonoBehaviour owner, Il2CppSystem.Collections.IEnumerator? routine)
    {
        List<Coroutine> matches;
        lock (Gate) matches = Routines.Where(r => r.Owner == owner && ReferenceEquals(r.Routine, routine)).ToList();
        foreach (var match in matches) Stop(match);
    }

    internal static void StopNamed(MonoBehaviour owner, string methodName)
    {
        List<Coroutine> matches;
        lock (Gate) matches = Routines.Where(r => ReferenceEquals(r.Owner, owner) && r.MethodName == methodName).ToList();
        foreach (var match in matches) Stop(match);
    }

    internal static void StopAll(MonoBehaviour owner)
    {
        List<Coroutine> matches;
        lock (Gate) matches = Routines.Where(r => ReferenceEquals(r.Owner, owner)).ToList();
        foreach (var match in matches) Stop(match);
    }

    internal static void Schedule(MonoBehaviour owner, string method, float delay, float repeat)
    {
        lock (Gate) Timers.Add((owner, method, Time.timeAsDouble + delay, repeat));
    }

    internal static void CancelInvokes(MonoBehaviour owner, string? method)
    {
        lock (Gate) Timers.RemoveAll(t => ReferenceEquals(t.Owner, owner) && (method == null || t.Method == method));
    }

    internal static bool IsInvoking(MonoBehaviour owner, string method)
    {
        lock (Gate) return Timers.Any(t => ReferenceEquals(t.Owner, owner) && t.Method == method);
    }

    private static void RunTimers()
    {
        List<(MonoBehaviour Owner, string Method, double At, float Repeat)> due;
        lock (Gate)
        {
            due = Timers.Where(t => t.At <= Time.timeAsDouble).ToList();
            Timers.RemoveAll(t => t.At <= Time.timeAsDouble);
            foreach (var timer in due.Where(t => t.Repeat >= 0f))
                Timers.Add((timer.Owner, timer.Method, timer.At + Math.Max(timer.Repeat, 0.0001f), timer.Repeat));
        }

        foreach (var timer in due)
        {
            if (timer.Owner && timer.Owner.isActiveAndEnabled) timer.Owner.SendLifecycle(timer.Method);
        }
    }

    private static void StepCoroutines(bool fixedStep, bool endOfFrame = false)
    {
        List<Coroutine> running;
        lock (Gate) running = Routines.ToList();
        foreach (var routine in running)
        {
            if (!routine.Owner)
            {
                Stop(routine);
                continue;
            }

            // An inactive GameObject's coroutines only pause here and resume on reactivation,
            // while Unity stops them when the GameObject is deactivated.
            if (!routine.Owner.gameObject.activeInHierarchy) continue;
            Step(routine, fixedStep, endOfFrame);
        }
    }

    private static void Step(Coroutine routine, bool fixedStep, bool endOfFrame)
    {
        if (routine.Finished || !Ready(routine, fixedStep, endOfFrame)) return;
        routine.Waiting = null;
        while (routine.Stack.Count > 0)
        {
            var top = routine.Stack.Peek();
            bool moved;
            try
            {
                moved = top.MoveNext();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex is TargetInvocationException { InnerException: { } inner } ? inner : ex);
                Stop(routine);
                return;
            }

            if (!moved)
            {
                routine.Stack.Pop();
                continue;
            }

            var current = top.Current;
            if (current == null && top.CurrentManaged is System.Collections.IEnumerator managed and not Il2CppSystem.Object)
            {
                routine.Stack.Push(new Il2CppSystem.Collections.IEnumerator(managed));
                continue;
            }

            switch (current)
            {
                case null:
                    routine.Waiting = Next.Frame;
                    routine.WaitFrame = Time.frameCount;
                    return;
                case WaitForSeconds seconds:
                    routine.Waiting = seconds;
                    routine.WaitUntil = Time.timeAsDouble + seconds.m_Seconds;
                    return;
                case WaitForFixedUpdate or WaitForEndOfFrame or Coroutine:
                    routine.Waiting = current;
                    routine.WaitFrame = Time.frameCount;
                    return;
                case Il2CppSystem.Collections.IEnumerator nested:
                    routine.Stack.Push(nested);
                    continue;
                default:
                    routine.Waiting = Next.Frame;
                    routine.WaitFrame = Time.frameCount;
                    return;
            }
        }

        Stop(routine);
    }

    private static bool Ready(Coroutine routine, bool fixedStep, bool endOfFrame) => routine.Waiting switch
    {
        null => true,
        Next => !fixedStep && !endOfFrame && Time.frameCount > routine.WaitFrame,
        WaitForSeconds => !fixedStep && !endOfFrame && Time.timeAsDouble >= routine.WaitUntil,
        WaitForFixedUpdate => fixedStep,
        WaitForEndOfFrame => endOfFrame,
        Coroutine other => !fixedStep && !endOfFrame && other.Finished,
        _ => true,
    };

    private sealed class Next
    {
        public static readonly Next Frame = new();
    }
}

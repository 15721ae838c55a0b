/*
 * Bridges Unity's threaded log callback into BepInEx through one shared instance. Install reads
 * the UnityLogListening setting and, when enabled, registers the instance as a BepInEx log source;
 * RegisterCompatibility instead installs an endpoint that receives raw Unity messages and
 * withdraws that registration. Both call EnsureCapture, which subscribes to
 * Application.logMessageReceivedThreaded once. OnMessage feeds each message to the warning and
 * crash observers, then to the endpoint or to LogEvent listeners. Dispose stops forwarding,
 * DetachCallback unsubscribes, and CreateState reports the status strings and counters these steps
 * leave.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Hook;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using System.Runtime.CompilerServices;
using System.Threading;
using System.IO.Compression;
using System.Security.Cryptography;
using UdpKit;
using UdpKit.Platform;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Dortelio.Loader
{
    internal sealed class UnityLogSource : BepInEx.Logging.ILogSource, IDisposable
    {
        /// <summary>
        /// Every static entry point works on this one instance; the private constructor prevents
        /// others.
        /// </summary>
        private static readonly UnityLogSource Instance = new UnityLogSource();
        /// <summary>
        /// Per-thread guard: a message logged while this thread is already dispatching, such as one
        /// from a listener, is dropped instead of re-entering OnMessage.
        /// </summary>
        [ThreadStatic]
        private static bool _dispatching;
        /// <summary>
        /// _sync guards setup and teardown; fields read on logging threads also use Volatile or
        /// Interlocked.
        /// </summary>
        private readonly object _sync = new object();
        private Application.LogCallback _callback;
        private Action<string, string, LogType> _compatibilityEndpoint;
        private bool _initialized;
        private bool _enabled;
        private bool _defaultRegistered;
        private bool _disposed;
        private bool _subscriptionAttempted, _subscriptionCompleted;
        private bool _detachRequested, _detached;
        /// <summary>
        /// Kept as an int, 1 or 0, so it can be read and written with Volatile across threads.
        /// </summary>
        private int _forwarding;
        private long _messageCount;
        /// <summary>
        /// Takes values such as not-attached, disabled, owned, compatibility, stopped, detached,
        /// detach-failed and failed, and is reported by CreateState.
        /// </summary>
        private string _status = "not-attached";
        private string _setupError = "", _callbackError = "", _detachError = "";

        private UnityLogSource() { }

        public string SourceName { get { return "Unity"; } }
        public event EventHandler<LogEventArgs> LogEvent;

        internal static void Install(Action<string> addStartupWarning)
        {
            UnityLogSource source = Instance;
            try
            {
                lock (source._sync)
                {
                    // The body runs once, and a disposed source is not attached again.
                    if (source._initialized || source._disposed) return;
                    source._initialized = true;
                    source._enabled = ConfigFile.CoreConfig.Bind("Logging",
                        "UnityLogListening", true,
                        "Enables showing unity log messages in the BepInEx " +
                        "logging system.").Value;
                    // With listening off no subscription is made here; if a compatibility endpoint
                    // exists, the status it produced is left alone.
                    if (!source._enabled)
                    {
                        if (source._compatibilityEndpoint == null)
                            source._status = "disabled";
                        return;
                    }
                    // The instance becomes a BepInEx source only while no compatibility endpoint
                    // has taken over.
                    if (source._compatibilityEndpoint == null)
                    {
                        BepInEx.Logging.Logger.Sources.Add(source);
                        Volatile.Write(ref source._defaultRegistered, true);
                    }
                }
                // Called outside the lock, since EnsureCapture takes the lock itself in stages
                // around the subscription.
                source.EnsureCapture();
            }
            catch (Exception error)
            {
                // On any failure the source is disposed and unsubscribed, and the error is kept
                // for CreateState before the startup warning is raised.
                source.Dispose();
                source.DetachCallback();
                source._status = "failed";
                source._setupError = error.Message;
                if (addStartupWarning != null)
                    addStartupWarning("Unity log capture could not be attached: " +
                        error.Message);
            }
        }

        /// <summary>
        /// Replaces any earlier endpoint and withdraws the default BepInEx registration so each
        /// message takes one path. Status switches to compatibility here only if forwarding is
        /// already on; otherwise EnsureCapture sets it after subscribing. The UnityLogListening
        /// setting is not consulted.
        /// </summary>
        internal static void RegisterCompatibility(Action<string, string, LogType> endpoint)
        {
            UnityLogSource source = Instance;
            lock (source._sync)
            {
                Interlocked.Exchange(ref source._compatibilityEndpoint, endpoint);
                if (source._defaultRegistered)
                {
                    Volatile.Write(ref source._defaultRegistered, false);
                    BepInEx.Logging.Logger.Sources.Remove(source);
                }
                if (source._forwarding != 0)
                    source._status = "compatibility";
            }
            source.EnsureCapture();
        }

        /// <summary>
        /// _subscriptionAttempted is set under the lock before subscribing, so concurrent callers
        /// subscribe at most once, while the Unity subscription itself runs outside the lock. A
        /// detach requested during that window is carried out by the finally block once
        /// _subscriptionCompleted is set.
        /// </summary>
        private void EnsureCapture()
        {
            lock (_sync)
            {
                if (_subscriptionAttempted || _disposed) return;
                _callback = new Action<string, string, LogType>(OnMessage);
                // The source disposes itself when the process exits.
                AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
                _subscriptionAttempted = true;
                Volatile.Write(ref _forwarding, 1);
            }

            try
            {
                Application.logMessageReceivedThreaded += _callback;
                lock (_sync)
                {
                    if (!_disposed)
                        _status = _compatibilityEndpoint == null ? "owned"
                            : "compatibility";
                }
            }
            catch (Exception error)
            {
                // On failure the source is disposed and a detach requested, then the exception is
                // rethrown for Install to report.
                Dispose();
                lock (_sync)
                {
                    _status = "failed";
                    _setupError = error.Message;
                    _detachRequested = true;
                }
                throw;
            }
            finally
            {
                lock (_sync)
                {
                    _subscriptionCompleted = true;
                    if (_detachRequested) DetachCallback();
                }
            }
        }

        private void OnMessage(string message, string stackTrace, LogType type)
        {
            // Drops messages once forwarding is off or while this thread is already inside
            // OnMessage.
            if (Volatile.Read(ref _forwarding) == 0 || _dispatching) return;
            _dispatching = true;
            try
            {
                Interlocked.Increment(ref _messageCount);
                WarningCapture.Record(message, stackTrace, type);
                HostCrash.ObserveUnityLog(message, stackTrace, type);
                Action<string, string, LogType> endpoint =
                    Volatile.Read(ref _compatibilityEndpoint);
                // Each endpoint listener is called separately, so one that throws only has its
                // error recorded and the rest still run.
                if (endpoint != null)
                    foreach (Action<string, string, LogType> listener in
                        endpoint.GetInvocationList())
                    {
                        try { listener(message, stackTrace, type); }
                        catch (Exception error) { RecordCallbackError(error); }
                    }
                else if (Volatile.Read(ref _defaultRegistered))
                {
                    // Error, Assert and Exception become Error, Warning stays Warning, and any
                    // other Unity type becomes Message.
                    LogLevel level = type == LogType.Error ? LogLevel.Error
                        : type == LogType.Assert ? LogLevel.Error
                        : type == LogType.Warning ? LogLevel.Warning
                        : type == LogType.Exception ? LogLevel.Error
                        : LogLevel.Message;
                    // Messages at a level BepInEx is not listening to are dropped before the body
                    // is built.
                    if ((BepInEx.Logging.Logger.ListenedLogLevels & level) == 0) return;
                    string body = message ?? "";
                    // Mask 7 covers BepInEx's Fatal, Error and Warning flags, so errors and
                    // warnings carry their stack trace and Message-level entries do not.
                    if (((int)level & 7) != 0 && !string.IsNullOrWhiteSpace(stackTrace))
                        body += Environment.NewLine + stackTrace;
                    EventHandler<LogEventArgs> handlers = LogEvent;
                    if (handlers != null)
                    {
                        LogEventArgs args = new LogEventArgs(body, level, this);
                        foreach (EventHandler<LogEventArgs> listener in
                            handlers.GetInvocationList())
                        {
                            try { listener(this, args); }
                            catch (Exception error) { RecordCallbackError(error); }
                        }
                    }
                }
            }
            catch (Exception error)
            {
                RecordCallbackError(error);
            }
            finally { _dispatching = false; }
        }

        /// <summary>
        /// Keeps only the latest callback error; if reading its message throws, a fixed text is
        /// stored instead.
        /// </summary>
        private void RecordCallbackError(Exception error)
        {
            try { Volatile.Write(ref _callbackError, error.Message); }
            catch { Volatile.Write(ref _callbackError, "Unity log callback failed."); }
        }

        /// <summary>
        /// Forwarding is stopped first, then the Unity subscription is removed.
        /// </summary>
        internal static void Shutdown()
        {
            Instance.Dispose();
            Instance.DetachCallback();
        }

        private void DetachCallback()
        {
            lock (_sync)
            {
                _detachRequested = true;
                // Before subscription completes only the request is recorded and EnsureCapture's
                // finally block finishes the detach; after a successful detach, later calls do
                // nothing.
                if (!_subscriptionCompleted || _detached) return;
                try
                {
                    Application.logMessageReceivedThreaded -= _callback;
                    _detached = true;
                    _detachError = "";
                }
                catch (Exception error)
                {
                    _detachError = error.Message;
                }
                // Only a stopped status is refined, so a failed status stays as it was.
                if (_status == "stopped")
                    _status = _detached ? "detached" : "detach-failed";
            }
        }

        /// <summary>
        /// Stops forwarding and unregisters from BepInEx and ProcessExit but leaves the Unity
        /// subscription in place for DetachCallback to remove; repeated calls set the same flags.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                _disposed = true;
                Volatile.Write(ref _forwarding, 0);
                Volatile.Write(ref _defaultRegistered, false);
                BepInEx.Logging.Logger.Sources.Remove(this);
                AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
                if (_subscriptionAttempted && _status != "failed" &&
                    _status != "detached" && _status != "detach-failed")
                    _status = "stopped";
            }
        }

        private void OnProcessExit(object sender, EventArgs args) { Dispose(); }

        /// <summary>
        /// Builds an anonymous diagnostic snapshot; fields are read one at a time, so under
        /// concurrent changes they need not agree with each other.
        /// </summary>
        internal static object CreateState()
        {
            return new
            {
                enabled = Instance._enabled,
                status = Volatile.Read(ref Instance._status),
                subscription = "logMessageReceivedThreaded",
                compatibilityRegistered = Volatile.Read(
                    ref Instance._compatibilityEndpoint) != null,
                forwardingEnabled = Volatile.Read(ref Instance._forwarding) != 0,
                observedMessages = Interlocked.Read(ref Instance._messageCount),
                setupError = Volatile.Read(ref Instance._setupError),
                callbackError = Volatile.Read(ref Instance._callbackError),
                detachError = Volatile.Read(ref Instance._detachError)
            };
        }
    }
}

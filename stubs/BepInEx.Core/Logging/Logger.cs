// Stand-in for BepInEx.Core (BepInEx.Logging.Logger): only the members Dortelio calls.
using System.Collections;

namespace BepInEx.Logging;

/// <summary>
/// The log hub: every source in <see cref="Sources"/> is listened to, and each record it raises goes to
/// every listener in <see cref="Listeners"/> whose filter takes its level, or to the dispatcher that the
/// fork lets a host install instead.
/// </summary>
public static partial class Logger
{
    private static readonly ManualLogSource InternalLogSource = new("BepInEx");
    private static ILogEventDispatcher? _dispatcher;

    static Logger()
    {
        Sources.Add(InternalLogSource);
    }

    public static ICollection<ILogListener> Listeners { get; } = new ListenerCollection();

    public static ICollection<ILogSource> Sources { get; } = new SourceCollection();

    /// <summary>Every level that at least one listener takes.</summary>
    public static LogLevel ListenedLogLevels
    {
        get
        {
            var levels = LogLevel.None;
            foreach (var listener in ((ListenerCollection)Listeners).Snapshot())
                levels |= listener.LogLevelFilter;
            return levels;
        }
    }

    public static void Log(LogLevel level, object data) => InternalLogSource.Log(level, data);

    public static ManualLogSource CreateLogSource(string sourceName)
    {
        var source = new ManualLogSource(sourceName);
        Sources.Add(source);
        return source;
    }

    /// <summary>Hands delivery to another dispatcher; null returns it to the logger.</summary>
    public static void SetLogEventDispatcher(ILogEventDispatcher? dispatcher) => _dispatcher = dispatcher;

    private static void InternalLogEvent(object? sender, LogEventArgs eventArgs)
    {
        var listeners = ((ListenerCollection)Listeners).Snapshot();
        if (_dispatcher is { } dispatcher)
        {
            dispatcher.Dispatch(sender!, eventArgs, listeners);
            return;
        }
        foreach (var listener in listeners)
            if ((eventArgs.Level & listener.LogLevelFilter) != LogLevel.None)
                listener.LogEvent(sender!, eventArgs);
    }

    private partial class ListenerCollection : LockedCollection<ILogListener>
    {
    }

    /// <summary>Subscribes the logger to a source when it is added and lets go when it is removed.</summary>
    private partial class SourceCollection : LockedCollection<ILogSource>
    {
        protected override void OnAdded(ILogSource item) => item.LogEvent += InternalLogEvent;

        protected override void OnRemoved(ILogSource item) => item.LogEvent -= InternalLogEvent;
    }

    private abstract partial class LockedCollection<T> : ICollection<T>
    {
        private readonly List<T> _items = new();

        public int Count
        {
            get { lock (_items) return _items.Count; }
        }

        public bool IsReadOnly => false;

        public T[] Snapshot()
        {
            lock (_items) return _items.ToArray();
        }

        public void Add(T item)
        {
            ArgumentNullException.ThrowIfNull(item);
            lock (_items) _items.Add(item);
            OnAdded(item);
        }

        public bool Remove(T item)
        {
            bool removed;
            lock (_items) removed = _items.Remove(item);
            if (removed)
                OnRemoved(item);
            return removed;
        }

        public void Clear()
        {
            foreach (var item in Snapshot())
                Remove(item);
        }

        public bool Contains(T item)
        {
            lock (_items) return _items.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex) => Snapshot().CopyTo(array, arrayIndex);

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Snapshot()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        protected virtual void OnAdded(T item)
        {
        }

        protected virtual void OnRemoved(T item)
        {
        }
    }
}

/*
 * Runs a Win32 window that shows loader log entries and lets the user run loader commands. Entries
 * come either from one background read of a log file or from repeated request and response
 * exchanges through ConsoleWire. Run builds the window and pumps messages. A 100 ms timer calls
 * Tick, which collects each finished background task (file read, export, exchange), applies its
 * result on the UI thread and starts the next exchange. Received entries gather in _history, the
 * filter controls pick the subset kept in _visible, and the owner-drawn list box draws each row by
 * index into _visible, so the two must stay in step.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Dortelio.Diagnostics.Desktop;

/// <summary>
/// Owns the top-level window, its child controls and the GDI brushes and fonts. Dispose cancels
/// background work and releases these handles.
/// </summary>
internal sealed class ConsoleWindow : IDisposable
{
    /// <summary>
    /// The same name is used to register the class, to create the window and to unregister the
    /// class in Dispose.
    /// </summary>
    private const string ClassName = "Dortelio.Console.Desktop";
    /// <summary>
    /// Child control IDs. They come back in the low word of WM_COMMAND and as
    /// DrawItemData.ControlId, so each must be unique within the window.
    /// </summary>
    private const int SearchId = 101, LevelId = 102, SourceId = 103, LogsId = 104, PauseId = 105, FollowId = 106,
        ClearId = 107, CopyId = 108, ExportId = 109, DetailsId = 110, ModsId = 111, CatalogId = 112, InputId = 113, SubmitId = 114;
    /// <summary>
    /// A null pipe means offline mode: Tick returns before any exchange is started.
    /// </summary>
    private readonly string? _pipe;
    private readonly string? _logPath;
    /// <summary>
    /// Holds the delegate handed to RegisterClassEx so it stays reachable for as long as native
    /// code may call it.
    /// </summary>
    private readonly Native.WindowProcedure _procedure;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Capped at 4096 entries by ApplySnapshot; the oldest are removed first.
    /// </summary>
    private readonly List<ConsoleEntry> _history = new(4096);
    /// <summary>
    /// Index i here is item i of the log list box; Draw, SelectedEntry and RefreshRows all depend
    /// on this mapping.
    /// </summary>
    private readonly List<ConsoleEntry> _visible = new(4096);
    /// <summary>
    /// Sorted, distinct source names. Source combo index i+1 maps to _sources[i], and index 0 is
    /// "All sources".
    /// </summary>
    private readonly List<string> _sources = [];
    private readonly List<string> _commandHistory = [];
    /// <summary>
    /// Every child created by Control, kept so CreateFonts can send the new fonts to each one after
    /// a DPI change.
    /// </summary>
    private readonly List<IntPtr> _controls = [];
    private readonly IntPtr _instance = Native.GetModuleHandle(null);
    private IntPtr _window, _search, _level, _source, _logs, _pause, _followButton, _clear, _copy, _exportButton,
        _details, _mods, _catalog, _input, _submit, _empty;
    /// <summary>
    /// Passed straight to GDI as COLORREF values.
    /// </summary>
    private const uint BackgroundColor = 0x18140Du, PanelColor = 0x262117u, TextColor = 0xECE9E2u, MutedColor = 0xB7AE9Bu,
        AccentColor = 0xC8DB64u, BorderColor = 0x494130u, AccentPanelColor = 0x45441Du, ErrorColor = 0x838CFCu,
        WarningColor = 0x84C8EDu;
    private IntPtr _backgroundBrush, _panelBrush, _borderBrush, _accentBrush, _selectionBrush,
        _font, _titleFont, _smallFont, _monoFont;
    /// <summary>
    /// At most one exchange is in flight, because Tick only starts a new one when this is null.
    /// </summary>
    private Task<ConsoleSnapshot>? _request;
    private Task<ConsoleEntry[]>? _fileRead;
    private Task? _export;
    private ConsoleCommandInfo? _pendingCommand;
    /// <summary>
    /// _pendingSession records the session seen when a command was staged; Tick refuses to send if
    /// the session has changed since.
    /// </summary>
    private string _pendingSession = "", _pendingArguments = "", _session = "", _phase = "Waiting for loader",
        _summary = "Connecting to the shared console…", _feedback = "",
        _commandDraft = "";
    /// <summary>
    /// _after is the highest entry id received and is sent as the read cursor. _nextRead is a
    /// TickCount64 deadline for the next poll. _dropped is reported by the loader, _trimmed counts
    /// entries no longer retained here, and _missed counts id gaps between snapshots.
    /// </summary>
    private long _after, _nextRead, _dropped, _trimmed, _missed;
    /// <summary>
    /// _historyIndex points into _commandHistory, where the value Count stands for the unsaved
    /// draft. _width, _height and the other layout fields are in 96-DPI units.
    /// </summary>
    private int _failures, _historyIndex = -1, _width, _height, _mainWidth, _sidebarX, _detailY, _logHeight, _dpi = 96,
        _exitCode;
    /// <summary>
    /// _updating suppresses HandleCommand while the list box is rebuilt. _confirming stops Tick
    /// from sending while the confirmation box is open. _outcomeUnknown stays set after a submit
    /// exchange fails, until the next Submit.
    /// </summary>
    private bool _follow = true, _connected, _ready, _paused, _submission, _disposed, _registered, _updating,
        _faulted, _confirming, _closeAfterExport, _outcomeUnknown;
    private ConsoleCommandInfo[] _commands = [];
    private string[] _modLines = [];

    /// <summary>
    /// Stores the mode inputs only; no window or GDI object exists until Run.
    /// </summary>
    internal ConsoleWindow(string? pipe, string? logPath)
    {
        _pipe = pipe;
        _logPath = logPath;
        // Binding the method group creates the delegate once, so the same instance is registered
        // and kept alive.
        _procedure = WindowProcedure;
        // In file mode the header starts with the file name instead of the connecting text.
        if (logPath is not null)
        {
            _phase = "Opening log file";
            _summary = Path.GetFileName(logPath);
        }
    }

    /// <summary>
    /// Builds the window and blocks in the message loop until WM_QUIT. It returns _exitCode, or 1
    /// if the window procedure faulted during creation.
    /// </summary>
    internal int Run()
    {
        // Sets the process's explicit AppUserModelID before any window exists; a failing HRESULT
        // is thrown.
        Marshal.ThrowExceptionForHR(Native.SetCurrentProcessExplicitAppUserModelID("SolmeRel.Dortelio.Console"));
        Native.SetProcessDpiAwarenessContext(Native.PerMonitorAwareV2);
        // The system DPI is a first estimate for the initial window size, taken at no less than
        // 96. For example, at 144 DPI Scale(1280) gives 1920.
        _dpi = Math.Max(96, unchecked((int)Native.GetDpiForSystem()));
        CreateBrushes();
        Native.WindowClass clazz = new()
        {
            Size = unchecked((uint)Marshal.SizeOf<Native.WindowClass>()), Procedure = _procedure, Instance = _instance,
            ClassName = ClassName, Background = _backgroundBrush, Cursor = Native.LoadCursor(IntPtr.Zero, 32512)
        };
        if (Native.RegisterClassEx(ref clazz) == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not register the console window.");
        _registered = true;
        int width = Scale(1280), height = Scale(850);
        Native.Rect work;
        // When the call succeeds, the size is clamped to the rectangle it returns, so a large
        // scale factor cannot make the window bigger than that area.
        if (Native.SystemParametersInfo(48, 0, out work, 0))
        {
            width = Math.Min(width, work.Right - work.Left);
            height = Math.Min(height, work.Bottom - work.Top);
        }
        // int.MinValue is the CW_USEDEFAULT value, so the system picks the position.
        _window = Native.CreateWindowEx(0, ClassName, "Dortelio Console",
            Native.WsClipChildren | Native.WsOverlappedWindow, int.MinValue, int.MinValue, width, height, IntPtr.Zero,
            IntPtr.Zero, _instance, IntPtr.Zero);
        if (_window == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not create the console window.");
        // Messages sent during CreateWindowEx may already have thrown; the catch block then
        // destroyed the window, so Run stops here.
        if (_faulted) return 1;
        // The per-window DPI replaces the system estimate; a non-positive result falls back to 96.
        _dpi = unchecked((int)Native.GetDpiForWindow(_window));
        if (_dpi <= 0) _dpi = 96;
        // Fonts must exist before CreateControls, because Control sends _font and the details and
        // input boxes receive _monoFont.
        CreateFonts();
        CreateControls();
        int immersive = 1;
        Native.DwmSetWindowAttribute(_window, Native.UseImmersiveDarkMode, ref immersive, sizeof(int));
        // WM_SIZE messages sent during creation were skipped because _search was still zero, so
        // the first real layout happens here.
        Layout();
        UpdateActions();
        // The file is read off the UI thread; Tick picks up the result when the task completes.
        if (_logPath is not null) _fileRead = Task.Run(() => LogFile.Read(_logPath, _lifetime.Token));
        // Timer id 1 fires every 100 ms and drives Tick; WmDestroy kills the same id.
        if (Native.SetTimer(_window, new UIntPtr(1), 100, IntPtr.Zero) == UIntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not start the console update timer.");
        Native.ShowWindow(_window, 4);
        Native.UpdateWindow(_window);
        int result;
        // GetMessage returns 0 for WM_QUIT, which ends the loop, and -1 on failure, which is
        // thrown below.
        while ((result = Native.GetMessage(out Native.Message message, IntPtr.Zero, 0, 0)) > 0)
        {
            // Keys are checked before IsDialogMessage, so Enter, the arrow keys, Escape and Ctrl+F
            // reach HandleKey before dialog navigation can consume them.
            if (HandleKey(message)) continue;
            // IsDialogMessage gives Tab navigation across the WS_TABSTOP children; messages it
            // handles are not dispatched again.
            if (!Native.IsDialogMessage(_window, ref message))
            {
                Native.TranslateMessage(ref message);
                Native.DispatchMessage(ref message);
            }
        }
        if (result < 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "The console message loop failed.");
        return _exitCode;
    }

    /// <summary>
    /// Every handler runs inside the try, so no managed exception crosses back into native code.
    /// </summary>
    private IntPtr WindowProcedure(IntPtr window, uint message, UIntPtr wParam, IntPtr lParam)
    {
        try
        {
            switch (message)
            {
                case Native.WmClose:
                    // Closing is deferred while an export runs: Tick destroys the window once the
                    // export task finishes.
                    if (_export is { IsCompleted: false })
                    {
                        _closeAfterExport = true;
                        _feedback = "Finishing the export before closing…";
                        Invalidate();
                        return IntPtr.Zero;
                    }
                    Native.DestroyWindow(window);
                    return IntPtr.Zero;
                // Cancelling _lifetime stops pending tasks. Zeroing _window turns Invalidate and
                // Layout into no-ops. PostQuitMessage ends the loop in Run with the current exit
                // code.
                case Native.WmDestroy:
                    Native.KillTimer(window, new UIntPtr(1));
                    _lifetime.Cancel();
                    _window = IntPtr.Zero;
                    Native.PostQuitMessage(_exitCode);
                    return IntPtr.Zero;
                case Native.WmSize:
                    // WM_SIZE also arrives during CreateWindowEx, before any child exists.
                    if (_search != IntPtr.Zero) Layout();
                    return IntPtr.Zero;
                case Native.WmGetMinMaxInfo:
                    Native.MinMaxInfo limits = Marshal.PtrToStructure<Native.MinMaxInfo>(lParam);
                    // Minimum size is given in 96-DPI units and scaled, so at 96 DPI it is 1000 by
                    // 660 pixels.
                    limits.MinTrackSize = new Native.Point { X = Scale(1000), Y = Scale(660) };
                    Marshal.StructureToPtr(limits, lParam, false);
                    return IntPtr.Zero;
                case Native.WmDpiChanged:
                    // The low word of wParam carries the new DPI; the checked cast throws into the
                    // catch block if the value does not fit.
                    _dpi = checked((int)(wParam & 0xFFFFUL));
                    // Fonts are rebuilt before the move so that the WM_SIZE sent by SetWindowPos
                    // and the Layout below both use the new scale.
                    CreateFonts();
                    Native.Rect suggested = Marshal.PtrToStructure<Native.Rect>(lParam);
                    // Applies the rectangle the system suggests in lParam for the new DPI.
                    Native.SetWindowPos(window, IntPtr.Zero, suggested.Left, suggested.Top, suggested.Right - suggested.Left,
                        suggested.Bottom - suggested.Top,
                        Native.SwpNoZorder | Native.SwpNoActivate);
                    Layout();
                    return IntPtr.Zero;
                case Native.WmPaint:
                    Paint(window);
                    return IntPtr.Zero;
                case Native.WmEraseBackground:
                    // Returning nonzero reports the background as erased; Paint fills the whole
                    // client area itself.
                    return new IntPtr(1);
                case Native.WmMeasureItem:
                    Native.MeasureItemData measure = Marshal.PtrToStructure<Native.MeasureItemData>(lParam);
                    // Sets the row height of the fixed owner-drawn list box to 28 units.
                    measure.ItemHeight = unchecked((uint)Scale(28));
                    Marshal.StructureToPtr(measure, lParam, false);
                    return new IntPtr(1);
                case Native.WmDrawItem:
                    // Draw handles both log rows and the owner-drawn buttons.
                    Draw(Marshal.PtrToStructure<Native.DrawItemData>(lParam));
                    return new IntPtr(1);
                case Native.WmColorEdit:
                case Native.WmColorListBox:
                case Native.WmColorStatic:
                case Native.WmColorButton:
                    // wParam is the child's device context. The returned brush paints the child
                    // background and stays owned by this window until DeleteBrushes.
                    _ = Native.SetTextColor((IntPtr)wParam, TextColor);
                    _ = Native.SetBkColor((IntPtr)wParam, PanelColor);
                    return _panelBrush;
                case Native.WmTimer:
                    Tick();
                    return IntPtr.Zero;
                case Native.WmCommand:
                    // The low word of wParam is the control id and the high word is the
                    // notification code. For example, 0x00010065 gives id 101 and notification 1.
                    HandleCommand(unchecked((int)(wParam.ToUInt64() & 0xFFFF)), unchecked((int)((wParam.ToUInt64() >> 16) & 0xFFFF)));
                    return IntPtr.Zero;
                default:
                    return Native.DefWindowProc(window, message, wParam, lParam);
            }
        }
        catch (Exception exception)
        {
            // Only the first exception is reported; later ones during teardown just return zero.
            if (!_faulted)
            {
                _faulted = true;
                _exitCode = 1;
                _ = Native.MessageBox(window,
                    "The console window could not continue.\n\n" + exception.Message,
                    "Dortelio Console", Native.MbIconError);
                Native.DestroyWindow(window);
            }
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// Runs every 100 ms in a fixed order: collect the file read, collect the export, apply a
    /// finished exchange, send a staged command, then start a poll if one is due.
    /// </summary>
    private void Tick()
    {
        if (_fileRead is { IsCompleted: true })
        {
            try
            {
                ConsoleEntry[] lines = _fileRead.GetAwaiter().GetResult();
                // In file mode this is the only place _history is filled.
                _history.AddRange(lines);
                // Example: 4096 lines whose last id is 5000 give _after 5000 and _trimmed 904,
                // which Paint reports as omitted history.
                _after = lines.Length == 0 ? 0 : lines[^1].Id;
                _trimmed = Math.Max(0, _after - lines.Length);
                _phase = "Offline log file";
                _summary = Path.GetFileName(_logPath) + " · read-only snapshot";
                _feedback = "Commands and live mod status are available when connected to the loader.";
                RefreshSources();
                RefreshRows();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OperationCanceledException)
            {
                _phase = "Could not open log";
                _summary = exception.Message;
            }
            // Clearing the task makes this branch run only once.
            _fileRead = null;
            Invalidate();
        }
        if (_export is { IsCompleted: true })
        {
            try
            {
                _export.GetAwaiter().GetResult();
                _feedback = "Visible entries exported.";
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _feedback = "Export failed: " + exception.Message;
            }
            _export = null;
            // Completes a close that WmClose deferred; return is needed because _window is now
            // zero.
            if (_closeAfterExport)
            {
                Native.DestroyWindow(_window);
                return;
            }
            UpdateActions();
            Invalidate();
        }
        // Offline mode never talks to a loader.
        if (_pipe is null) return;
        if (_request is { IsCompleted: true })
        {
            // Captured before the flag is reset below, so the completion is reported as a submit
            // result.
            bool submitted = _submission;
            try
            {
                ConsoleSnapshot snapshot = _request.GetAwaiter().GetResult();
                // A malformed snapshot throws InvalidDataException and is handled like a lost
                // connection.
                ValidateSnapshot(snapshot);
                ApplySnapshot(snapshot);
                _failures = 0;
                _connected = true;
                // Feedback after a submit prefers the loader's Detail text, then the Accepted
                // flag.
                if (submitted) _feedback = snapshot.Detail.Length != 0 ? snapshot.Detail : snapshot.Accepted ? "Command queued. Watch the log for its result." : "Command rejected by the loader.";
                // If the loader holds entries past those received, the next read starts at once;
                // otherwise it waits 250 ms.
                _nextRead = Environment.TickCount64 + (snapshot.LastId > _after ? 0 : 250);
            }
            catch (Exception exception) when (exception is IOException or TimeoutException or OperationCanceledException
                                                or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException)
            {
                _connected = false;
                _ready = false;
                _phase = "Disconnected";
                _summary = "Retaining the last view · reconnecting to the same loader";
                // A submit that loses its response stays flagged until the next Submit clears it.
                _outcomeUnknown |= submitted;
                _feedback = _outcomeUnknown
                    ? "Command outcome unknown: the response was lost. Check the log before submitting again."
                    : "Connection unavailable: " + exception.Message;
                // A command staged during a failed exchange is dropped rather than sent on a
                // connection that just failed.
                if (_pendingCommand is not null)
                {
                    _pendingCommand = null;
                    _feedback = "The connection was lost before sending your command. Review the connection before submitting again.";
                }
                // Backoff doubles per failure and caps at 5 failures and 5000 ms: 1 failure gives
                // 500 ms, 2 give 1000, 3 give 2000, 4 give 4000, and 5 give 8000 capped to 5000.
                _failures = Math.Min(_failures + 1, 5);
                _nextRead = Environment.TickCount64 + Math.Min(5000, 250 * (1 << _failures));
            }
            _request = null;
            _submission = false;
            UpdateActions();
            Invalidate();
        }
        // A staged command is sent only when no exchange is in flight and no confirmation dialog
        // is open.
        if (_request is null && _pendingCommand is not null && !_confirming)
        {
            ConsoleCommandInfo command = _pendingCommand;
            _pendingCommand = null;
            // Conditions are checked again because earlier Ticks may have dropped the connection,
            // changed the session or replaced the catalog; Contains uses the command type's
            // equality.
            if (_connected && _ready && _session == _pendingSession && _commands.Contains(command))
            {
                _submission = true;
                // The submit exchange also returns a snapshot, and the completion branch applies
                // it like a read.
                _request = ConsoleWire.ExchangeAsync(_pipe, new ConsoleRequest("submit", _after, 256, command.Name,
                    command.RequiresConfirmation, _pendingArguments), _lifetime.Token);
                _feedback = "Submitting " + command.Name + "…";
            }
            else
            {
                _feedback = "The loader or command state changed before sending. Review the catalog and submit again.";
            }
            UpdateActions();
            Invalidate();
        }
        // Polls only when idle and the backoff or read deadline has passed.
        if (_request is null && !_confirming && Environment.TickCount64 >= _nextRead)
            _request = ConsoleWire.ExchangeAsync(_pipe, new ConsoleRequest("read", _after, 256, "", false, ""), _lifetime.Token);
    }

    /// <summary>
    /// Rejects a snapshot with any null field or element, or with more than 256 entries, 512
    /// commands or 512 mods, before ApplySnapshot reads it.
    /// </summary>
    private static void ValidateSnapshot(ConsoleSnapshot snapshot)
    {
        if (snapshot.SessionId is null || snapshot.Phase is null || snapshot.Summary is null || snapshot.Detail is null
            || snapshot.Entries is null || snapshot.Commands is null || snapshot.Mods is null || snapshot.Entries.Length > 256
            || snapshot.Commands.Length > 512 || snapshot.Mods.Length > 512 || snapshot.Entries.Any(entry =>
                entry is null || entry.Message is null || entry.Source is null || entry.Level is null)
            || snapshot.Commands.Any(command => command is null || command.Name is null || command.Description is null)
            || snapshot.Mods.Any(mod => mod is null))
            throw new InvalidDataException("The loader returned an invalid console snapshot.");
    }

    /// <summary>
    /// Merges one snapshot into local state. A new session id resets the view. Otherwise it appends
    /// new entries, trims to 4096, syncs the catalog and mod text, and updates rows either fully or
    /// incrementally.
    /// </summary>
    private void ApplySnapshot(ConsoleSnapshot snapshot)
    {
        // The first snapshot, while _session is still empty, is treated as a continuation.
        if (_session.Length != 0 && !string.Equals(_session, snapshot.SessionId, StringComparison.Ordinal))
        {
            // On a new session the snapshot's own entries are not kept; _after is reset to 0, so
            // the next read starts from the beginning of the new session, and _ready stays false
            // until then.
            _history.Clear();
            _after = _trimmed = _missed = _dropped = 0;
            _ready = false;
            _commands = [];
            _modLines = [];
            _ = Native.SendMessage(_catalog, Native.CbReset, UIntPtr.Zero, 0);
            Native.SetWindowText(_mods, "Waiting for the new loader session.");
            _session = snapshot.SessionId;
            _feedback = "A new loader session started.";
            _phase = snapshot.Phase;
            _summary = snapshot.Summary;
            RefreshSources();
            RefreshRows(true);
            return;
        }
        _session = snapshot.SessionId;
        _phase = snapshot.Phase;
        _summary = snapshot.Summary;
        _ready = snapshot.Ready;
        _dropped = snapshot.Dropped;
        // Counts ids skipped between snapshots. For example, with _after at 100 and FirstId at
        // 105, entries 101 to 104 are counted as 4 missed. Nothing is counted while _after is
        // still 0.
        if (_after > 0 && snapshot.FirstId > _after + 1) _missed += snapshot.FirstId - _after - 1;
        int first = _history.Count;
        foreach (ConsoleEntry entry in snapshot.Entries)
        {
            // Entries at or below the cursor are duplicates of ones already held and are skipped.
            if (entry.Id <= _after) continue;
            _history.Add(entry);
            _after = entry.Id;
        }
        bool changed = _history.Count != first, trimmed = false;
        // Example: 4000 retained plus 200 new gives 4200, so the 104 oldest are removed.
        if (_history.Count > 4096)
        {
            int count = _history.Count - 4096;
            _history.RemoveRange(0, count);
            _trimmed += count;
            trimmed = true;
        }
        // The catalog is rebuilt only when the command list changes. The previous selection is
        // kept by name; if it is gone, index 0 is selected.
        if (!_commands.AsSpan().SequenceEqual(snapshot.Commands))
        {
            string? selected = SelectedCommand()?.Name;
            _commands = snapshot.Commands;
            _ = Native.SendMessage(_catalog, Native.CbReset, UIntPtr.Zero, 0);
            foreach (ConsoleCommandInfo command in _commands)
                _ = Native.SendText(_catalog, Native.CbAddString, UIntPtr.Zero, command.Name + (command.Enabled ? "" : " · unavailable"));
            int found = Array.FindIndex(_commands, command => command.Name == selected);
            _ = Native.SendMessage(_catalog, Native.CbSetCurSel, new UIntPtr((uint)Math.Max(0, found)), 0);
        }
        if (!_modLines.AsSpan().SequenceEqual(snapshot.Mods))
        {
            _modLines = snapshot.Mods;
            Native.SetWindowText(_mods, _modLines.Length == 0 ? "No mod status has been published." : string.Join("\r\n\r\n", _modLines));
        }
        // Trimming shifts _history indices, so the filtered view must be rebuilt rather than
        // appended.
        if (!changed) return;
        if (trimmed)
        {
            RefreshSources();
            RefreshRows();
            return;
        }
        // A new source name means the source combo needs rebuilding before rows are added.
        for (int index = first; index < _history.Count; index++)
        {
            if (!_sources.Contains(_history[index].Source))
            {
                RefreshSources();
                break;
            }
        }
        AppendRows(first);
    }

    /// <summary>
    /// Rebuilds the source combo from all sources in _history, keeping the selected name when it
    /// still exists.
    /// </summary>
    private void RefreshSources()
    {
        int old = unchecked((int)Native.SendMessage(_source, Native.CbGetCurSel, UIntPtr.Zero, 0));
        // Reads the current selection before the list is replaced; index 0 ("All sources") maps to
        // the empty string.
        string selected = old > 0 && old <= _sources.Count ? _sources[old - 1] : "";
        string[] latest = _history.Select(entry => entry.Source).Distinct(StringComparer.Ordinal).OrderBy(source => source, StringComparer.Ordinal)
            .ToArray();
        // Returns early when nothing changed, so the combo is not reset on every new entry.
        if (_sources.SequenceEqual(latest)) return;
        _sources.Clear();
        _sources.AddRange(latest);
        _ = Native.SendMessage(_source, Native.CbReset, UIntPtr.Zero, 0);
        _ = Native.SendText(_source, Native.CbAddString, UIntPtr.Zero, "All sources");
        foreach (string source in _sources) _ = Native.SendText(_source, Native.CbAddString, UIntPtr.Zero, source);
        // IndexOf returns -1 for a vanished or empty name, so +1 selects "All sources".
        _ = Native.SendMessage(_source, Native.CbSetCurSel, new UIntPtr((uint)(_sources.IndexOf(selected) + 1)), 0);
    }

    /// <summary>
    /// Rebuilds _visible and the list box from the whole of _history. Pausing skips this unless
    /// force is set by a filter change, a clear or a new session. The selected row and the top row
    /// are restored by entry id.
    /// </summary>
    private void RefreshRows(bool force = false)
    {
        if (_paused && !force) return;
        long? selectedId = SelectedEntry()?.Id;
        int topIndex = unchecked((int)Native.SendMessage(_logs, Native.LbGetTopIndex, UIntPtr.Zero, 0));
        // The top row is remembered by id because its index changes when the filter or history
        // changes.
        long topId = topIndex >= 0 && topIndex < _visible.Count ? _visible[topIndex].Id : 0;
        var filter = ReadFilter();
        _visible.Clear();
        foreach (ConsoleEntry entry in _history)
            if (Matches(entry, filter)) _visible.Add(entry);
        // Rebuilding fires list box notifications; _updating stops HandleCommand from reacting to
        // them, for example by turning off follow.
        _updating = true;
        // Drawing is turned off during the bulk add and turned back on, with an invalidate,
        // afterwards.
        _ = Native.SendMessage(_logs, Native.WmSetRedraw, UIntPtr.Zero, 0);
        _ = Native.SendMessage(_logs, Native.LbResetContent, UIntPtr.Zero, 0);
        foreach (ConsoleEntry entry in _visible) _ = Native.SendText(_logs, Native.LbAddString, UIntPtr.Zero, RowText(entry));
        int selected = _visible.FindIndex(entry => entry.Id == selectedId);
        // An id that is no longer visible gives -1, which passes as the maximum uint and leaves no
        // row selected.
        _ = Native.SendMessage(_logs, Native.LbSetCurSel, new UIntPtr(unchecked((uint)selected)), 0);
        // Following scrolls to the last full page. Example: 500 visible entries with 20 rows
        // showing gives a top index of 480.
        if (_follow && _visible.Count != 0)
            _ = Native.SendMessage(_logs, Native.LbSetTopIndex, new UIntPtr((uint)Math.Max(0, _visible.Count - VisibleRowCount())), 0);
        else
            _ = Native.SendMessage(_logs, Native.LbSetTopIndex, new UIntPtr((uint)Math.Max(0, _visible.FindIndex(entry => entry.Id == topId))), 0);
        _ = Native.SendMessage(_logs, Native.WmSetRedraw, new UIntPtr(1), 0);
        _ = Native.InvalidateRect(_logs, IntPtr.Zero, true);
        Native.SetWindowText(_empty, _history.Count == 0 ? "This view is empty." : "No entries match the current filters.");
        // The placeholder label shows only when the filtered view is empty, with text that tells
        // an empty history from an empty filter result.
        _ = Native.ShowWindow(_empty, _visible.Count == 0 ? 4 : Native.SwHide);
        _updating = false;
        ShowDetails();
        UpdateActions();
        Invalidate();
    }

    /// <summary>
    /// Adds history entries from index first onward that pass the current filter. This assumes
    /// _visible already matches that filter for the earlier entries.
    /// </summary>
    private void AppendRows(int first)
    {
        // While paused, new entries stay only in _history; Resume rebuilds the view.
        if (_paused) return;
        var filter = ReadFilter();
        int old = _visible.Count;
        for (int index = first; index < _history.Count; index++)
            if (Matches(_history[index], filter)) _visible.Add(_history[index]);
        if (_visible.Count == old) return;
        _updating = true;
        _ = Native.SendMessage(_logs, Native.WmSetRedraw, UIntPtr.Zero, 0);
        for (int index = old; index < _visible.Count; index++) _ = Native.SendText(_logs, Native.LbAddString, UIntPtr.Zero, RowText(_visible[index]));
        if (_follow)
            _ = Native.SendMessage(_logs, Native.LbSetTopIndex, new UIntPtr((uint)Math.Max(0, _visible.Count - VisibleRowCount())), 0);
        _ = Native.SendMessage(_logs, Native.WmSetRedraw, new UIntPtr(1), 0);
        _ = Native.InvalidateRect(_logs, IntPtr.Zero, true);
        _ = Native.ShowWindow(_empty, Native.SwHide);
        _updating = false;
        UpdateActions();
        Invalidate();
    }

    /// <summary>
    /// Reads the filter from the controls on every call. The level is the combo index from 0 to 4,
    /// and the source is empty for "All sources".
    /// </summary>
    private (string Search, int Level, string Source) ReadFilter()
    {
        int sourceIndex = unchecked((int)Native.SendMessage(_source, Native.CbGetCurSel, UIntPtr.Zero, 0));
        return (Text(_search).Trim(), unchecked((int)Native.SendMessage(_level, Native.CbGetCurSel, UIntPtr.Zero, 0)),
            sourceIndex > 0 && sourceIndex <= _sources.Count ? _sources[sourceIndex - 1] : "");
    }

    /// <summary>
    /// Source must match exactly by ordinal comparison. Search is a case-insensitive substring
    /// match against the message, the source or the level.
    /// </summary>
    private static bool Matches(ConsoleEntry entry, (string Search, int Level, string Source) filter) =>
        (filter.Source.Length == 0 || filter.Source == entry.Source) && MatchesLevel(entry.Level, filter.Level)
        && (filter.Search.Length == 0 || entry.Message.Contains(filter.Search, StringComparison.OrdinalIgnoreCase)
            || entry.Source.Contains(filter.Search, StringComparison.OrdinalIgnoreCase)
            || entry.Level.Contains(filter.Search, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Maps level combo indices: 1 is error or fatal, 2 is warning, 3 is any level outside the
    /// three groups, and 4 is debug or trace. Any other index, including 0 and -1, matches
    /// everything. For example, "Notice" matches only 0 and 3.
    /// </summary>
    private static bool MatchesLevel(string level, int filter)
    {
        bool error = level.Equals("Error", StringComparison.OrdinalIgnoreCase) || level.Equals("Fatal", StringComparison.OrdinalIgnoreCase);
        bool warning = level.Equals("Warning", StringComparison.OrdinalIgnoreCase) || level.Equals("Warn", StringComparison.OrdinalIgnoreCase);
        bool diagnostic = level.Equals("Debug", StringComparison.OrdinalIgnoreCase) || level.Equals("Trace", StringComparison.OrdinalIgnoreCase);
        return filter switch { 1 => error, 2 => warning, 3 => !error && !warning && !diagnostic, 4 => diagnostic, _ => true };
    }

    /// <summary>
    /// Routes WM_COMMAND by control id. It is ignored while a rebuild is in progress, and filter
    /// changes force a rebuild even while paused.
    /// </summary>
    private void HandleCommand(int id, int notification)
    {
        if (_updating) return;
        switch (id)
        {
            case SearchId when notification == Native.EnChange: RefreshRows(true); break;
            case LevelId when notification == Native.CbnSelChange: RefreshRows(true); break;
            case SourceId when notification == Native.CbnSelChange: RefreshRows(true); break;
            // Picking a row stops follow, so new entries do not scroll the selection away.
            case LogsId when notification == Native.LbnSelChange:
                _follow = false;
                Native.SetWindowText(_followButton, "Follow");
                ShowDetails();
                break;
            // Resuming rebuilds the rows so entries that arrived while paused appear.
            case PauseId:
                _paused = !_paused;
                Native.SetWindowText(_pause, _paused ? "Resume" : "Pause");
                if (!_paused) RefreshRows();
                Invalidate();
                break;
            // Turning follow on also clears pause, since following a frozen view would not scroll.
            case FollowId:
                _follow = !_follow;
                Native.SetWindowText(_followButton, _follow ? "Following" : "Follow");
                if (_follow)
                {
                    _paused = false;
                    Native.SetWindowText(_pause, "Pause");
                    RefreshRows();
                }
                break;
            // Only the local list is cleared; _after is unchanged, so the cleared entries are not
            // fetched again.
            case ClearId:
                _history.Clear();
                RefreshSources();
                RefreshRows(true);
                _feedback = "This window was cleared. Shared history and the disk log are unchanged.";
                break;
            case CopyId:
                CopyEntry();
                break;
            case ExportId:
                Export();
                break;
            // Selecting a catalog entry fills the input with the command name.
            case CatalogId when notification == Native.CbnSelChange:
                ConsoleCommandInfo? selected = SelectedCommand();
                if (selected is not null) Native.SetWindowText(_input, selected.Name);
                Invalidate();
                break;
            case SubmitId:
                Submit();
                break;
        }
        // Repaints the status area, since most cases change _feedback or flags that Paint shows.
        Invalidate();
    }

    /// <summary>
    /// Runs on raw WM_KEYDOWN messages before dispatch; returning true swallows the key.
    /// </summary>
    private bool HandleKey(Native.Message message)
    {
        if (message.Id != Native.WmKeyDown) return false;
        IntPtr focus = Native.GetFocus();
        int key = unchecked((int)message.WParam);
        // GetKeyState reports a held key through a negative value.
        if (Native.GetKeyState(Native.VkControl) < 0 && key == 'F')
        {
            _ = Native.SetFocus(_search);
            _ = Native.SendMessage(_search, Native.EmSetSel, UIntPtr.Zero, -1);
            return true;
        }
        if (Native.GetKeyState(Native.VkControl) < 0 && key == 'C' && focus == _logs)
        {
            CopyEntry();
            return true;
        }
        if (focus == _input)
        {
            if (key == Native.VkReturn)
            {
                Submit();
                return true;
            }
            // Up and Down walk the command history. Index Count is the draft, which is saved when
            // leaving it. With 3 entries at index 3, Up shows entry 2, and Down from 3 stays on
            // the draft because of the clamp.
            if ((key == Native.VkUp || key == Native.VkDown) && _commandHistory.Count > 0)
            {
                if (_historyIndex == _commandHistory.Count) _commandDraft = Text(_input);
                _historyIndex = Math.Clamp(_historyIndex + (key == Native.VkUp ? -1 : 1), 0, _commandHistory.Count);
                Native.SetWindowText(_input, _historyIndex == _commandHistory.Count ? _commandDraft : _commandHistory[_historyIndex]);
                // Applies an EM_SETSEL with start and end of -1 after the text is replaced.
                _ = Native.SendMessage(_input, Native.EmSetSel, unchecked((UIntPtr)(-1)), -1);
                return true;
            }
        }
        // Clearing the search text raises EN_CHANGE, which rebuilds the rows.
        if (key == Native.VkEscape && focus == _search)
        {
            Native.SetWindowText(_search, "");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Checks and stages a command but does not send it; Tick sends it later.
    /// </summary>
    private void Submit()
    {
        if (!_connected || !_ready || _pipe is null)
        {
            _feedback = "Commands require a live connection and a ready loader.";
            Invalidate();
            return;
        }
        if (_submission || _pendingCommand is not null)
        {
            _feedback = "A command is being submitted. Wait for the loader response.";
            Invalidate();
            return;
        }
        string line = Text(_input).Trim();
        // The name is everything before the first space or tab. For example, "reload  mods x"
        // gives the name "reload" and the arguments "mods x".
        int separator = line.IndexOfAny([' ', '\t']);
        string name = separator < 0 ? line : line[..separator];
        string arguments = separator < 0 ? "" : line[(separator + 1)..].Trim();
        // Names must match exactly, including case.
        ConsoleCommandInfo? command = _commands.FirstOrDefault(item => item.Name.Equals(name, StringComparison.Ordinal));
        if (command is null || !command.Enabled || (arguments.Length != 0 && !command.AcceptsArguments))
        {
            _feedback = command is null
                ? "Choose an exact command name from the command catalog."
                : !command.Enabled
                    ? "This command is currently unavailable."
                    : "This command does not take arguments.";
            Invalidate();
            return;
        }
        string invocation = arguments.Length == 0 ? command.Name : command.Name + " " + arguments;
        string session = _session;
        if (command.RequiresConfirmation)
        {
            // MessageBox runs its own modal loop in which the timer keeps calling Tick;
            // _confirming keeps Tick from starting exchanges meanwhile.
            _confirming = true;
            try
            {
                if (Native.MessageBox(_window, command.Description + "\n\nRun “" + invocation + "”?", "Confirm console command",
                    Native.MbIconQuestion | Native.MbYesNo | Native.MbDefButton2) != Native.IdYes) return;
            }
            finally { _confirming = false; }
        }
        // Checked again after the dialog, because Ticks during it may have changed the connection,
        // session or catalog.
        if (!_connected || !_ready || _session != session || !_commands.Contains(command))
        {
            _feedback = "The connection or command state changed. Review the catalog and submit again.";
            Invalidate();
            return;
        }
        _pendingCommand = command;
        _pendingSession = _session;
        _pendingArguments = arguments;
        _outcomeUnknown = false;
        // Consecutive repeats are not stored twice, and the list keeps only the newest 100
        // invocations.
        if (_commandHistory.Count == 0 || _commandHistory[^1] != invocation) _commandHistory.Add(invocation);
        if (_commandHistory.Count > 100) _commandHistory.RemoveAt(0);
        _historyIndex = _commandHistory.Count;
        _commandDraft = "";
        Native.SetWindowText(_input, "");
        _feedback = "Preparing " + command.Name + "…";
        UpdateActions();
        Invalidate();
    }

    /// <summary>
    /// Maps the list box selection to _visible; no selection or an out-of-range index gives null.
    /// </summary>
    private ConsoleEntry? SelectedEntry()
    {
        int index = unchecked((int)Native.SendMessage(_logs, Native.LbGetCurSel, UIntPtr.Zero, 0));
        return index < 0 || index >= _visible.Count ? null : _visible[index];
    }

    private ConsoleCommandInfo? SelectedCommand()
    {
        int index = unchecked((int)Native.SendMessage(_catalog, Native.CbGetCurSel, UIntPtr.Zero, 0));
        return index < 0 || index >= _commands.Length ? null : _commands[index];
    }

    private void ShowDetails()
    {
        ConsoleEntry? entry = SelectedEntry();
        Native.SetWindowText(_details, entry is null ? "Select an entry to inspect its full message." : FormatEntry(entry));
        _ = Native.EnableWindow(_copy, entry is not null);
        _ = Native.InvalidateRect(_copy, IntPtr.Zero, true);
    }

    /// <summary>
    /// Enables controls from connection and task state. The owner-drawn buttons are invalidated
    /// because Draw colours them by enabled state.
    /// </summary>
    private void UpdateActions()
    {
        _ = Native.EnableWindow(_input, _connected && _ready);
        _ = Native.EnableWindow(_catalog, _connected && _ready && _commands.Length != 0);
        _ = Native.EnableWindow(_submit, _connected && _ready && !_submission && _pendingCommand is null);
        _ = Native.EnableWindow(_exportButton, _visible.Count != 0 && _export is null);
        _ = Native.EnableWindow(_copy, SelectedEntry() is not null);
        _ = Native.InvalidateRect(_submit, IntPtr.Zero, true);
        _ = Native.InvalidateRect(_exportButton, IntPtr.Zero, true);
    }

    private static string Text(IntPtr control)
    {
        // Capacity is the text length plus one for the terminating null that GetWindowText writes.
        StringBuilder builder = new(Native.GetWindowTextLength(control) + 1);
        Native.GetWindowText(control, builder, builder.Capacity);
        return builder.ToString();
    }

    /// <summary>
    /// DateTimeOffset.MinValue marks an unknown time and is shown as a dash; other times are
    /// converted to local time.
    /// </summary>
    private static string Time(ConsoleEntry entry) => entry.Timestamp == DateTimeOffset.MinValue ? "—"
        : entry.Timestamp.ToLocalTime().ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);

    private static string RowText(ConsoleEntry entry)
    {
        // Truncates to 1024 characters and flattens line breaks and tabs so each row stays on one
        // line.
        string message = entry.Message.AsSpan(0, Math.Min(1 << 10, entry.Message.Length)).ToString().Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        return Time(entry) + "  " + entry.Level + "  " + entry.Source + "  " + message;
    }

    /// <summary>
    /// Normalizes all line breaks to CRLF for the edit control, the clipboard and export. For
    /// example, "a\nb\r\nc" becomes "a\r\nb\r\nc".
    /// </summary>
    private static string FormatEntry(ConsoleEntry entry)
    {
        string time = entry.Timestamp == DateTimeOffset.MinValue ? "Time unavailable" : entry.Timestamp.ToString("O", CultureInfo.InvariantCulture);
        return "[" + time + "] [" + entry.Level + ": " + entry.Source + "]\r\n"
            + entry.Message.Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\n", "\r\n", StringComparison.Ordinal);
    }

    /// <summary>
    /// Converts 96-DPI units to device pixels. For example, 28 at 120 DPI becomes 35.
    /// </summary>
    private int Scale(int value) => (int)Math.Round(value * _dpi / 96d);

    /// <summary>
    /// Becomes a no-op once the window is destroyed, since WmDestroy zeroes _window.
    /// </summary>
    private void Invalidate() { if (_window != IntPtr.Zero) _ = Native.InvalidateRect(_window, IntPtr.Zero, false); }

    /// <summary>
    /// Cancels and destroys the window first, then deletes fonts and brushes after the controls
    /// that use them are gone.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _lifetime.Cancel();
        if (_window != IntPtr.Zero) _ = Native.DestroyWindow(_window);
        List<Task> running = [];
        if (_request is not null) running.Add(_request);
        if (_fileRead is not null) running.Add(_fileRead);
        if (_export is not null) running.Add(_export);
        // _lifetime is disposed only after every outstanding task finishes, so tasks never see a
        // disposed token source.
        _ = Task.WhenAll(running).ContinueWith(task =>
        {
            // Reading Exception marks any task failure as observed.
            _ = task.Exception;
            _lifetime.Dispose();
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        DeleteFonts();
        if (_registered) _ = Native.UnregisterClass(ClassName, _instance);
        DeleteBrushes();
        // Keeps the procedure delegate alive until this point, after the window is destroyed and
        // the class is unregistered.
        GC.KeepAlive(_procedure);
    }

    /// <summary>
    /// Copies the selected entry as Unicode text; failures are shown in _feedback rather than
    /// thrown.
    /// </summary>
    private void CopyEntry()
    {
        ConsoleEntry? entry = SelectedEntry();
        if (entry is null) return;
        if (!Native.OpenClipboard(_window))
        {
            _feedback = "The clipboard is busy. Try copying again.";
            Invalidate();
            return;
        }
        IntPtr memory = IntPtr.Zero;
        try
        {
            // UTF-16 with a terminating null, the layout that Unicode clipboard text requires.
            byte[] bytes = Encoding.Unicode.GetBytes(FormatEntry(entry) + "\0");
            memory = Native.GlobalAlloc(Native.GmemMoveable, unchecked((UIntPtr)bytes.Length));
            if (memory == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not allocate clipboard data.");
            IntPtr locked = Native.GlobalLock(memory);
            if (locked == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not access clipboard data.");
            try { Marshal.Copy(bytes, 0, locked, bytes.Length); }
            finally { _ = Native.GlobalUnlock(memory); }
            if (!Native.EmptyClipboard() || Native.SetClipboardData(Native.ClipboardUnicodeText, memory) == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not copy the selected log entry.");
            // After a successful SetClipboardData the system owns the memory, so the finally block
            // must not free it.
            memory = IntPtr.Zero;
            _feedback = "Selected entry copied.";
        }
        catch (Win32Exception exception) { _feedback = exception.Message; }
        finally
        {
            if (memory != IntPtr.Zero) _ = Native.GlobalFree(memory);
            // The clipboard is closed on every path once it has been opened.
            _ = Native.CloseClipboard();
        }
        Invalidate();
    }

    /// <summary>
    /// Shows a save dialog, copies the visible entries and writes them on a background task that
    /// Tick later collects.
    /// </summary>
    private void Export()
    {
        if (_visible.Count == 0 || _export is not null) return;
        Native.OpenFileName file = new()
        {
            Owner = _window,
            Filter = "Text log (*.txt)\0*.txt\0All files (*.*)\0*.*\0\0", FilterIndex = 1,
            File = new StringBuilder("Dortelio-console-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt", 32768),
            MaxFile = 32768, Title = "Export visible log entries", DefaultExtension = "txt",
            Flags = Native.OfnOverwritePrompt | Native.OfnNoChangeDir | Native.OfnPathMustExist | Native.OfnExplorer
        };
        // False with an extended error of 0 means the user cancelled; any other code is shown in
        // hex.
        if (!Native.GetSaveFileName(ref file))
        {
            uint error = Native.CommDlgExtendedError();
            if (error != 0) _feedback = "The export dialog could not open (" + error.ToString("X") + ").";
            Invalidate();
            return;
        }
        // The copy keeps the background writer from reading _visible while the UI thread changes
        // it.
        ConsoleEntry[] entries = _visible.ToArray();
        string path = file.File.ToString();
        _export = Task.Run(async () =>
        {
            // Overwrites the chosen file as UTF-8 without a byte order mark.
            await using StreamWriter writer = new(path, false, new UTF8Encoding(false));
            foreach (ConsoleEntry entry in entries) await writer.WriteLineAsync(FormatEntry(entry)).ConfigureAwait(false);
        });
        _feedback = "Exporting " + entries.Length.ToString("N0") + " visible entries…";
        UpdateActions();
        Invalidate();
    }

    /// <summary>
    /// Called once from Run before the class is registered, because the class background uses
    /// _backgroundBrush.
    /// </summary>
    private void CreateBrushes()
    {
        _backgroundBrush = Brush(BackgroundColor);
        _panelBrush = Brush(PanelColor);
        _borderBrush = Brush(BorderColor);
        _accentBrush = Brush(AccentColor);
        _selectionBrush = Brush(AccentPanelColor);
    }

    private static IntPtr Brush(uint color)
    {
        IntPtr brush = Native.CreateSolidBrush(color);
        if (brush == IntPtr.Zero) throw new Win32Exception("Could not allocate a console drawing brush.");
        return brush;
    }

    /// <summary>
    /// Creates all four fonts first; if one fails, the partial set is deleted and the old fonts
    /// stay in place. The controls are switched to the new fonts before the old ones are deleted,
    /// so no control is left holding a deleted font.
    /// </summary>
    private void CreateFonts()
    {
        IntPtr[] previous = [_font, _titleFont, _smallFont, _monoFont];
        IntPtr[] created = new IntPtr[4];
        try
        {
            created[0] = Font(14, Native.FwNormal, "Segoe UI");
            created[1] = Font(27, 600, "Segoe UI");
            created[2] = Font(12, Native.FwNormal, "Segoe UI");
            created[3] = Font(13, Native.FwNormal, "Consolas");
        }
        catch
        {
            foreach (IntPtr item in created)
                if (item != IntPtr.Zero) Native.DeleteObject(item);
            throw;
        }
        _font = created[0];
        _titleFont = created[1];
        _smallFont = created[2];
        _monoFont = created[3];
        foreach (IntPtr control in _controls)
            _ = Native.SendMessage(control, Native.WmSetFont, (UIntPtr)(control == _details || control == _input ? _monoFont : _font), 1);
        // A fixed owner-drawn list box measures its rows only once, so the row height is set again
        // after a DPI change.
        if (_logs != IntPtr.Zero) _ = Native.SendMessage(_logs, Native.LbSetItemHeight, UIntPtr.Zero, Scale(28));
        foreach (IntPtr item in previous)
            if (item != IntPtr.Zero) Native.DeleteObject(item);
    }

    private IntPtr Font(int pixels, int weight, string face)
    {
        // A negative height requests the character height in pixels, scaled from 96-DPI units.
        IntPtr font = Native.CreateFont(-Scale(pixels), 0, 0, 0, weight, 0, 0, 0, Native.DefaultCharset, 0, 0, Native.ClearTypeQuality, 0, face);
        if (font == IntPtr.Zero) throw new Win32Exception("Could not allocate a console font.");
        return font;
    }

    /// <summary>
    /// Creates the children in tab order with their initial text, limits and combo items; Layout
    /// positions them afterwards.
    /// </summary>
    private void CreateControls()
    {
        _search = Control("EDIT", "", SearchId, Native.WsTabStop | Native.EsAutoHorizontalScroll, border: true);
        _ = Native.SendText(_search, Native.EmSetCueBanner, UIntPtr.Zero, "Search messages or sources   ·   Ctrl+F");
        _ = Native.SendMessage(_search, Native.EmSetLimitText, new UIntPtr(2048), 0);
        _level = Combo(LevelId);
        foreach (string item in new[] { "All levels", "Errors / fatal", "Warnings", "Info / message", "Debug / trace" })
            _ = Native.SendText(_level, Native.CbAddString, UIntPtr.Zero, item);
        _ = Native.SendMessage(_level, Native.CbSetCurSel, UIntPtr.Zero, 0);
        _source = Combo(SourceId);
        _ = Native.SendText(_source, Native.CbAddString, UIntPtr.Zero, "All sources");
        _ = Native.SendMessage(_source, Native.CbSetCurSel, UIntPtr.Zero, 0);
        _pause = Button("Pause", PauseId);
        _followButton = Button("Following", FollowId);
        _clear = Button("Clear view", ClearId);
        _copy = Button("Copy entry", CopyId);
        _exportButton = Button("Export view", ExportId);
        // The list box is owner-drawn with fixed-height rows, keeps strings and sends
        // LBN_SELCHANGE notifications to HandleCommand.
        _logs = Control("LISTBOX", "Log entries", LogsId, Native.WsVscroll | Native.WsTabStop | Native.LbsOwnerDrawFixed | Native.LbsNoIntegralHeight | Native.LbsHasStrings | Native.LbsNotify);
        _ = Native.SendMessage(_logs, Native.LbSetItemHeight, UIntPtr.Zero, Scale(28));
        _empty = Control("STATIC", _logPath is null ? "Waiting for log entries…" : "Opening log file…", 0, 1);
        _details = Control("EDIT", "Select an entry to inspect its full message.", DetailsId, Native.WsTabStop | Native.EsMultiline | Native.EsReadOnly | Native.EsAutoVerticalScroll | Native.WsVscroll, border: true);
        _ = Native.SendMessage(_details, Native.EmSetLimitText, new UIntPtr(1 << 17), 0);
        _mods = Control("EDIT", _logPath is null ? "Waiting for the loader to publish mod status." : "Mod status is unavailable in an offline log file.", ModsId,
            Native.WsTabStop | Native.EsMultiline | Native.EsReadOnly | Native.EsAutoVerticalScroll | Native.WsVscroll, border: true);
        _ = Native.SendMessage(_mods, Native.EmSetLimitText, new UIntPtr(1 << 20), 0);
        _catalog = Combo(CatalogId);
        _input = Control("EDIT", "", InputId, Native.WsTabStop | Native.EsAutoHorizontalScroll, border: true);
        _ = Native.SendText(_input, Native.EmSetCueBanner, UIntPtr.Zero, "Command name [arguments]   ·   Enter to run   ·   ↑ / ↓ history");
        // Command lines are limited to 256 characters.
        _ = Native.SendMessage(_input, Native.EmSetLimitText, new UIntPtr(1 << 8), 0);
        _submit = Button("Run command", SubmitId);
        // The details and input boxes are switched to the monospace font that Control did not give
        // them.
        _ = Native.SendMessage(_details, Native.WmSetFont, (UIntPtr)_monoFont, 1);
        _ = Native.SendMessage(_input, Native.WmSetFont, (UIntPtr)_monoFont, 1);
    }

    /// <summary>
    /// Creates a child at a 20 by 20 placeholder size, passing id in the menu-handle slot, which
    /// gives a child its control id. It adds the child to _controls, sets the font and dark theme,
    /// and throws if creation fails.
    /// </summary>
    private IntPtr Control(string type, string text, int id, uint style, bool border = false)
    {
        IntPtr control = Native.CreateWindowEx(border ? Native.WsExClientEdge : 0, type, text,
            Native.WsChild | Native.WsVisible | style, 0, 0, 20, 20, _window, id, _instance, IntPtr.Zero);
        if (control == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not create the " + type + " console control.");
        _controls.Add(control);
        _ = Native.SendMessage(control, Native.WmSetFont, (UIntPtr)_font, 0);
        _ = Native.SetWindowTheme(control, type == "COMBOBOX" ? "DarkMode_CFD" : "DarkMode_Explorer", null);
        // Packs the left margin into the low word and the right margin into the high word; both
        // are 9 at 96 DPI.
        if (type == "EDIT") _ = Native.SendMessage(control, Native.EmSetMargins, new UIntPtr(Native.EcLeftMargin | Native.EcRightMargin),
            Scale(9) | (Scale(9) << 16));
        return control;
    }

    private IntPtr Button(string text, int id) => Control("BUTTON", text, id, Native.WsTabStop | Native.BsOwnerDrawn);
    private IntPtr Combo(int id) => Control("COMBOBOX", "", id, Native.WsVscroll | Native.WsTabStop | Native.CbsDropDownList);

    /// <summary>
    /// Converts the client size to 96-DPI units, places every child through Place, then repaints.
    /// For example, a 1280-wide client at 96 DPI gives _sidebarX 988, _mainWidth 946 and a search
    /// box 604 wide.
    /// </summary>
    private void Layout()
    {
        if (_window == IntPtr.Zero) return;
        Native.Rect client;
        Native.GetClientRect(_window, out client);
        _width = (int)(client.Right * 96d / _dpi); _height = (int)(client.Bottom * 96d / _dpi);
        _sidebarX = _width - 292; _mainWidth = _sidebarX - 42;
        // Example: a height of 850 gives _detailY 590 and _logHeight 336.
        _detailY = Math.Max(360, _height - 260); _logHeight = Math.Max(100, _detailY - 254);
        int searchWidth = Math.Max(210, _mainWidth - 342);
        Place(_search, 24, 172, searchWidth, 32); Place(_level, 24 + searchWidth + 10, 172, 145, 240);
        Place(_source, 24 + searchWidth + 165, 172, _mainWidth - searchWidth - 165, 320);
        Place(_pause, _sidebarX, 172, 80, 32); Place(_followButton, _sidebarX + 90, 172, 90, 32);
        Place(_clear, _sidebarX + 190, 172, 78, 32);
        Place(_logs, 24, 244, _mainWidth, _logHeight);
        Place(_empty, 40, 244 + _logHeight / 2 - 12, _mainWidth - 32, 24);
        Place(_details, 24, _detailY + 27, _mainWidth, Math.Max(90, _height - _detailY - 138));
        Place(_copy, _sidebarX, _height - 145, 126, 32); Place(_exportButton, _sidebarX + 136, _height - 145, 132, 32);
        // Example: a height of 850 gives a mods box of 230; Paint repeats this formula for its
        // labels.
        int modsHeight = Math.Clamp((_height - 390) / 2, 90, 260);
        Place(_mods, _sidebarX, 244, 268, modsHeight); Place(_catalog, _sidebarX, 290 + modsHeight, 268, 300);
        Place(_input, 24, _height - 69, _width - 196, 34); Place(_submit, _width - 160, _height - 69, 136, 34);
        Invalidate();
    }
    private void Place(IntPtr control, int x, int y, int width, int height)
    {
        // Width and height are kept at least 1 before scaling.
        if (control != IntPtr.Zero) Native.MoveWindow(control, Scale(x), Scale(y), Scale(Math.Max(1, width)), Scale(Math.Max(1, height)), true);
    }
    /// <summary>
    /// Counts whole rows in the list box client area, with a minimum of 1, for follow scrolling.
    /// </summary>
    private int VisibleRowCount() { Native.Rect rect; Native.GetClientRect(_logs, out rect); return Math.Max(1, (rect.Bottom - rect.Top) / Scale(28)); }

    /// <summary>
    /// Paints the background, header, status panel, column labels and footer; all coordinates are
    /// in 96-DPI units.
    /// </summary>
    private void Paint(IntPtr window)
    {
        IntPtr device = Native.BeginPaint(window, out Native.Paint paint);
        try
        {
            Native.Rect client; Native.GetClientRect(window, out client);
            _ = Native.FillRect(device, ref client, _backgroundBrush);
            // A paint during creation, before fonts exist, draws only the background.
            if (_font == IntPtr.Zero) return;
            IntPtr oldFont = Native.SelectObject(device, _font);
            _ = Native.SetBkMode(device, Native.TransparentBackground);
            Fill(device, 24, 26, 42, 42, _selectionBrush);
            Label(device, "M", 24, 26, 42, 42, AccentColor, _titleFont, center: true);
            Label(device, "Dortelio Console", 80, 20, 420, 38, TextColor, _titleFont);
            Label(device, "LOADER DIAGNOSTICS", 82, 59, 420, 18, MutedColor, _smallFont);
            // The badge shows DISCONNECTED only after at least one failed exchange in pipe mode.
            string mode = _logPath is not null ? "OFFLINE FILE" : _connected ? "LIVE SESSION" : "CONNECTING";
            if (_pipe is not null && !_connected && _failures > 0) mode = "DISCONNECTED";
            Fill(device, _width - 170, 32, 146, 28, _connected ? _selectionBrush : _panelBrush);
            Label(device, mode, _width - 170, 32, 146, 28, _connected ? AccentColor : MutedColor, _smallFont, center: true);
            Fill(device, 24, 94, _width - 48, 62, _panelBrush);
            Fill(device, 24, 94, 3, 62, _connected ? _accentBrush : _borderBrush);
            Label(device, _phase, 40, 101, _width - 370, 23, TextColor, _font);
            Label(device, _summary, 40, 126, _width - 370, 20, MutedColor, _smallFont);
            Label(device, _visible.Count.ToString("N0") + " visible / " + _history.Count.ToString("N0") + " retained", _width - 310, 102, 268, 22, TextColor, _font);
            // Only one note is shown, in this order of priority: paused, then missed entries, then
            // dropped or trimmed history, then the retention notice.
            string note = _paused ? (_logPath is null ? "Display paused · capture continues" : "Display paused · offline snapshot")
                : _missed > 0 ? _missed.ToString("N0") + " entries missed before delivery"
                : _dropped > 0 || _trimmed > 0 ? "Recent history · older entries omitted"
                : (_logPath is null ? "Shared logs · newest 4,096 retained" : "Existing log · newest 4,096 retained");
            Label(device, note, _width - 310, 126, 268, 20, MutedColor, _smallFont);
            Label(device, "TIME", 34, 216, 92, 22, MutedColor, _smallFont);
            Label(device, "LEVEL", 132, 216, 72, 22, MutedColor, _smallFont);
            Label(device, "SOURCE", 210, 216, 144, 22, MutedColor, _smallFont);
            Label(device, "MESSAGE", 360, 216, Math.Max(80, _mainWidth - 336), 22, MutedColor, _smallFont);
            Label(device, "MOD STATUS", _sidebarX, 216, 268, 22, MutedColor, _smallFont);
            Label(device, "ENTRY DETAILS", 24, _detailY, _mainWidth, 22, MutedColor, _smallFont);
            // Must match the formula in Layout so the label sits above the catalog combo.
            int modsHeight = Math.Clamp((_height - 390) / 2, 90, 260);
            Label(device, "COMMAND CATALOG", _sidebarX, 260 + modsHeight, 268, 22, MutedColor, _smallFont);
            ConsoleCommandInfo? selectedCommand = SelectedCommand();
            string commandText = selectedCommand is null
                ? (_logPath is null ? "Registered commands will appear when the loader connects." : "Connect to a running loader to discover and run its registered commands.")
                : selectedCommand.Description + (selectedCommand.RequiresConfirmation ? "\n\nConfirmation required." : "");
            Paragraph(device, commandText, _sidebarX + 2, 328 + modsHeight, 264, Math.Max(16, _height - modsHeight - 490), MutedColor, _smallFont);
            Label(device, "COMMAND", 24, _height - 96, 200, 22, MutedColor, _smallFont);
            Label(device, _connected && _ready ? "Runs on the loader thread" : "Read-only until the loader is ready", _width - 308, _height - 96, 284, 22, MutedColor, _smallFont);
            Label(device, _feedback.Length == 0 ? "Select a row for details. Closing this window leaves the game running." : _feedback,
                24, _height - 27, _width - 48, 21, MutedColor, _smallFont);
            _ = Native.SelectObject(device, oldFont);
        }
        finally { _ = Native.EndPaint(window, ref paint); }
    }

    /// <summary>
    /// Draws log rows by item index into _visible and draws owner-drawn buttons from their window
    /// text, restoring the device's previous font afterwards.
    /// </summary>
    private void Draw(Native.DrawItemData item)
    {
        IntPtr old = Native.SelectObject(item.Device, _font);
        _ = Native.SetBkMode(item.Device, Native.TransparentBackground);
        if (item.ControlId == LogsId)
        {
            bool selected = (item.State & 1) != 0;
            _ = Native.FillRect(item.Device, ref item.Bounds, selected ? _selectionBrush : _panelBrush);
            // An item id outside _visible, such as for an empty list, draws only the background.
            if (item.ItemId >= 0 && item.ItemId < _visible.Count)
            {
                ConsoleEntry entry = _visible[(int)item.ItemId];
                int top = item.Bounds.Top, height = item.Bounds.Bottom - top;
                Cell(item.Device, Time(entry), item.Bounds.Left + Scale(10), top, Scale(92), height, MutedColor, _monoFont);
                Cell(item.Device, entry.Level, item.Bounds.Left + Scale(108), top, Scale(72), height, LevelColor(entry.Level), _smallFont);
                Cell(item.Device, entry.Source, item.Bounds.Left + Scale(186), top, Scale(144), height, AccentColor, _font);
                string text = entry.Message.AsSpan(0, Math.Min(1 << 10, entry.Message.Length)).ToString().Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
                Cell(item.Device, text, item.Bounds.Left + Scale(336), top,
                    Math.Max(0, item.Bounds.Right - item.Bounds.Left - Scale(346)), height, TextColor, _font);
            }
        }
        else
        {
            // Submit is always drawn as active, while Follow and Pause are active only while
            // toggled on; accent colours apply only when the button is enabled.
            bool enabled = Native.IsWindowEnabled(item.Window), active = item.ControlId == SubmitId ||
                (item.ControlId == FollowId && _follow) || (item.ControlId == PauseId && _paused);
            _ = Native.FillRect(item.Device, ref item.Bounds, active && enabled ? _selectionBrush : _panelBrush);
            _ = Native.FrameRect(item.Device, ref item.Bounds, active && enabled ? _accentBrush : _borderBrush);
            Native.Rect text = item.Bounds;
            _ = Native.SetTextColor(item.Device, enabled ? active ? AccentColor : TextColor : MutedColor);
            _ = Native.DrawText(item.Device, Text(item.Window), -1, ref text, Native.DtCenter | Native.DtVCenter | Native.DtSingleLine | Native.DtNoPrefix);
        }
        // When this state bit is set, a focus rectangle inset 3 pixels is drawn.
        if ((item.State & 0x10) != 0)
        {
            Native.Rect focus = item.Bounds;
            focus.Left += 3; focus.Right -= 3; focus.Top += 3; focus.Bottom -= 3;
            _ = Native.DrawFocusRect(item.Device, ref focus);
        }
        _ = Native.SelectObject(item.Device, old);
    }

    /// <summary>
    /// Errors and fatals, then warnings and warns, get their own colours; any other level is muted.
    /// </summary>
    private static uint LevelColor(string level) => level.Equals("Error", StringComparison.OrdinalIgnoreCase) || level.Equals("Fatal", StringComparison.OrdinalIgnoreCase)
        ? ErrorColor : level.Equals("Warning", StringComparison.OrdinalIgnoreCase) || level.Equals("Warn", StringComparison.OrdinalIgnoreCase)
            ? WarningColor : MutedColor;

    private void Fill(IntPtr device, int x, int y, int width, int height, IntPtr brush)
    {
        // Both corners are scaled separately, so edges land on the same pixels that Place gives to
        // the controls.
        Native.Rect rect = new(Scale(x), Scale(y), Scale(x + width), Scale(y + height));
        _ = Native.FillRect(device, ref rect, brush);
    }
    /// <summary>
    /// Scales from 96-DPI units and then calls Cell, which works in device pixels.
    /// </summary>
    private void Label(IntPtr device, string text, int x, int y, int width, int height, uint color, IntPtr font, bool center = false) =>
        Cell(device, text, Scale(x), Scale(y), Scale(width), Scale(height), color, font, center);
    private static void Cell(IntPtr device, string text, int x, int y, int width, int height, uint color, IntPtr font, bool center = false)
    {
        IntPtr old = Native.SelectObject(device, font);
        _ = Native.SetTextColor(device, color);
        Native.Rect rect = new(x, y, x + width, y + height);
        // Single-line text, vertically centred, with an ellipsis when cut; prefix characters are
        // drawn literally.
        _ = Native.DrawText(device, text, text.Length, ref rect, Native.DtNoPrefix | Native.DtEndEllipsis | Native.DtVCenter | Native.DtSingleLine | (center ? Native.DtCenter : 0));
        _ = Native.SelectObject(device, old);
    }
    private void Paragraph(IntPtr device, string text, int x, int y, int width, int height, uint color, IntPtr font)
    {
        IntPtr old = Native.SelectObject(device, font); _ = Native.SetTextColor(device, color);
        Native.Rect rect = new(Scale(x), Scale(y), Scale(x + width), Scale(y + height));
        // Wraps at word boundaries and adds an ellipsis when the text does not fit the box.
        _ = Native.DrawText(device, text, text.Length, ref rect, Native.DtNoPrefix | Native.DtWordBreak | Native.DtEndEllipsis);
        _ = Native.SelectObject(device, old);
    }

    /// <summary>
    /// Skips handles that were never created.
    /// </summary>
    private void DeleteFonts()
    {
        IntPtr[] fonts = [_font, _titleFont, _smallFont, _monoFont];
        foreach (IntPtr font in fonts) if (font != IntPtr.Zero) Native.DeleteObject(font);
    }

    /// <summary>
    /// Skips handles that were never created.
    /// </summary>
    private void DeleteBrushes()
    {
        IntPtr[] brushes = [_backgroundBrush, _panelBrush, _borderBrush, _accentBrush, _selectionBrush];
        foreach (IntPtr brush in brushes) if (brush != IntPtr.Zero) Native.DeleteObject(brush);
    }
}

using System.Runtime.InteropServices;
using System.Text;

namespace Dortelio.Diagnostics.Desktop;

/// <summary>
/// The Win32 functions, structures and constants the desktop console uses, with their Windows SDK values.
/// </summary>
internal static class Native
{
    /// <summary>
    /// Message ids as defined in WinUser.h. The WmColor* ids are the WM_CTLCOLOR* messages a parent
    /// receives before a child control is painted.
    /// </summary>
    internal const uint WmDestroy = 0x0002, WmSize = 0x0005, WmSetRedraw = 0x000B, WmPaint = 0x000F, WmClose = 0x0010,
        WmEraseBackground = 0x0014, WmGetMinMaxInfo = 0x0024, WmDrawItem = 0x002B, WmMeasureItem = 0x002C, WmSetFont = 0x0030,
        WmKeyDown = 0x0100, WmCommand = 0x0111, WmTimer = 0x0113, WmColorEdit = 0x0133, WmColorListBox = 0x0134,
        WmColorButton = 0x0135, WmColorStatic = 0x0138, WmDpiChanged = 0x02E0;
    internal const uint WsOverlappedWindow = 0x00CF0000, WsTabStop = 0x00010000, WsVscroll = 0x00200000,
        WsClipChildren = 0x02000000, WsVisible = 0x10000000, WsChild = 0x40000000, WsExClientEdge = 0x00000200;
    /// <summary>
    /// Style bits overlap between control classes, so each is meaningful only for its own class: Es
    /// edit, Lbs list box, Cbs combo box, Bs button.
    /// </summary>
    internal const uint EsMultiline = 0x0004, EsAutoVerticalScroll = 0x0040, EsAutoHorizontalScroll = 0x0080, EsReadOnly = 0x0800,
        LbsNotify = 0x0001, LbsOwnerDrawFixed = 0x0010, LbsHasStrings = 0x0040, LbsNoIntegralHeight = 0x0100,
        CbsDropDownList = 0x0003, BsOwnerDrawn = 0x000B;
    internal const uint EmSetSel = 0x00B1, EmSetLimitText = 0x00C5, EmSetMargins = 0x00D3, EmSetCueBanner = 0x1501,
        CbAddString = 0x0143, CbGetCurSel = 0x0147, CbReset = 0x014B, CbSetCurSel = 0x014E,
        LbAddString = 0x0180, LbResetContent = 0x0184, LbSetCurSel = 0x0186, LbGetCurSel = 0x0188, LbGetTopIndex = 0x018E,
        LbSetTopIndex = 0x0197, LbSetItemHeight = 0x01A0;
    /// <summary>
    /// Notification codes arrive in the high word of WmCommand's wParam. CbnSelChange and
    /// LbnSelChange are both 1, so the control id in the low word tells them apart.
    /// </summary>
    internal const int EnChange = 0x0300, CbnSelChange = 1, LbnSelChange = 1;
    internal const uint EcLeftMargin = 0x0001, EcRightMargin = 0x0002;
    internal const uint MbYesNo = 0x0004, MbIconError = 0x0010, MbIconQuestion = 0x0020, MbDefButton2 = 0x0100;
    internal const uint OfnOverwritePrompt = 0x0002, OfnNoChangeDir = 0x0008, OfnPathMustExist = 0x0800, OfnExplorer = 0x00080000;
    internal const uint SwpNoZorder = 0x0004, SwpNoActivate = 0x0010;
    internal const uint DtCenter = 0x0001, DtVCenter = 0x0004, DtWordBreak = 0x0010, DtSingleLine = 0x0020, DtNoPrefix = 0x0800,
        DtEndEllipsis = 0x8000;
    /// <summary>
    /// SetClipboardData needs memory from GlobalAlloc with GmemMoveable, and ClipboardUnicodeText
    /// expects null-terminated UTF-16 text in it.
    /// </summary>
    internal const uint ClipboardUnicodeText = 13, GmemMoveable = 0x0002, DefaultCharset = 1, ClearTypeQuality = 5;
    internal const int IdYes = 6, VkReturn = 0x0D, VkControl = 0x11, VkEscape = 0x1B, VkUp = 0x26, VkDown = 0x28, SwHide = 0,
        FwNormal = 400, TransparentBackground = 1, UseImmersiveDarkMode = 20;
    /// <summary>
    /// DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2.
    /// </summary>
    internal const nint PerMonitorAwareV2 = -4;

    /// <summary>
    /// The delegate stored in WindowClass must stay referenced while the class is registered. Once
    /// it is collected, the native callback pointer is no longer valid.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate IntPtr WindowProcedure(IntPtr window, uint message, UIntPtr wParam, IntPtr lParam);

    /// <summary>
    /// WNDCLASSEXW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WindowClass
    {
        public uint Size, Style;
        public WindowProcedure Procedure;
        public int ClassExtra, WindowExtra;
        public IntPtr Instance, Icon, Cursor, Background;
        public string? MenuName, ClassName;
        public IntPtr SmallIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Rect
    {
        /// <summary>
        /// Right and Bottom lie just outside the rectangle, so width is Right - Left: (0, 0, 100,
        /// 20) is 100 by 20.
        /// </summary>
        public int Left, Top, Right, Bottom;
        public Rect(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Point { public int X, Y; }

    /// <summary>
    /// MSG.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Message
    {
        public IntPtr Window;
        public uint Id;
        public UIntPtr WParam;
        public IntPtr LParam;
        public uint Time;
        public Point Cursor;
    }

    /// <summary>
    /// MINMAXINFO.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MinMaxInfo { public Point Reserved, MaxSize, MaxPosition, MinTrackSize, MaxTrackSize; }

    /// <summary>
    /// MEASUREITEMSTRUCT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MeasureItemData
    {
        /// <summary>
        /// A WmMeasureItem handler writes ItemHeight back into the native struct that lParam points
        /// to.
        /// </summary>
        public uint ControlType, ControlId, ItemId, ItemWidth, ItemHeight;
        public UIntPtr ItemData;
    }

    /// <summary>
    /// DRAWITEMSTRUCT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DrawItemData
    {
        /// <summary>
        /// ItemId is unsigned, so the -1 a list box sends while it is empty reads as uint.MaxValue.
        /// </summary>
        public uint ControlType, ControlId, ItemId, ItemAction, State;
        public IntPtr Window, Device;
        public Rect Bounds;
        public UIntPtr ItemData;
    }

    /// <summary>
    /// PAINTSTRUCT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct Paint
    {
        public IntPtr Device;
        public int Erase;
        public Rect Bounds;
        public int Restore, IncrementalUpdate;
        /// <summary>
        /// The fixed 32-byte buffer keeps the struct as large as PAINTSTRUCT, because BeginPaint
        /// writes the whole struct.
        /// </summary>
        public fixed byte Reserved[32];
    }

    /// <summary>
    /// The OPENFILENAMEW fields the console sets. File is the in/out path buffer of MaxFile characters; the marshaller
    /// cannot pass a StringBuilder field, so GetSaveFileName copies it through native memory and fills in the size.
    /// </summary>
    internal struct OpenFileName
    {
        public IntPtr Owner;
        public string Filter, Title, DefaultExtension;
        public uint FilterIndex, MaxFile, Flags;
        public StringBuilder File;
    }

    /// <summary>
    /// OPENFILENAMEW as comdlg32 reads it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenFileNameData
    {
        /// <summary>
        /// Size must equal the marshalled size of this struct, and a wrong value makes the dialog
        /// fail.
        /// </summary>
        public uint Size;
        public IntPtr Owner, Instance, Filter, CustomFilter;
        public uint MaxCustomFilter, FilterIndex;
        public IntPtr File;
        public uint MaxFile;
        public IntPtr FileTitle;
        public uint MaxFileTitle;
        public string? InitialDirectory, Title;
        public uint Flags;
        public ushort FileOffset, FileExtension;
        public string? DefaultExtension;
        public IntPtr CustomData, Hook, TemplateName, Reserved;
        public uint ReservedValue, FlagsEx;
    }

    internal static bool GetSaveFileName(ref OpenFileName file)
    {
        // The filter holds embedded nulls, so it is copied in full rather than marshalled as a string.
        int capacity = (int)Math.Max(1, file.MaxFile);
        // Marshal.StringToHGlobalUni appends one null, but the filter list must end in two, so
        // Filter itself has to end with '\0'.
        IntPtr filter = Marshal.StringToHGlobalUni(file.Filter), buffer = Marshal.AllocHGlobal(capacity * sizeof(char));
        try
        {
            // new char[] is zeroed and at most capacity - 1 characters are copied, so the path is
            // always terminated. With MaxFile 260, a 300-character path is cut to 259.
            char[] path = new char[capacity];
            file.File.CopyTo(0, path, 0, Math.Min(file.File.Length, capacity - 1));
            Marshal.Copy(path, 0, buffer, capacity);
            // Fields not set here stay zero or null, so no hook, template, custom filter or
            // initial directory is passed.
            OpenFileNameData data = new()
            {
                Size = unchecked((uint)Marshal.SizeOf<OpenFileNameData>()), Owner = file.Owner, Filter = filter,
                FilterIndex = file.FilterIndex, File = buffer, MaxFile = unchecked((uint)capacity), Title = file.Title,
                DefaultExtension = file.DefaultExtension, Flags = file.Flags
            };
            // False means the user cancelled or the dialog failed. CommDlgExtendedError tells
            // these apart by returning 0 for a cancel, and File and FilterIndex are left
            // unchanged.
            if (!GetSaveFileNameW(ref data)) return false;
            // FilterIndex is 1-based: 1 is the first description and pattern pair of Filter.
            file.FilterIndex = data.FilterIndex;
            file.File.Clear().Append(Marshal.PtrToStringUni(buffer));
            return true;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
            Marshal.FreeHGlobal(filter);
        }
    }

    /// <summary>
    /// Errors of this call are read from CommDlgExtendedError, not from the last Win32 error.
    /// </summary>
    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetSaveFileNameW(ref OpenFileNameData file);
    [DllImport("comdlg32.dll")]
    internal static extern uint CommDlgExtendedError();

    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern int MessageBox(IntPtr owner, string text, string caption, uint type);
    [DllImport("user32.dll", EntryPoint = "SendMessageW", SetLastError = true)]
    internal static extern IntPtr SendMessage(IntPtr window, uint message, UIntPtr wParam, IntPtr lParam);
    /// <summary>
    /// This uses the same entry point with lParam passed as a UTF-16 string pointer, valid only
    /// during the call. It serves messages such as LbAddString, CbAddString and EmSetCueBanner.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr SendText(IntPtr window, uint message, UIntPtr wParam, string lParam);
    /// <summary>
    /// Returns -1 on error, 0 for the quit message and nonzero otherwise, so it is typed int rather
    /// than bool.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetMessageW", SetLastError = true)]
    internal static extern int GetMessage(out Message message, IntPtr window, uint first, uint last);
    [DllImport("user32.dll", EntryPoint = "IsDialogMessageW")]
    internal static extern bool IsDialogMessage(IntPtr dialog, ref Message message);
    [DllImport("user32.dll")]
    internal static extern bool TranslateMessage(ref Message message);
    [DllImport("user32.dll", EntryPoint = "DispatchMessageW")]
    internal static extern IntPtr DispatchMessage(ref Message message);
    [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
    internal static extern IntPtr DefWindowProc(IntPtr window, uint message, UIntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")]
    internal static extern void PostQuitMessage(int exitCode);

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr GetModuleHandle(string? name);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    internal static extern int SetCurrentProcessExplicitAppUserModelID(string id);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool SetProcessDpiAwarenessContext(IntPtr context);
    /// <summary>
    /// 96 DPI is 100% scaling. A length scales as value * dpi / 96, so 10 pixels at 144 DPI become
    /// 15.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern uint GetDpiForSystem();
    [DllImport("user32.dll")]
    internal static extern uint GetDpiForWindow(IntPtr window);
    [DllImport("user32.dll", EntryPoint = "LoadCursorW", SetLastError = true)]
    internal static extern IntPtr LoadCursor(IntPtr instance, int name);
    [DllImport("user32.dll", EntryPoint = "RegisterClassExW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern ushort RegisterClassEx(ref WindowClass windowClass);
    [DllImport("user32.dll", EntryPoint = "UnregisterClassW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool UnregisterClass(string className, IntPtr instance);
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    internal static extern bool SystemParametersInfo(uint action, uint parameter, out Rect value, uint update);
    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr CreateWindowEx(uint exStyle, string className, string windowName, uint style, int x, int y,
        int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr parameter);
    [DllImport("dwmapi.dll")]
    internal static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern UIntPtr SetTimer(IntPtr window, UIntPtr id, uint elapse, IntPtr callback);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool KillTimer(IntPtr window, UIntPtr id);
    [DllImport("user32.dll")]
    internal static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("user32.dll")]
    internal static extern bool UpdateWindow(IntPtr window);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool DestroyWindow(IntPtr window);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool MoveWindow(IntPtr window, int x, int y, int width, int height, bool repaint);
    [DllImport("user32.dll", EntryPoint = "SetWindowTextW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool SetWindowText(IntPtr window, string text);
    [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW", SetLastError = true)]
    internal static extern int GetWindowTextLength(IntPtr window);
    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern int GetWindowText(IntPtr window, StringBuilder text, int capacity);
    [DllImport("user32.dll")]
    internal static extern bool InvalidateRect(IntPtr window, IntPtr rect, bool erase);
    [DllImport("user32.dll")]
    internal static extern IntPtr GetFocus();
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern IntPtr SetFocus(IntPtr window);
    /// <summary>
    /// The high bit marks a pressed key, so a negative result for VkControl means Ctrl is down.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern short GetKeyState(int key);
    [DllImport("user32.dll")]
    internal static extern bool EnableWindow(IntPtr window, bool enable);
    [DllImport("user32.dll")]
    internal static extern bool IsWindowEnabled(IntPtr window);
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    internal static extern int SetWindowTheme(IntPtr window, string application, string? idList);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool GetClientRect(IntPtr window, out Rect rect);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool OpenClipboard(IntPtr owner);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern IntPtr SetClipboardData(uint format, IntPtr memory);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool CloseClipboard();
    /// <summary>
    /// Once SetClipboardData succeeds, the system owns the block and it must not be freed.
    /// GlobalFree is only for a block the clipboard did not take.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern IntPtr GlobalLock(IntPtr memory);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GlobalUnlock(IntPtr memory);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern IntPtr GlobalFree(IntPtr memory);

    /// <summary>
    /// color is a COLORREF laid out 0x00BBGGRR, so 0x000000FF is pure red.
    /// </summary>
    [DllImport("gdi32.dll")]
    internal static extern IntPtr CreateSolidBrush(uint color);
    [DllImport("gdi32.dll")]
    internal static extern bool DeleteObject(IntPtr handle);
    /// <summary>
    /// A negative height asks for a character height in logical units: 9 points at 96 DPI is -(9 *
    /// 96 / 72) = -12.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "CreateFontW", CharSet = CharSet.Unicode)]
    internal static extern IntPtr CreateFont(int height, int width, int escapement, int orientation, int weight, uint italic,
        uint underline, uint strikeOut, uint charset, uint outputPrecision, uint clipPrecision, uint quality, uint pitchAndFamily,
        string face);
    /// <summary>
    /// Every BeginPaint needs a matching EndPaint, and a WmPaint handler has to call both for the
    /// update region to be validated.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern IntPtr BeginPaint(IntPtr window, out Paint paint);
    [DllImport("user32.dll")]
    internal static extern bool EndPaint(IntPtr window, ref Paint paint);
    [DllImport("user32.dll")]
    internal static extern int FillRect(IntPtr device, ref Rect rect, IntPtr brush);
    [DllImport("user32.dll")]
    internal static extern int FrameRect(IntPtr device, ref Rect rect, IntPtr brush);
    [DllImport("user32.dll")]
    internal static extern bool DrawFocusRect(IntPtr device, ref Rect rect);
    [DllImport("gdi32.dll")]
    internal static extern IntPtr SelectObject(IntPtr device, IntPtr handle);
    [DllImport("gdi32.dll")]
    internal static extern uint SetTextColor(IntPtr device, uint color);
    [DllImport("gdi32.dll")]
    internal static extern uint SetBkColor(IntPtr device, uint color);
    [DllImport("gdi32.dll")]
    internal static extern int SetBkMode(IntPtr device, int mode);
    [DllImport("user32.dll", EntryPoint = "DrawTextW", CharSet = CharSet.Unicode)]
    internal static extern int DrawText(IntPtr device, string text, int length, ref Rect rect, uint format);
}

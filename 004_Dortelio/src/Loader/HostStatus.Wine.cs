using System;
using System.Runtime.InteropServices;

namespace Dortelio.Loader
{
    /// <summary>
    /// The Wine version shown beside the runtime: Wine's ntdll exports wine_get_version, Windows'
    /// own does not, so null means no Wine.
    /// </summary>
    internal static partial class HostStatus
    {
        private static unsafe string? ReadWineVersion()
        {
            try
            {
                if (!OperatingSystem.IsWindows() ||
                    !NativeLibrary.TryLoad("ntdll.dll", out IntPtr ntdll) ||
                    !NativeLibrary.TryGetExport(ntdll, "wine_get_version", out IntPtr export))
                {
                    return null;
                }

                var getVersion = (delegate* unmanaged[Cdecl]<IntPtr>)export;
                return Marshal.PtrToStringAnsi(getVersion());
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

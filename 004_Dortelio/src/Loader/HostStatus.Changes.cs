using System.Threading;

namespace Dortelio.Loader
{
    /// <summary>
    /// The change flag other parts raise; HostStatus.cs writes the status file when it is set.
    /// </summary>
    internal static partial class HostStatus
    {
        private static int _changed;

        internal static void MarkChanged() => Volatile.Write(ref _changed, 1);
    }
}

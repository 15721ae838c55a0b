// Stand-in for BepInEx.Core (BepInEx.Logging.DiskLogListener): only the members Dortelio calls.
using System.Text;

namespace BepInEx.Logging;

/// <summary>
/// Writes records to a file under the BepInEx root. When the file is held by another process, the next
/// free name "LogOutput.2.log", "LogOutput.3.log"... is taken, up to the file limit.
/// </summary>
public partial class DiskLogListener : ILogListener
{
    private readonly bool _instantFlushing;

    public DiskLogListener(string localPath, LogLevel displayedLogLevel = LogLevel.Info, bool appendLog = false,
        bool delayedFlushing = true, int fileLimit = 5)
    {
        LogLevelFilter = displayedLogLevel;
        _instantFlushing = !delayedFlushing;
        var basePath = Path.Combine(Paths.BepInExRootPath, localPath);
        Directory.CreateDirectory(Path.GetDirectoryName(basePath)!);
        for (var index = 1; LogWriter == null; index++)
        {
            if (index > Math.Max(fileLimit, 1))
                throw new IOException("Every log file up to the limit is in use: " + basePath);
            var path = index == 1 ? basePath : Path.ChangeExtension(basePath, index + Path.GetExtension(basePath));
            try
            {
                var stream = new FileStream(path, appendLog ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
                LogWriter = TextWriter.Synchronized(new StreamWriter(stream, new UTF8Encoding(false)));
                FileFullPath = path;
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>Sources whose records never reach a disk log.</summary>
    public static HashSet<string> BlacklistedSources { get; } = new();

    public LogLevel LogLevelFilter { get; }

    public string FileFullPath { get; } = "";

    public TextWriter? LogWriter { get; private set; }

    public void LogEvent(object sender, LogEventArgs eventArgs)
    {
        var writer = LogWriter;
        if (writer == null || BlacklistedSources.Contains(eventArgs.Source.SourceName))
            return;
        writer.WriteLine(eventArgs.ToString());
        if (_instantFlushing)
            writer.Flush();
    }

    public void Dispose()
    {
        var writer = LogWriter;
        LogWriter = null;
        writer?.Flush();
        writer?.Dispose();
    }
}

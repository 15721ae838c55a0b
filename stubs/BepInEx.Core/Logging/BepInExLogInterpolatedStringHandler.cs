// Stand-in for BepInEx.Core (BepInEx.Core.Logging.Interpolation.BepInExLogInterpolatedStringHandler): the namespace the callers import.
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Core.Logging.Interpolation;

/// <summary>Builds an interpolated log message only when some listener takes its level.</summary>
[InterpolatedStringHandler]
public ref partial struct BepInExLogInterpolatedStringHandler
{
    private readonly StringBuilder? _builder;

    public BepInExLogInterpolatedStringHandler(int literalLength, int formattedCount, LogLevel logLevel, out bool isEnabled)
    {
        isEnabled = (logLevel & Logger.ListenedLogLevels) != LogLevel.None;
        _builder = isEnabled ? new StringBuilder(literalLength) : null;
    }

    public bool Enabled => _builder != null;

    public void AppendLiteral(string value) => _builder?.Append(value);

    public void AppendFormatted<T>(T value) => _builder?.Append(value);

    public override string ToString() => _builder?.ToString() ?? "";
}

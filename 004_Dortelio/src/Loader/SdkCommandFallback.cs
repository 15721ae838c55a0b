/*
 * Registers debug console commands, either from methods marked with DebugCommandAttribute or from
 * plain callbacks. RegisterCommands checks each marked method's shape, builds a fast invoker and
 * passes it to RegisterCommand, which wraps the callback so an exception becomes a false result
 * with throttled warnings. A failure in one method's registration is reported and the scan moves
 * on to the next method.
 */
using MonoMod.Utils;
using RedLoader;
using System.Reflection;

namespace Dortelio.Loader;

internal sealed class SdkCommandFallback : SonsSdk.ISdkCommandFallbackDriver
{
    private const long FailureReportIntervalMs = 5000L;
    private static readonly SdkCommandFallback Driver = new();

    internal static SonsSdk.ISdkCommandFallbackDriver Create() => Driver;

    public void RegisterCommands(Type targetType, object? instance)
    {
        ArgumentNullException.ThrowIfNull(targetType, nameof(targetType));

        // Public and non-public, static and instance methods are all scanned.
        foreach (var method in targetType.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
        {
            try
            {
                if (method.GetCustomAttribute<SonsSdk.Attributes.DebugCommandAttribute>() is not {} command)
                    continue;

                var parameters = method.GetParameters();
                // Accepted shapes: no parameters, or one parameter of type string or a base of it
                // such as object; instance methods also need an instance of the declaring type.
                if (method.ContainsGenericParameters || parameters.Length > 1
                    || (parameters.Length == 1 && !parameters[0].ParameterType.IsAssignableFrom(typeof(string)))
                    || (!method.IsStatic && (instance == null || !method.DeclaringType!.IsInstanceOfType(instance))))
                {
                    throw new ArgumentException(
                        "Debug command methods require zero parameters or one parameter accepting string, and a compatible instance for non-static methods.");
                }

                var invoker = method.GetFastInvoker();
                var methodTarget = method.IsStatic ? null : instance;
                // A bool result is returned as is; any other result, including null from a void
                // method, counts as success, so a void command yields true.
                RegisterCommand(command.Command, s => invoker(methodTarget, s) is not bool ran || ran);
                RLog.Msg($"Registered command '{command.Command}'");
            }
            catch (Exception exception)
            {
                ReportFailure(
                    $"registration for {method.DeclaringType?.FullName}.{method.Name}",
                    exception);
            }
        }
    }

    public void RegisterCommand(string command, Func<string, bool> callback)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(command, nameof(command));
        ArgumentNullException.ThrowIfNull(callback, nameof(callback));

        // Each registered command gets its own throttle state, captured by the wrapper below.
        var lastReport = 0L;
        var suppressed = 0;
        TheForest.DebugConsole.RegisterCommand(command, (Il2CppSystem.Func<string, bool>)new Func<string, bool>(arguments =>
        {
            try
            {
                return callback(arguments);
            }
            catch (Exception exception)
            {
                var now = Environment.TickCount64;
                // A failure within 5000 ms of the last report is only counted; the first failure
                // is always reported because lastReport starts at 0. E.g. failures at 1000, 3000
                // and 7000 ms: the first is logged, the second is counted, the third is logged
                // with "(1 earlier failures not shown)".
                if (lastReport != 0L && now - lastReport < FailureReportIntervalMs)
                {
                    suppressed++;
                    return false;
                }

                var operation = $"'{command}'";
                if (suppressed > 0)
                {
                    operation += $" ({suppressed} earlier failures not shown)";
                }

                ReportFailure(operation, exception);
                lastReport = now;
                suppressed = 0;
                return false;
            }
        }), TheForest.DebugConsole.Instance);
    }

    private static void ReportFailure(string operation, Exception? error)
    {
        try
        {
            // LogSource may be null, in which case nothing is logged.
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Compatibility debug command " + operation + " failed: " + error);
        }
        catch (Exception)
        {
            // A BepInEx logging failure must not mask the command's own result.
        }
    }
}

/*
 * Installs a ConsoleLoggedTextWriter as Console.Out and reuses it on later calls for as long as
 * Console.Out still leads to it. Apply serializes calls through Sync. ApplyCore creates or reuses
 * the log source and writer cached in static fields. ContainsWriter checks by reflection whether
 * Console.Out reaches the cached writer, even through wrapper objects. Results go into a
 * ConsoleOutputRedirectState, and a failure while creating the log source throws out of Apply.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Dortelio.Bootstrap
{
    // Installs a logging TextWriter through Console.SetOut. It wraps the
    // process's current writer and forwards writes to the BepInEx Console log
    // source. Console.SetOut itself is never detoured.
    internal static class ConsoleOutputRedirector
    {
        /// <summary>
        /// Sync, _writer and _consoleLogSource are shared across the process and are only touched
        /// under Sync.
        /// </summary>
        private static readonly object Sync = new object();
        private static ConsoleLoggedTextWriter? _writer;
        private static object? _consoleLogSource;

        internal static ConsoleOutputRedirectState Apply(
            Func<string, string, Type>? loadRequiredType,
            Action<string>? trace)
        {
            lock (Sync)
                return ApplyCore(loadRequiredType, trace);
        }

        // Caller owns Sync. A private core prevents a future caller from
        // silently bypassing the app-domain-wide redirect lock.
        private static ConsoleOutputRedirectState ApplyCore(
            Func<string, string, Type>? loadRequiredType,
            Action<string>? trace)
        {
            // Only a report field: both branches leave Console.SetOut unpatched and differ only in
            // the recorded reason. On .NET 8, Major is 8, so the second reason is recorded.
            bool setOutPatchSkipped = Environment.Version.Major >= 10;
            var state = new ConsoleOutputRedirectState
            {
                SolmeRelOwned = true,
                BepInExConsoleSetOutFixUsed = false,
                ConsoleOutTypeBefore = Console.Out?.GetType().FullName ?? "",
                RuntimeMajor = Environment.Version.Major,
                FrameworkDescription = RuntimeInformation.FrameworkDescription,
                SetOutPatchSkipped = setOutPatchSkipped,
                SetOutPatchSkipReason = setOutPatchSkipped
                    ? "Dortelio does not detour Console.SetOut on .NET 10 or newer; early framework-method detours are gated out."
                    : "Dortelio bootstrap does not patch Console.SetOut in this runtime build."
            };

            // The cache only sticks once a source exists: without a loader the result is null, so
            // the next call that passes a loader creates it.
            object? consoleLogSource = _consoleLogSource ?? (_consoleLogSource = CreateConsoleLogSource(loadRequiredType));
            state.ConsoleLogSourceCreated = consoleLogSource is not null;
            state.ConsoleLogSourceType = consoleLogSource?.GetType().FullName ?? "";

            ConsoleLoggedTextWriter? existingWriter = _writer;
            // A cached writer is reused only while Console.Out still leads to it; if something
            // else has replaced Console.Out, a fresh writer wraps the new output.
            ConsoleLoggedTextWriter? reusableWriter = existingWriter is not null && ContainsWriter(Console.Out, existingWriter) ? existingWriter : null;
            if (reusableWriter is not null) {
                // Reuse can still attach a log source that did not exist on the first call.
                if (reusableWriter.LogSource != consoleLogSource)
                    reusableWriter.LogSource = consoleLogSource;
                state.WriterInstalled = true;
                state.WriterReused = true;
                state.WriterWrappedByRuntime = !ReferenceEquals(Console.Out, reusableWriter);
                state.ConsoleOutTypeAfter = Console.Out?.GetType().FullName ?? "";
                state.Detail = "Dortelio console output redirect was already installed; reused the console log source.";
            } else {
                // A null Console.Out becomes TextWriter.Null, so the new writer always has a
                // parent.
                var writer = new ConsoleLoggedTextWriter
                {
                    Parent = Console.Out ?? TextWriter.Null,
                    LogSource = consoleLogSource
                };
                state.WriterInstallAttempted = true;
                // _writer is recorded after SetOut returns; WriterInstalled then looks for the
                // writer by reference or through a wrapper's fields, since the runtime may wrap
                // it.
                Console.SetOut(writer);
                _writer = writer;
                state.WriterInstalled = ContainsWriter(Console.Out, writer);
                state.WriterWrappedByRuntime = state.WriterInstalled && !ReferenceEquals(Console.Out, writer);
                state.ConsoleOutTypeAfter = Console.Out?.GetType().FullName ?? "";
                state.Detail = "Dortelio installed a console logging TextWriter" +
                    (state.ConsoleLogSourceCreated ? " with a compatibility Console log source." : " without a compatibility Console log source.");
            }
            trace?.Invoke("Dortelio console output redirect initialized: " + state.Detail);
            return state;
        }

        private static object? CreateConsoleLogSource(Func<string, string, Type>? loadRequiredType)
        {
            if (loadRequiredType is null) return null;
            Type logger = loadRequiredType("BepInEx.Core", "BepInEx.Logging.Logger");
            MethodInfo? createLogSource = logger.GetMethod("CreateLogSource", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
            if (createLogSource is null) throw new MissingMethodException(logger.FullName, "CreateLogSource");
            // The source is named Console; any exception from the loader or the invoked method
            // propagates out of Apply.
            return createLogSource.Invoke(null, new object[] { "Console" });
        }

        private static bool ContainsWriter(TextWriter? current, TextWriter expected)
            => ContainsWriter((object?)current, expected, 0);

        /// <summary>
        /// Walks TextWriter-typed instance fields, private and inherited ones included, up to depth
        /// 4. Example: a wrapper whose private field holds the expected writer matches at depth 1,
        /// while a writer more than five objects deep reports false. Fields that cannot be read are
        /// skipped.
        /// </summary>
        private static bool ContainsWriter(object? current, TextWriter expected, int depth)
        {
            if (current is null || expected is null || depth > 4) return false;
            if (ReferenceEquals(current, expected)) return true;
            Type? type = current.GetType();
            while (type is not null) {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
                    if (!typeof(TextWriter).IsAssignableFrom(field.FieldType)) continue;
                    object? value;
                    try { value = field.GetValue(current); } catch { continue; }
                    if (ReferenceEquals(value, expected) || ContainsWriter(value, expected, depth + 1)) return true;
                }
                type = type.BaseType;
            }
            return false;
        }
    }

}

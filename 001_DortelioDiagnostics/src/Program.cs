/*
 * Checks the two command-line arguments, then opens a console window attached either to a named
 * pipe or to an existing log file, and returns the window's exit code. Any exception during
 * checking or running is shown in a message box, and the program returns 1.
 */
using Dortelio.Diagnostics.Desktop;

namespace Dortelio.Diagnostics;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // Exactly two arguments are required, so passing both modes, such as "--pipe x --log
            // y", fails this check.
            if (args.Length != 2 || (args[0] != "--pipe" && args[0] != "--log"))
            {
                throw new ArgumentException("Open a running loader with --pipe <name>, or view an existing log with --log <path>.");
            }

            string? pipeName = null;
            string? logPath = null;
            if (args[0] == "--pipe")
            {
                // The prefix comparison is ordinal, so "Dortelio-console-1" is rejected for its
                // capital letter.
                if (string.IsNullOrWhiteSpace(args[1]) || args[1].Length > 160 || !args[1].StartsWith("dortelio-console-", StringComparison.Ordinal))
                {
                    throw new ArgumentException("The console pipe name is invalid.");
                }

                string candidate = args[1];
                // Only ASCII letters, digits, '.', '-' and '_' pass, so a name such as
                // "dortelio-console-a/b" is rejected.
                for (int index = 0; index < candidate.Length; index++)
                {
                    char value = candidate[index];
                    if (!char.IsAsciiLetterOrDigit(value) && value != '.' && value != '-' && value != '_')
                    {
                        throw new ArgumentException("The console pipe name contains unsupported characters.");
                    }
                }

                pipeName = args[1];
            }
            else
            {
                // A relative path is resolved against the current directory before the existence
                // check.
                logPath = Path.GetFullPath(args[1]);
                if (!File.Exists(logPath))
                {
                    throw new FileNotFoundException("The requested log file does not exist.", logPath);
                }
            }

            // Exactly one of pipeName and logPath is non-null here.
            using var window = new ConsoleWindow(pipeName, logPath);
            return window.Run();
        }
        catch (Exception exception)
        {
            // Exception messages, including the argument errors above, are the text the user sees.
            Native.MessageBox(0, exception.Message, "Dortelio Console", 0x00000010);
            return 1;
        }
    }
}

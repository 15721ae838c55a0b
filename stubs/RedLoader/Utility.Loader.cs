// Stand-in for RedLoader (RedLoader.Utility: the command line): only the members Dortelio calls.
namespace RedLoader;

public static partial class Utility
{
    /// <summary>The value after the argument on the game's command line ("--name value" or "--name=value"); null when absent.</summary>
    public static string? GetCommandLineArgValue(string name)
    {
        string[] arguments = Utils.LoaderEnvironment.CommandLine.Length > 0 ? Utils.LoaderEnvironment.CommandLine : Environment.GetCommandLineArgs();
        for (int index = 0; index < arguments.Length; index++)
        {
            string argument = arguments[index];
            if (string.Equals(argument, name, StringComparison.OrdinalIgnoreCase))
                return index + 1 < arguments.Length ? arguments[index + 1] : null;
            if (argument.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                return argument[(name.Length + 1)..];
        }
        return null;
    }
}

namespace NativeModFixture;

/// <summary>
/// A native Dortelio mod for the Loader tests: each hook appends its name to hooks.log beside the
/// assembly, so a test can read which hooks ran and in what order.
/// </summary>
public static class Mod
{
    public static void Boot() => Record("Boot");

    public static void Load() => Record("Load");

    public static void Enable() => Record("Enable");

    private static void Record(string hook) =>
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(typeof(Mod).Assembly.Location)!, "hooks.log"), hook + "\n");
}

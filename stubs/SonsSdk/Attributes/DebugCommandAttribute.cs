// Stand-in for SonsSdk (SonsSdk.Attributes.DebugCommandAttribute): only the members Dortelio calls.
namespace SonsSdk.Attributes;

/// <summary>Marks a method that runs as the named debug console command.</summary>
[AttributeUsage(AttributeTargets.Method)]
public partial class DebugCommandAttribute(string command) : Attribute
{
    public string Command { get; } = command;
}

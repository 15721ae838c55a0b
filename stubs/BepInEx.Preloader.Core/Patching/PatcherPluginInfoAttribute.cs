// Stand-in for BepInEx.Preloader.Core (BepInEx.Preloader.Core.Patching.PatcherPluginInfoAttribute): only the members Dortelio calls.
namespace BepInEx.Preloader.Core.Patching;

[AttributeUsage(AttributeTargets.Class)]
public partial class PatcherPluginInfoAttribute : BepInPlugin
{
    public PatcherPluginInfoAttribute(string GUID, string Name, string Version) : base(GUID, Name, Version)
    {
    }
}

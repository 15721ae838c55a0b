/*
 * Carries the outcome of UnityInfo setup as settable values: the resolved paths, flags for which
 * steps took effect, and the version with its raw text and source. The initializer fills it step
 * by step and returns it. Strings start empty, so they can be serialized without null checks.
 */
namespace Dortelio.Bootstrap;

internal sealed class UnityInfoInitializationState
{
    internal bool OpenAcaiOwned { get; set; }
    internal bool BepInExUnityInfoInitializeUsed { get; set; }
    internal bool UnityInfoAlreadyInitialized { get; set; }
    internal bool UnityInfoPropertiesSet { get; set; }
    internal bool UnityInfoInitializedFieldSet { get; set; }
    internal bool ExecutableExists { get; set; }
    internal bool GameDataPathExists { get; set; }
    internal string ExecutablePath { get; set; } = "";
    internal string GameRootPath { get; set; } = "";
    internal string GameDataPath { get; set; } = "";
    internal string ManagedPath { get; set; } = "";
    internal string UnityInfoType { get; set; } = "";
    internal string UnityVersion { get; set; } = "";
    internal string UnityVersionRaw { get; set; } = "";
    internal string UnityVersionSource { get; set; } = "";
    internal string Detail { get; set; } = "";
}

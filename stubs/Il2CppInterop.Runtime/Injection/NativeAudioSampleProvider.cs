// Stand-in for Il2CppInterop.Runtime fork (Il2CppInterop.Runtime.Injection.NativeAudioSampleProvider): the type the generator imports.
namespace Il2CppInterop.Runtime.Injection;

/// <summary>Helpers that back the game's audio sample providers; the generator binds them by name for one pinned AudioModule build.</summary>
public static partial class NativeAudioSampleProvider
{
}

// Stand-in for Il2CppInterop.Runtime fork (Il2CppInterop.Runtime.Injection.NativeJob): only the members Dortelio calls.
namespace Il2CppInterop.Runtime.Injection;

/// <summary>A scheduled job; the stand-in scheduler runs jobs when they are scheduled, so a job is complete once made.</summary>
public sealed partial class NativeJob
{
    internal NativeJob(NativeJob? dependency)
    {
        Dependency = dependency;
    }

    public NativeJob? Dependency { get; }

    public bool IsCompleted => true;

    public void Complete()
    {
    }
}

// Stand-in for Il2CppInterop.Runtime fork (Il2CppInterop.Runtime.Injection.NativeJobSchedulingException): only the members Dortelio calls.
namespace Il2CppInterop.Runtime.Injection;

/// <summary>A job could not be scheduled; nothing of it ran.</summary>
public partial class NativeJobSchedulingException : Exception
{
    public NativeJobSchedulingException(string message, Exception? innerException = null) : base(message, innerException)
    {
    }
}

namespace Dortelio.Preloader;

/// <summary>
/// Whether new native array storage is zeroed, with the values of Unity's NativeArrayOptions.
/// </summary>
public enum InteropNativeArrayOptions
{
    UninitializedMemory = 0,
    ClearMemory = 1,
}

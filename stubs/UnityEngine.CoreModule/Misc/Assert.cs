// Stand-in for UnityEngine.CoreModule (UnityEngine.Assertions.Assert): checks that throw on failure.
namespace UnityEngine.Assertions;

public static partial class Assert
{
    public static bool raiseExceptions { get; set; } = true;

    /// <summary>
    /// Always runs, whereas Unity's assert methods compile away without UNITY_ASSERTIONS.
    /// </summary>
    public static void IsTrue(bool condition, string? message = null)
    {
        if (!condition) Fail(message ?? "Value was False");
    }

    public static void IsFalse(bool condition, string? message = null)
    {
        if (condition) Fail(message ?? "Value was True");
    }

    public static void IsNotNull(object? value, string? message = null)
    {
        if (value == null || (value is Object o && !o)) Fail(message ?? "Value was Null");
    }

    public static void IsNull(object? value, string? message = null)
    {
        if (value != null && !(value is Object o && !o)) Fail(message ?? "Value was not Null");
    }

    public static void AreEqual<T>(T expected, T actual, string? message = null)
    {
        if (!EqualityComparer<T>.Default.Equals(expected, actual)) Fail(message ?? $"Values are not equal. Expected: {expected} == {actual}");
    }

    public static void AreNotEqual<T>(T expected, T actual, string? message = null)
    {
        if (EqualityComparer<T>.Default.Equals(expected, actual)) Fail(message ?? $"Values are equal. Expected: {expected} != {actual}");
    }

    private static void Fail(string message)
    {
        if (raiseExceptions) throw new AssertionException(message);
        Debug.LogAssertion(message);
    }
}

// Stand-in for UnityEngine.CoreModule (UnityEngine.Assertions.AssertionException): a failed assertion.
namespace UnityEngine.Assertions;

public partial class AssertionException : Exception
{
    public AssertionException(string message) : base(message)
    {
    }
}

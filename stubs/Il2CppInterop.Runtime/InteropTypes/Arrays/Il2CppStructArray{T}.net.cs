// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<T>): a span over the array's own elements.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public partial class Il2CppStructArray<T>
{
    public Span<T> AsSpan() => ItemSpan;
}

// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T>): a span over the array's elements, as the interop's struct arrays give.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public abstract partial class Il2CppArrayBase<T>
{
    /// <summary>The elements in place; writes through the span change the array.</summary>
    public Span<T> AsSpan() => _items;
}

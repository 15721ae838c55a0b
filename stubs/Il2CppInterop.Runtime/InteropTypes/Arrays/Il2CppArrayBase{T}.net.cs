// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T>): the elements as a span, for the struct array's view.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public abstract unsafe partial class Il2CppArrayBase<T>
{
    private protected Span<T> ItemSpan => _items ?? new Span<T>((void*)ItemStart, Length);
}

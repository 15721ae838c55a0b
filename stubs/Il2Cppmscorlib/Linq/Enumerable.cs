// Stand-in for Il2Cppmscorlib (Il2CppSystem.Linq.Enumerable): the sequence helpers callers use.
namespace Il2CppSystem.Linq;

public static partial class Enumerable
{
    public static bool Contains<TSource>(Collections.Generic.IEnumerable<TSource> source, TSource value) =>
        source.AsManaged().Contains(value);
}

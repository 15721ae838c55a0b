// Stand-in for Il2Cppmscorlib (Il2CppSystem.Collections.Generic.List<T>.Enumerator): the list's own enumerator, over the managed one.
namespace Il2CppSystem.Collections.Generic;

public partial class List<T>
{
    public struct Enumerator
    {
        private System.Collections.Generic.List<T>.Enumerator _inner;

        internal Enumerator(System.Collections.Generic.List<T>.Enumerator inner) => _inner = inner;

        public T Current => _inner.Current;

        public bool MoveNext() => _inner.MoveNext();

        public void Dispose() => _inner.Dispose();
    }
}

// Stand-in for Il2Cppmscorlib (Il2CppSystem.Collections.Generic.IList<T>): the wrapped list also serves where a managed list is taken (serializer settings).
namespace Il2CppSystem.Collections.Generic;

public partial class IList<T> : System.Collections.Generic.IList<T>
{
    private System.Collections.Generic.IList<T> Managed => _list ?? System.Array.Empty<T>();

    public int IndexOf(T item) => Managed.IndexOf(item);

    public void Insert(int index, T item) => _list!.Insert(index, item);

    public void RemoveAt(int index) => _list!.RemoveAt(index);

    public bool IsReadOnly => Managed.IsReadOnly;

    public void CopyTo(T[] array, int arrayIndex) => Managed.CopyTo(array, arrayIndex);

    System.Collections.Generic.IEnumerator<T> System.Collections.Generic.IEnumerable<T>.GetEnumerator() => Managed.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => Managed.GetEnumerator();
}

// Stand-in for Il2Cppmscorlib (Il2CppSystem.Nullable<T>): a wrapped optional value.
namespace Il2CppSystem;

public partial class Nullable<T> : ValueType
{
    public Nullable(IntPtr pointer) : base(pointer)
    {
        // Ignores the pointer, so HasValue is false; the interop wrapper reads the runtime value.
        value = default!;
    }

    public Nullable()
    {
        value = default!;
    }

    public Nullable(T value)
    {
        this.value = value;
        has_value = true;
    }

    public bool has_value;

    public T value;

    public bool HasValue => has_value;

    public T Value => has_value ? value : throw new InvalidOperationException("Nullable object must have a value.");

    public T GetValueOrDefault() => has_value ? value : default!;

    public T GetValueOrDefault(T defaultValue) => has_value ? value : defaultValue;
}

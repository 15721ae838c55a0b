// Stand-in for RedLoader (RedLoader.ConfigEntry<T>): a setting whose value the code reads.
namespace RedLoader;

public partial class ConfigEntry<T>
{
    public ConfigEntry(T value)
    {
        Value = value;
    }

    public T Value { get; set; }
}

// Stand-in for SUI (SUI.Observable<T>): only the members Dortelio calls.
namespace SUI;

/// <summary>A value that tells its listeners when it changes; elements bind to it both ways.</summary>
public partial class Observable<T>
{
    private T _value;

    public Observable(T value)
    {
        _value = value;
    }

    public event Action<T>? OnValueChanged;

    /// <summary>Setting an equal value raises nothing.</summary>
    public T Value
    {
        get => _value;
        set
        {
            if (EqualityComparer<T>.Default.Equals(_value, value))
                return;
            _value = value;
            OnValueChanged?.Invoke(value);
        }
    }
}

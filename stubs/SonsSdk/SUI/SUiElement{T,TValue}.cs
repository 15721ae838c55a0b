// Stand-in for SUI (SUI.SUiElement<T, TValue>): only the members Dortelio calls.
namespace SUI;

/// <summary>
/// An element that shows a value. Bound to an Observable, it shows the observable's value as it
/// changes, and a change made in the control is written back to the observable.
/// </summary>
public partial class SUiElement<T, TValue> : SUiElement<T>
{
    private Observable<TValue>? _bound;

    public SUiElement(UnityEngine.GameObject root) : base(root)
    {
    }

    /// <summary>The value the control shows.</summary>
    public TValue? CurrentValue { get; private set; }

    public T Value(TValue value)
    {
        Show(value);
        return (T)(object)this;
    }

    /// <summary>Follows the observable from now on, replacing any earlier binding.</summary>
    public T Bind(Observable<TValue> observable)
    {
        Unbind();
        _bound = observable;
        observable.OnValueChanged += Show;
        Show(observable.Value);
        return (T)(object)this;
    }

    public void Unbind()
    {
        if (_bound is null)
            return;
        _bound.OnValueChanged -= Show;
        _bound = null;
    }

    /// <summary>Puts a value into the control without telling the binding.</summary>
    protected virtual void Show(TValue value) => CurrentValue = value;

    /// <summary>The control changed the value: it is shown and written to the binding.</summary>
    protected void OnControlChanged(TValue value)
    {
        CurrentValue = value;
        if (_bound is not null)
            _bound.Value = value;
    }
}

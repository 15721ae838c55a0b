// Stand-in for Il2Cppmscorlib (Il2CppSystem.Delegate): a wrapped delegate over the managed delegate it calls.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppSystem;

public partial class Delegate : Object
{
    public Delegate(IntPtr pointer) : base(pointer)
    {
    }

    protected Delegate()
    {
    }

    /// <summary>The managed delegate this wraps (the stand-in's link between the two worlds).</summary>
    public System.Delegate? ManagedDelegate { get; protected set; }

    public Object? Target => ManagedDelegate?.Target as Object;

    public Reflection.MethodInfo? Method => ManagedDelegate is { } d ? new Reflection.MethodInfo(d.Method) : null;

    public object? DynamicInvoke(params object?[]? args) => ManagedDelegate?.DynamicInvoke(args);

    /// <summary>A wrapped delegate of the given wrapper type over a managed delegate.</summary>
    public static T Wrap<T>(System.Delegate? managed) where T : Delegate => (T)Wrap(typeof(T), managed);

    private static Delegate Wrap(System.Type wrapperType, System.Delegate? managed)
    {
        var wrapper = (Delegate)Activator.CreateInstance(wrapperType, nonPublic: true)!;
        wrapper.ManagedDelegate = managed;
        return wrapper;
    }

    public static Delegate? Combine(Delegate? a, Delegate? b)
    {
        if (a == null) return b;
        if (b == null) return a;
        return Wrap(a.GetType(), System.Delegate.Combine(a.ManagedDelegate, b.ManagedDelegate));
    }

    public static Delegate? Remove(Delegate? source, Delegate? value)
    {
        if (source == null || value == null) return source;
        var rest = System.Delegate.Remove(source.ManagedDelegate, value.ManagedDelegate);
        return rest == null ? null : Wrap(source.GetType(), rest);
    }

    public static Delegate CreateDelegate(Type type, Object? target, Reflection.MethodInfo method)
    {
        var wrapperType = type.ManagedType ?? throw new ArgumentException("Type has no managed type.", nameof(type));
        var invoke = wrapperType.GetMethod("Invoke") ?? throw new ArgumentException("Type is not a delegate.", nameof(type));
        var signature = invoke.GetParameters().Select(p => p.ParameterType).Append(invoke.ReturnType).ToArray();
        var managedType = System.Linq.Expressions.Expression.GetDelegateType(signature);
        var managedMethod = method.ManagedMethod ?? throw new ArgumentException("Method has no managed method.", nameof(method));
        return Wrap(wrapperType, System.Delegate.CreateDelegate(managedType, target, managedMethod));
    }

    /// <summary>One wrapped delegate per entry of the managed invocation list, each of this delegate's type.</summary>
    public Il2CppReferenceArray<Delegate> GetInvocationList() =>
        new(ManagedDelegate?.GetInvocationList().Select(d => Wrap(GetType(), d)).ToArray() ?? System.Array.Empty<Delegate>());

    /// <summary>
    /// With no managed delegate, as after the pointer constructor, every Invoke returns null
    /// instead of calling the runtime delegate.
    /// </summary>
    protected object? InvokeManaged(params object?[] args) => ManagedDelegate?.DynamicInvoke(args);
}

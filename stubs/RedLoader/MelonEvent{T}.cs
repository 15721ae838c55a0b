// Stand-in for RedLoader (RedLoader.MelonEvent<T>): only the members Dortelio calls.
namespace RedLoader;

public partial class MelonEvent<T> : MelonEventBase<LemonAction<T>>
{
    public void Invoke(T arg) => Run(action => action(arg));
}

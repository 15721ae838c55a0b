// Stand-in for RedLoader (RedLoader.MelonEvent<T1, T2>): only the members Dortelio calls.
namespace RedLoader;

public partial class MelonEvent<T1, T2> : MelonEventBase<LemonAction<T1, T2>>
{
    public void Invoke(T1 arg1, T2 arg2) => Run(action => action(arg1, arg2));
}

// Stand-in for RedLoader (RedLoader.MelonEvent): only the members Dortelio calls.
namespace RedLoader;

public partial class MelonEvent : MelonEventBase<LemonAction>
{
    public void Invoke() => Run(action => action());
}

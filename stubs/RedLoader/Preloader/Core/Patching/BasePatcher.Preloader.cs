// Stand-in for RedLoader (RedLoader.Preloader.Core.Patching.BasePatcher): the base of a RedLoader patcher plugin.
namespace RedLoader.Preloader.Core.Patching;

public abstract partial class BasePatcher
{
    protected BasePatcher()
    {
        Info = (PatcherPluginInfoAttribute?)Attribute.GetCustomAttribute(GetType(), typeof(PatcherPluginInfoAttribute))
               ?? throw new InvalidOperationException(GetType().FullName + " has no PatcherPluginInfo attribute.");
    }

    public PatcherPluginInfoAttribute Info { get; }

    public PatcherContext Context { get; set; } = null!;

    public virtual void Initialize()
    {
    }

    public virtual void Finalizer()
    {
    }
}

// Stand-in for SonsSdk (SonsSdk.ItemTools): only the members Dortelio calls.
namespace SonsSdk;

public static partial class ItemTools
{
    /// <summary>Item hooks that mods add before a world exists; they are applied when it starts.</summary>
    public static partial class ItemHookAdder
    {
        private static readonly List<Action> Pending = new();

        public static void Add(Action hook)
        {
            lock (Pending) Pending.Add(hook);
        }

        /// <summary>Runs the pending hooks, in the order added, once.</summary>
        public static void Flush()
        {
            Action[] hooks;
            lock (Pending)
            {
                hooks = Pending.ToArray();
                Pending.Clear();
            }
            foreach (Action hook in hooks) hook();
        }
    }
}

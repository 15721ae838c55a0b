// Stand-in for SonsSdk (SonsSdk.ItemTools): only the members Dortelio calls.
namespace SonsSdk;

public static partial class ItemTools
{
    /// <summary>The object the player holds for the item; null for an unknown item or one not held.</summary>
    public static UnityEngine.GameObject? GetHeldPrefab(int itemId)
    {
        var item = global::Sons.Items.Core.ItemDatabaseManager.ItemById(itemId);
        return item != null && item._heldPrefab ? item._heldPrefab.gameObject : null;
    }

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

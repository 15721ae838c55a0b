// Stand-in for bolt (BoltPrefabs): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public static partial class BoltPrefabs
{
    public static global::Bolt.PrefabId PlayerNetwork = new global::Bolt.PrefabId();
}

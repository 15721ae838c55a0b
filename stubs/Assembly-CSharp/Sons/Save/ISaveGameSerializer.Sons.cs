// Stand-in for Assembly-CSharp (Sons.Save.ISaveGameSerializer<T>): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Save
{
    public partial class ISaveGameSerializer<T> : global::Il2CppSystem.Object
    {
        public ISaveGameSerializer(nint pointer) : base(pointer) { }
    }
}

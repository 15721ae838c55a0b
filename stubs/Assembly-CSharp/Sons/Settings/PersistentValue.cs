// Stand-in for Assembly-CSharp (Sons.Settings.PersistentValue): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Settings
{
    public partial class PersistentValue : global::Il2CppSystem.Object
    {
        public PersistentValue(nint pointer) : base(pointer) { }
        public PersistentValue() : base(global::System.IntPtr.Zero) { }
        public string Name { get; set; }
        public bool BoolValue { get; set; }
        public object SettingType { get; set; }
    }
}

// Stand-in for Assembly-CSharp (Sons.Gameplay.PickUp): the amount range a pickup grants; plain fields.
#nullable disable
namespace Sons.Gameplay
{
    public partial class PickUp
    {
        public partial class AmountRange : global::Il2CppSystem.Object
        {
            public AmountRange(nint pointer) : base(pointer) { }
            public AmountRange() : base(global::System.IntPtr.Zero) { }
            public int _min;
            public int _max;
        }
    }
}

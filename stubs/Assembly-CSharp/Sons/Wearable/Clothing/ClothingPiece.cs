// Stand-in for Assembly-CSharp (Sons.Wearable.Clothing.ClothingPiece): the clothing definition a hookup slot holds; only the members Dortelio reads.
#nullable disable
namespace Sons.Wearable.Clothing
{
    public partial class ClothingPiece : global::UnityEngine.Object
    {
        public ClothingPiece(nint pointer) : base(pointer) { }
        public ClothingPiece() : base(global::System.IntPtr.Zero) { }
        public int _itemId;
        public int _slot;
    }
}

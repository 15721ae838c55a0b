// Stand-in for Assembly-CSharp (ItemPlatingRendererUpdater): the refresh the plating module calls: each renderer's _GoldAmount shows whether the item is plated.
#nullable disable
public partial class ItemPlatingRendererUpdater
{
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ModuleRefreshed(global::Sons.Inventory.ItemInstance item, global::Sons.Inventory.ItemPlatingItemInstanceModule module)
    {
        var block = new global::UnityEngine.MaterialPropertyBlock();
        foreach (var renderer in _renderers)
        {
            renderer.GetPropertyBlock(block);
            block.SetFloat(global::UnityEngine.Shader.PropertyToID("_GoldAmount"), module._isPlated ? 1f : 0f);
            renderer.SetPropertyBlock(block);
        }
    }
}

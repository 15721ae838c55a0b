// Stand-in for Unity.RenderPipelines.Core.Runtime (UnityEngine.Rendering.BitArray128): 128 flags.
namespace UnityEngine.Rendering;

public partial struct BitArray128
{
    private ulong data1;
    private ulong data2;

    public bool this[uint index]
    {
        get => index < 64 ? (data1 & (1ul << (int)index)) != 0 : (data2 & (1ul << (int)(index - 64))) != 0;
        set
        {
            if (index < 64)
            {
                data1 = value ? data1 | (1ul << (int)index) : data1 & ~(1ul << (int)index);
            }
            else
            {
                var bit = 1ul << (int)(index - 64);
                data2 = value ? data2 | bit : data2 & ~bit;
            }
        }
    }

    public bool allFalse => data1 == 0 && data2 == 0;
}

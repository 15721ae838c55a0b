// Stand-in for Assembly-CSharp (TheForest.Items.Special.HeldOnlyItemController): the held-item and coroutine members the inventory enforcement reads.
#nullable disable
namespace TheForest.Items.Special
{
    public partial class HeldOnlyItemController
    {
        public global::UnityEngine.GameObject GetCurrentHeldGo() => null;
        public partial class __c__DisplayClass32_0
        {
            public global::TheForest.Items.Special.HeldOnlyItemController __4__this;
            public partial class ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObGacuObObUnique
            {
                public global::TheForest.Items.Special.HeldOnlyItemController.__c__DisplayClass32_0 __4__this;
                public int __1__state;
                public global::UnityEngine.GameObject currentHeld;
            }
        }
        public partial class _DelaySetActive_d__36
        {
            public int __1__state;
            public global::UnityEngine.GameObject target;
            public bool activeValue;
            public float delay;
        }
        public partial class _SpawnDropItemDelayed_d__39
        {
            public int __1__state;
            public global::UnityEngine.GameObject preSpawned;
            public int itemId;
            public float delay;
        }
        public partial class ControllerItemData
        {
            public float _dropSpawnDelay;
            public bool _useDropOffset;
            public global::UnityEngine.Vector3 _dropPositionOffset;
            public global::UnityEngine.Quaternion _dropRotationOffset;
            public global::Sons.Items.Core.ItemData GetItemCache() => _itemCache;
            public int GetActiveRenderersCount()
            {
                int count = 0;
                if (_held != null) foreach (var held in _held) if (held != null && held.activeSelf) count++;
                return count;
            }
        }
    }
}

using System;
using Sons.Inventory;
using UnityEngine;

namespace Dortelio.Sons;

public sealed partial class InventoryConsumption
{
    internal sealed partial class Presentation
    {
        /// <summary>
        /// Starts the native ConsumeItem for the captured item with the captured callback. An
        /// animated intake first adds the prop observer, which ReleaseObserver takes back out.
        /// </summary>
        internal void Invoke()
        {
            if (Animate && !_observing)
            {
                var current = _props.OnHeldItemInitialized;
                _props.OnHeldItemInitialized = current == null ? _initialized :
                    Il2CppSystem.Delegate.Combine(current, _initialized)
                        .Cast<Il2CppSystem.Action<GameObject, global::Sons.Player.InventoryProps.PropDefinition, ItemInstance>>();
                _observing = true;
            }
            Action.ConsumeItem(Item, Animate, Callback);
        }

        /// <summary>
        /// Removes the same observer instance Invoke added; Remove yields null when it was the
        /// last subscriber.
        /// </summary>
        internal void ReleaseObserver()
        {
            if (!_observing) return;
            _observing = false;
            if (_props == null || _props.WasCollected) return;
            var current = _props.OnHeldItemInitialized;
            _props.OnHeldItemInitialized = current == null ? null :
                Il2CppSystem.Delegate.Remove(current, _initialized)
                    ?.Cast<Il2CppSystem.Action<GameObject, global::Sons.Player.InventoryProps.PropDefinition, ItemInstance>>();
        }
    }
}

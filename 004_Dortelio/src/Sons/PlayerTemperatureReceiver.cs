/*
 * Forwards temperature-volume enter, stay and exit callbacks to one bound owner, tagging each with
 * this component's native pointer and whether the player is inside. Binding is one-shot: Bind
 * works only once, and Unbind by that same owner retires the receiver for good. On destruction it
 * notifies any owner still bound.
 */
using UnityEngine;

namespace Dortelio.Sons
{
    /// <summary>
    /// Receives temperature volume callbacks for the player and forwards them to the
    /// bound environment temperature owner. Once unbound, it cannot be bound again.
    /// </summary>
    public sealed class PlayerTemperatureReceiver : UnityEngine.MonoBehaviour
    {
        private PlayerSurvivalEnvironmentTemperature _owner;
        /// <summary>
        /// Set by Unbind; it blocks any later Bind and makes IsBoundTo false.
        /// </summary>
        private bool _retired;

        public PlayerTemperatureReceiver(System.IntPtr pointer) : base(pointer)
        {
        }

        [Il2CppInterop.Runtime.Attributes.HideFromIl2CppAttribute]
        internal void Bind(PlayerSurvivalEnvironmentTemperature owner)
        {
            // Throws on a second Bind, after retirement, or for a null or disposed owner.
            if (_retired || _owner != null || owner == null || owner.IsDisposed)
            {
                throw new System.InvalidOperationException(
                    "A temperature receiver cannot be rebound.");
            }

            _owner = owner;
        }

        [Il2CppInterop.Runtime.Attributes.HideFromIl2CppAttribute]
        internal bool IsBoundTo(PlayerSurvivalEnvironmentTemperature owner)
        {
            return !_retired && ReferenceEquals(_owner, owner);
        }

        [Il2CppInterop.Runtime.Attributes.HideFromIl2CppAttribute]
        internal void Unbind(PlayerSurvivalEnvironmentTemperature owner)
        {
            // An Unbind from a different owner is ignored, so the current binding stays.
            if (!ReferenceEquals(_owner, owner))
            {
                return;
            }

            _retired = true;
            _owner = null;
        }

        public void OnEnteredTemperatureVolume(float temperatureCelsius)
        {
            _owner?.Receive(Pointer, true, temperatureCelsius);
        }

        public void OnStayedTemperatureVolume(float temperatureCelsius)
        {
            _owner?.Receive(Pointer, true, temperatureCelsius);
        }

        public void OnExitedTemperatureVolume(float temperatureCelsius)
        {
            // The false flag marks leaving the volume, while enter and stay pass true.
            _owner?.Receive(Pointer, false, temperatureCelsius);
        }

        private void OnDestroy()
        {
            // Nothing is sent if the receiver was never bound or was already unbound.
            _owner?.ReceiverDestroyed();
        }
    }
}

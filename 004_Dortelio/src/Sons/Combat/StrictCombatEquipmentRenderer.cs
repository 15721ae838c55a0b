/*
 * Polls the asynchronous instantiate operation of the prepared controller's ItemRenderable and
 * reports whether the equipment object is ready. The constructor captures the reservation's stage,
 * controller, weapon, item object and renderer, and validates them. Each Read validates these
 * sources, reads the operation handle before and after inspecting its status, and requires the
 * frame and snapshot revision to stay unchanged. The first non-null operation seen is retained,
 * and later reads must find the same operation and version. ContextChanged and Failed stick once
 * stored; any exception inside Read stores ContextChanged.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Dortelio.Sons.Combat
{
    internal sealed class StrictCombatEquipmentRenderer
    {
        private readonly StrictCombatPreparedEquipment _reservation;
        private readonly StrictCombatEquipmentPrefab _stage;
        private readonly Action _requireOperation;
        private readonly global::Sons.Weapon.RangedWeaponController _controller;
        private readonly global::Sons.Weapon.RangedWeapon _weapon;
        private readonly UnityEngine.GameObject _itemObject;
        private readonly UnityEngine.GameObject _root;
        private readonly global::Sons.Items.Core.ItemRenderable _renderer;
        /// <summary>
        /// The first operation observed and its version; RequireRetainedOperation rejects any later
        /// difference.
        /// </summary>
        private AsyncOperationBase<UnityEngine.GameObject> _operation;
        private int _version;
        /// <summary>
        /// The object from the last Ready result; later reads require the operation and the
        /// renderer to still point at it.
        /// </summary>
        private UnityEngine.GameObject _loaded;
        private StrictCombatEquipmentRendererStatus _status;
        /// <summary>
        /// Throws ArgumentNullException for null arguments, and InvalidOperationException when
        /// ownership is not current or a source check fails. A null stage leaves _root null, which
        /// makes RequireSources throw.
        /// </summary>
        internal StrictCombatEquipmentRenderer(
            StrictCombatPreparedEquipment reservation,
            Action requireOperation)
        {
            _reservation = reservation ?? throw new ArgumentNullException(nameof(reservation));
            _requireOperation = requireOperation ?? throw new ArgumentNullException(nameof(requireOperation));
            RequireOwnership();
            _requireOperation();
            _stage = reservation.Stage;
            _controller = reservation.Controller;
            _weapon = reservation.Weapon;
            _itemObject = reservation.ItemObject;
            _root = _stage?.Root;
            if (!Live(_controller)) throw new InvalidOperationException("The prepared controller is unavailable.");
            _renderer = _controller.GetComponent<global::Sons.Items.Core.ItemRenderable>();
            RequireSources();
        }
        internal StrictCombatEquipmentRendererStatus Read(
            out UnityEngine.GameObject loaded)
        {
            loaded = null;
            if (_status == StrictCombatEquipmentRendererStatus.ContextChanged ||
                _status == StrictCombatEquipmentRendererStatus.Failed) return _status;
            // Returns ContextChanged without storing it, so a later call on the owning thread can
            // still proceed.
            if (!_reservation.Source.Owner.IsCurrentNativeHealthOwner(_reservation.Source.Life))
                return StrictCombatEquipmentRendererStatus.ContextChanged;
            try
            {
                var frame = UnityEngine.Time.frameCount;
                if (!_reservation.Source.Owner.TryRead(
                        out _,
                        out var snapshot))
                    throw new InvalidOperationException("Accepted equipment state is unavailable.");
                var revision = snapshot.Revision;
                RequireSources();
                // The operation is read here and again after the status is inspected, so a handle
                // swapped in between is detected.
                var firstOperation = ReadOperation(out var firstVersion);
                if (firstOperation != null && _operation == null)
                {
                    _operation = firstOperation;
                    _version = firstVersion;
                }
                RequireRetainedOperation(firstOperation, firstVersion);
                var result = StrictCombatEquipmentRendererStatus.Pending;
                UnityEngine.GameObject candidate = null;
                if (firstOperation != null)
                {
                    // The raw Addressables status: 0 is None, 1 is Succeeded and 2 is Failed. A
                    // succeeded operation whose instance is not yet ready stays Pending.
                    var status = (int)firstOperation.m_Status;
                    var instance = firstOperation._Result_k__BackingField;
                    if ((object)_loaded != null)
                    {
                        if (!Live(_loaded) || !Same(instance, _loaded) ||
                            !Same(_renderer._cachedLoadedObject, _loaded))
                            throw new InvalidOperationException("The loaded equipment object changed.");
                    }
                    if (status == 2)
                        result = StrictCombatEquipmentRendererStatus.Failed;
                    else if (status == 1 && IsReady(instance))
                    {
                        candidate = instance;
                        result = StrictCombatEquipmentRendererStatus.Ready;
                    }
                    else if (status != 0 && status != 1)
                        throw new InvalidOperationException("The equipment load status is invalid.");
                }
                RequireSources();
                var secondOperation = ReadOperation(out var secondVersion);
                RequireRetainedOperation(secondOperation, secondVersion);
                // Both reads must agree on whether an operation exists, and on its pointer and
                // version.
                if ((firstOperation == null) != (secondOperation == null) ||
                    (firstOperation != null &&
                     (!Same(firstOperation, secondOperation) ||
                      firstVersion != secondVersion)))
                    throw new InvalidOperationException("The equipment load operation changed.");
                // A Ready result is confirmed again against the second read before it is accepted.
                if (result == StrictCombatEquipmentRendererStatus.Ready &&
                    (secondOperation.m_Status != AsyncOperationStatus.Succeeded ||
                     !Same(secondOperation._Result_k__BackingField, candidate) ||
                     !IsReady(candidate)))
                    throw new InvalidOperationException("The equipment load completion changed.");
                RequireOwnership();
                if (UnityEngine.Time.frameCount != frame ||
                    !_reservation.Source.Owner.TryRead(
                        out _,
                        out snapshot) || snapshot.Revision != revision)
                    throw new InvalidOperationException("Accepted equipment state changed during rendering.");
                // The result is stored only after every check has passed; Pending is stored as
                // well.
                _status = result;
                if (result == StrictCombatEquipmentRendererStatus.Ready)
                {
                    _loaded = candidate;
                    loaded = candidate;
                }
                return _status;
            }
            catch (Exception)
            {
                _status = StrictCombatEquipmentRendererStatus.ContextChanged;
                return _status;
            }
        }
        /// <summary>
        /// Returns null when no handle or internal operation exists. Throws when the handle's
        /// version differs from the operation's version.
        /// </summary>
        private AsyncOperationBase<UnityEngine.GameObject> ReadOperation(out int version)
        {
            version = 0;
            var handle = _renderer._instantiateAsyncOperationHandle;
            if (handle == null || handle.WasCollected) return null;
            var operation = handle.m_InternalOp;
            if (operation == null || operation.WasCollected || operation.Pointer == 0)
                return null;
            version = handle.m_Version;
            if (operation.m_Version != version)
                throw new InvalidOperationException("The equipment load operation was recycled.");
            return operation;
        }
        private void RequireRetainedOperation(
            AsyncOperationBase<UnityEngine.GameObject> operation,
            int version)
        {
            // Does nothing until an operation is retained. After that, a null operation also
            // fails, because Same rejects null.
            if (_operation != null &&
                (!Same(operation, _operation) || version != _version ||
                 _operation.m_Version != _version))
                throw new InvalidOperationException("The retained equipment load operation changed.");
        }
        /// <summary>
        /// Requires an unchanged stage and root, an item object parented to the root, a controller
        /// and weapon inside the item object, and a renderer on the controller's own GameObject.
        /// Exactly one ItemRenderable must exist under the weapon, counting inactive children.
        /// </summary>
        private void RequireSources()
        {
            RequireOwnership();
            _requireOperation();
            if (!_reservation.IsCurrentOwnership ||
                !ReferenceEquals(_reservation.Stage, _stage) || _stage == null ||
                !Live(_root) || !Same(_stage.Root, _root) ||
                !Live(_itemObject) || !Same(_stage.Clone, _itemObject) ||
                !Same(_reservation.ItemObject, _itemObject) ||
                !Same(_itemObject.transform.parent, _root.transform) ||
                !Live(_controller) || !Same(_reservation.Controller, _controller) ||
                !Live(_weapon) || !Same(_reservation.Weapon, _weapon) ||
                !Within(_controller.transform, _itemObject.transform) ||
                !Within(_weapon.transform, _itemObject.transform) ||
                !Live(_renderer) ||
                !Same(
                    _controller.GetComponent<global::Sons.Items.Core.ItemRenderable>(),
                    _renderer) ||
                !Same(_renderer.gameObject, _controller.gameObject))
                throw new InvalidOperationException("The equipment renderer sources changed.");
            var renderers = _weapon.GetComponentsInChildren<
                global::Sons.Items.Core.ItemRenderable>(true);
            if (renderers == null || renderers.WasCollected || renderers.Length != 1 ||
                !Same(renderers[0], _renderer))
                throw new InvalidOperationException("The equipment renderer association changed.");
            _requireOperation();
            RequireOwnership();
        }
        private void RequireOwnership()
        {
            if (!_reservation.IsCurrentOwnership)
                throw new InvalidOperationException(
                    "The equipment life is not current on this thread.");
        }
        /// <summary>
        /// Ready means the renderer has cached this object as the loaded object, the controller
        /// uses its transform, the weapon reports its renderable as loaded, and the object is a
        /// strict descendant of the stage root.
        /// </summary>
        private bool IsReady(UnityEngine.GameObject result)
        {
            return Live(result) && Same(_renderer._cachedLoadedObject, result) &&
                Live(result.transform) && Same(_controller._renderableTransform, result.transform) &&
                _weapon._renderableIsLoaded && !Same(result, _root) &&
                result.transform.IsChildOf(_root.transform);
        }
        /// <summary>
        /// True when the child is the parent itself or one of its descendants.
        /// </summary>
        private static bool Within(UnityEngine.Transform child, UnityEngine.Transform parent)
        {
            return Live(child) && Live(parent) &&
                (Same(child, parent) || child.IsChildOf(parent));
        }
        private static bool Live(UnityEngine.Object value)
        {
            return (object)value != null && !value.WasCollected && value;
        }
        /// <summary>
        /// Unlike the binding's version, this also rejects a zero native pointer.
        /// </summary>
        private static bool Same(Il2CppObjectBase first, Il2CppObjectBase second)
        {
            return first != null && second != null && !first.WasCollected &&
                !second.WasCollected && first.Pointer != 0 &&
                first.Pointer == second.Pointer;
        }
    }
}

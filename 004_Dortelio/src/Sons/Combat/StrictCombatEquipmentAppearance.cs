/*
 * Captures an equipped item's visual-variant and plating state along with every renderer, mesh
 * filter and parent transform it touches, then applies that state to the loaded object only while
 * the capture still holds. The constructor turns each observed reference into a closure in _checks
 * that re-reads it and throws on any difference, and queues one apply/readback pair per
 * VisualVariantController and ItemPlatingRendererUpdater in _calls. TryCapture builds an instance;
 * Apply runs the queued calls in order with full verification around each; ReferencesCurrent
 * re-verifies later. Verification is bound to one frame and one owner revision, so BeginFrame must
 * run in the current frame before RequireCurrent. A failure after any mutation began marks the
 * instance uncertain and retires the reservation and its life.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.Gameplay;
using Sons.Inventory;
using Sons.Items.Core;
using Sons.Weapon;
using UnityEngine;

namespace Dortelio.Sons.Combat
{
    internal sealed class StrictCombatEquipmentAppearance
    {
        private readonly StrictCombatPreparedEquipment _reservation;
        private readonly StrictCombatEquipmentRenderer _renderer;
        private readonly Action _requireOperation;
        private readonly GameObject _loaded;
        private readonly ItemInstance _item;
        private readonly ItemData _data;
        private readonly VisualVariantItemInstanceModule _variant;
        private readonly ItemPlatingItemInstanceModule _plating;
        private readonly int _variantNumber;
        private readonly bool _isPlated;
        private readonly bool _hasVariant;
        private readonly bool _canBePlated;
        /// <summary>
        /// Closures added only during construction; RequireCurrent runs every one of them, and each
        /// throws through Require when a captured reference or value no longer matches.
        /// </summary>
        private readonly List<Action> _checks = new List<Action>();
        /// <summary>
        /// Controller entries come first, then updater entries; apply mutates the object and
        /// readback confirms its effect.
        /// </summary>
        private readonly List<(Action apply, Action readback)> _calls = new List<(Action, Action)>();
        /// <summary>
        /// Frame number and owner revision that RequireFrame compares against; BeginFrame replaces
        /// both.
        /// </summary>
        private int _frame;
        /// <summary>
        /// Number of calls whose apply returned; only their readbacks are run by RequireCurrent.
        /// </summary>
        private int _completed;
        /// <summary>
        /// Counts RetainComponent calls across the whole capture, capped at 256.
        /// </summary>
        private int _componentCount;
        private ulong _revision;
        private bool _attempted;
        /// <summary>
        /// Set just before the first apply, so a failure afterwards retires the reservation, while
        /// a failure before it does not.
        /// </summary>
        private bool _mutationAttempted;
        private bool _applied;
        private bool _uncertain;

        private StrictCombatEquipmentAppearance(
            StrictCombatPreparedEquipment reservation,
            StrictCombatEquipmentRenderer renderer,
            Action requireOperation,
            GameObject loaded)
        {
            _reservation = reservation;
            _renderer = renderer;
            _requireOperation = requireOperation;
            _loaded = loaded;
            _item = reservation.Source.Item;
            _data = _item._data;
            _hasVariant = _data._hasVisualVariant;
            _canBePlated = _data._canBePlated;
            // At most 32 modules are accepted, and a second module of either type fails Require,
            // so at most one of each is kept.
            foreach (var module in RetainList(() => _item._modules, 32))
            {
                var baseObject = (Il2CppObjectBase)module;
                Require(Valid(baseObject));
                var variantModule = baseObject.TryCast<VisualVariantItemInstanceModule>();
                if (variantModule != null)
                {
                    Require(_variant == null);
                    _variant = variantModule;
                }

                var platingModule = baseObject.TryCast<ItemPlatingItemInstanceModule>();
                if (platingModule != null)
                {
                    Require(_plating == null);
                    _plating = platingModule;
                }
            }

            // Inactive children are included; both arrays are copied so the checks added below can
            // compare later reads element by element.
            var retainedControllers = _loaded.GetComponentsInChildren<VisualVariantController>(true);
            var retainedUpdaters = _loaded.GetComponentsInChildren<ItemPlatingRendererUpdater>(true);
            Require(Valid(retainedControllers) && retainedControllers.Length <= 32
                    && Valid(retainedUpdaters) && retainedUpdaters.Length <= 32);
            var expectedControllers = Copy(retainedControllers);
            var expectedUpdaters = Copy(retainedUpdaters);
            _checks.Add(() =>
            {
                Match(_loaded.GetComponentsInChildren<VisualVariantController>(true), expectedControllers);
            });
            _checks.Add(() =>
            {
                Match(_loaded.GetComponentsInChildren<ItemPlatingRendererUpdater>(true), expectedUpdaters);
            });
            // Module, data flags and components must agree: a variant module is required unless
            // the data has no variant and no controller exists, and a data flag set with no
            // matching component also fails.
            Require((_variant != null || (!_hasVariant && retainedControllers.Length == 0))
                    && (_plating != null || (!_canBePlated && retainedUpdaters.Length == 0))
                    && (!_hasVariant || retainedControllers.Length > 0)
                    && (!_canBePlated || retainedUpdaters.Length > 0));
            // Captured once; RequireCurrent later requires the modules to still report these exact
            // values.
            _variantNumber = _variant == null ? 0 : _variant._variantNum;
            _isPlated = _plating != null && _plating._isPlated;
            // Shared across all controllers, so any renderer reached twice, as a primary or as a
            // LOD, fails capture.
            var seenTargets = new HashSet<IntPtr>();
            foreach (var retainedController in expectedControllers)
            {
                var controller = retainedController;
                RetainComponent(controller);
                var visuals = RetainArray(() => controller._visuals, 64);
                Require(visuals.Length != 0);
                var controllerReadbacks = new List<Action>();
                foreach (var visual in visuals)
                {
                    Require(Valid(visual));
                    var variants = RetainArray(() => visual._variants, 64);
                    // Negative variant numbers clamp to 0; for example -1 selects variants[0],
                    // while 2 requires at least three variants.
                    var selectedIndex = Math.Max(0, _variantNumber);
                    Require(selectedIndex < variants.Length);
                    var selected = variants[selectedIndex];
                    Require(Valid(selected));
                    var material = selected._material;
                    var mesh = selected._mesh;
                    Require(Live(material) && (mesh == null || Live(mesh)));
                    _checks.Add(() =>
                    {
                        Require(Live(material) && Same(selected._material, material)
                                && SameOptional(selected._mesh, mesh) && (mesh == null || Live(mesh)));
                    });
                    var primary = visual._renderer;
                    _checks.Add(() => Require(Same(visual._renderer, primary)));
                    CaptureVariantTarget(primary, material, mesh, seenTargets, controllerReadbacks);
                    foreach (var lod in RetainArray(() => visual._lods, 64))
                    {
                        CaptureVariantTarget(lod, material, mesh, seenTargets, controllerReadbacks);
                    }
                }

                // Apply hands this controller to the variant module; readback confirms each
                // captured renderer now shows the selected material and, when present, mesh.
                _calls.Add((() => _variant.ApplyVariant(controller), () =>
                {
                    foreach (var readback in controllerReadbacks)
                    {
                        readback();
                    }
                }));
            }

            foreach (var retainedUpdater in expectedUpdaters)
            {
                var updater = retainedUpdater;
                RetainComponent(updater);
                var targets = RetainList(() => updater._renderers, 64);
                Require(targets.Length != 0);
                foreach (var target in targets)
                {
                    RetainComponent(target);
                }

                // Readback requires each renderer's _GoldAmount property to be exactly 1 when the
                // item was plated at capture and 0 otherwise.
                _calls.Add((() => updater.ModuleRefreshed(_item, _plating), () =>
                {
                    var property = Shader.PropertyToID("_GoldAmount");
                    var block = new MaterialPropertyBlock();
                    foreach (var target in targets)
                    {
                        // One block is reused for every target and cleared before each read.
                        block.Clear();
                        target.GetPropertyBlock(block);
                        Require(block.GetFloat(property) == (_isPlated ? 1f : 0f));
                    }
                }));
            }
        }

        internal bool IsUncertain => _uncertain;
        /// <summary>
        /// Becomes false once the instance is uncertain, even after a successful Apply.
        /// </summary>
        internal bool IsApplied => _applied && !_uncertain;

        /// <summary>
        /// Returns false instead of throwing for null inputs, lost ownership, a renderer that is
        /// not ready, or any Require failure in the constructor. The frame and revision are read
        /// before construction and checked by RequireCurrent afterwards, so a capture that spans a
        /// frame boundary or a revision change is rejected.
        /// </summary>
        internal static bool TryCapture(
            StrictCombatPreparedEquipment reservation,
            StrictCombatEquipmentRenderer renderer,
            Action requireOperation,
            out StrictCombatEquipmentAppearance appearance)
        {
            appearance = null;
            try
            {
                if (reservation == null || renderer == null || requireOperation == null
                    || !reservation.IsCurrentOwnership)
                {
                    return false;
                }

                var frame = Time.frameCount;
                if (!reservation.Source.Owner.TryRead(out _, out var snapshot))
                {
                    return false;
                }

                var revision = snapshot.Revision;
                requireOperation();
                if (renderer.Read(out var loaded)
                    != StrictCombatEquipmentRendererStatus.Ready)
                {
                    return false;
                }

                var result = new StrictCombatEquipmentAppearance(
                    reservation,
                    renderer,
                    requireOperation,
                    loaded)
                {
                    _frame = frame,
                    _revision = revision
                };
                // With _completed at 0 this verifies only the captured checks, not any call
                // readbacks.
                result.RequireCurrent();
                appearance = result;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs at most once: _attempted is set before any work, so a retry returns false even when
        /// the first attempt failed before mutating.
        /// </summary>
        internal bool Apply()
        {
            if (_attempted || _uncertain || !_reservation.IsCurrentOwnership)
            {
                return false;
            }

            _attempted = true;
            try
            {
                BeginFrame();
                RequireCurrent();
                foreach (var call in _calls)
                {
                    RequireCurrent();
                    // Set before the call, so an exception thrown inside apply still counts as a
                    // mutation.
                    _mutationAttempted = true;
                    call.apply();
                    // Incremented only after apply returns; for example, after two of three calls,
                    // RequireCurrent checks readbacks 0 and 1 before running the third.
                    _completed++;
                    RequireCurrent();
                }

                RequireCurrent();
                _applied = true;
                return true;
            }
            catch (Exception)
            {
                // Retires only when some apply was reached; earlier failures leave the reservation
                // untouched.
                RetireIfMutated();
                return false;
            }
        }

        /// <summary>
        /// Requires a completed, certain Apply and the current health owner, then re-baselines
        /// frame and revision before verifying all checks and all completed readbacks.
        /// </summary>
        internal bool ReferencesCurrent()
        {
            if (!IsApplied || !_reservation.Source.Owner.IsCurrentNativeHealthOwner(_reservation.Source.Life))
            {
                return false;
            }

            try
            {
                BeginFrame();
                RequireCurrent();
                return true;
            }
            catch (Exception)
            {
                RetireIfMutated();
                return false;
            }
        }

        /// <summary>
        /// Once uncertain, IsApplied stays false and Apply refuses to run again.
        /// </summary>
        private void RetireIfMutated()
        {
            if (!_mutationAttempted)
            {
                return;
            }

            _uncertain = true;
            _reservation.Retire();
            _reservation.Source.Life.Retire();
        }

        /// <summary>
        /// Only refreshes the frame and revision baselines after confirming ownership; it verifies
        /// nothing else.
        /// </summary>
        private void BeginFrame()
        {
            Require(_reservation.IsCurrentOwnership);
            _requireOperation();
            Require(_reservation.Source.Owner.TryRead(out _, out var snapshot));
            _revision = snapshot.Revision;
            _frame = Time.frameCount;
        }

        /// <summary>
        /// Checks run in order: ownership, operation, frame and revision, renderer identity, the
        /// item and module chain, the captured checks, completed readbacks, and finally the frame
        /// again so a change during verification is caught.
        /// </summary>
        private void RequireCurrent()
        {
            Require(!_uncertain && _reservation.IsCurrentOwnership);
            _requireOperation();
            RequireFrame();
            Require(_renderer.Read(out var loaded)
                    == StrictCombatEquipmentRendererStatus.Ready
                    && Same(loaded, _loaded));
            Require(Live(_loaded)
                    && Same(_reservation.Source.Item, _item)
                    && Same(_item._data, _data)
                    && _data._hasVisualVariant == _hasVariant
                    && _data._canBePlated == _canBePlated
                    && Same(((HeldControllerBase)_reservation.Controller)._itemInstance, _item)
                    && Same(_item._ItemObject_k__BackingField, _reservation.ItemObject)
                    && (_variant == null || (Valid(_variant) && _variant._variantNum == _variantNumber))
                    && (_plating == null || (Valid(_plating) && _plating._isPlated == _isPlated)));
            foreach (var readback in _checks)
            {
                readback();
            }
            for (var index = 0; index < _completed; index++)
            {
                _calls[index].readback();
            }

            _requireOperation();
            RequireFrame();
        }

        private void RequireFrame()
        {
            // A failed owner read fails this check as well.
            Require(_reservation.IsCurrentOwnership && Time.frameCount == _frame
                && _reservation.Source.Owner.TryRead(out _, out var snapshot)
                && snapshot.Revision == _revision);
        }

        /// <summary>
        /// A duplicate renderer pointer fails; the mesh filter is retained and checked only when
        /// the variant supplies a mesh.
        /// </summary>
        private void CaptureVariantTarget(
            Renderer target,
            Material material,
            Mesh mesh,
            HashSet<IntPtr> seen,
            List<Action> readbacks)
        {
            RetainComponent(target);
            Require(seen.Add(target.Pointer));
            MeshFilter filter = null;
            if (mesh != null)
            {
                filter = target.GetComponent<MeshFilter>();
                RetainComponent(filter);
                Require(Same(filter.gameObject, target.gameObject));
                var retainedFilter = filter;
                _checks.Add(() =>
                {
                    Require(Same(target.GetComponent<MeshFilter>(), retainedFilter));
                });
            }

            readbacks.Add(() =>
            {
                Require(Same(target.sharedMaterial, material)
                        && (mesh == null || Same(filter.sharedMesh, mesh)));
            });
        }

        /// <summary>
        /// Walks from the component's transform up to the loaded root, at most 64 levels, recording
        /// each parent link as a check; the final check also requires the component to stay under
        /// the root.
        /// </summary>
        private void RetainComponent(Component component)
        {
            Require(Live(component) && ++_componentCount <= 256);
            var transform = component.transform;
            var value = transform.parent;
            var gameObject = component.gameObject;
            Require(Live(transform) && (Same(transform, _loaded.transform)
                                       || transform.IsChildOf(_loaded.transform)));
            var current = transform;
            for (var depth = 0; !Same(current, _loaded.transform);)
            {
                Require(Live(current) && depth++ < 64);
                var child = current;
                var retainedParent = child.parent;
                Require(Live(retainedParent));
                _checks.Add(() =>
                {
                    Require(Live(child) && Live(retainedParent) && Same(child.parent, retainedParent));
                });

                current = retainedParent;
            }

            _checks.Add(() =>
            {
                Require(Live(component) && Live(transform) && Live(gameObject)
                        && Same(component.gameObject, gameObject)
                        && Same(component.transform, transform)
                        && SameOptional(transform.parent, value)
                        && (Same(transform, _loaded.transform)
                            || transform.IsChildOf(_loaded.transform)));
            });
        }

        /// <summary>
        /// The added check requires the same native array object and the same elements as at
        /// capture, up to limit entries.
        /// </summary>
        private T[] RetainArray<T>(Func<Il2CppReferenceArray<T>> read, int limit)
            where T : Il2CppObjectBase
        {
            var array = read();
            Require(Valid(array) && array.Length <= limit);
            var entries = Copy(array);
            _checks.Add(() =>
            {
                Require(Same(read(), array));
                Match(array, entries);
            });
            return entries;
        }

        /// <summary>
        /// Elements are copied at capture; the check requires the same native list, the same count
        /// and the same element at each index.
        /// </summary>
        private T[] RetainList<T>(Func<Il2CppSystem.Collections.Generic.List<T>> read, int limit)
            where T : Il2CppObjectBase
        {
            var list = read();
            Require(Valid(list) && list.Count <= limit);
            var entries = new T[list.Count];
            for (var index = 0; index < entries.Length; index++)
            {
                entries[index] = list[index];
            }

            _checks.Add(() =>
            {
                Require(Same(read(), list) && list.Count == entries.Length);
                for (var index = 0; index < entries.Length; index++)
                {
                    Require(SameOptional(list[index], entries[index]));
                }
            });
            return entries;
        }

        private static T[] Copy<T>(Il2CppArrayBase<T> array)
            where T : Il2CppObjectBase
        {
            var entries = new T[array.Length];
            for (var index = 0; index < entries.Length; index++)
                entries[index] = array[index];
            return entries;
        }

        private static void Match<T>(Il2CppArrayBase<T> array, T[] entries)
            where T : Il2CppObjectBase
        {
            Require(Valid(array) && array.Length == entries.Length);
            for (var index = 0; index < entries.Length; index++)
                Require(SameOptional(array[index], entries[index]));
        }

        /// <summary>
        /// Every verification goes through here; callers catch the exception and turn it into a
        /// false result.
        /// </summary>
        private static void Require(bool condition)
        {
            if (!condition)
            {
                throw new InvalidOperationException(
                    "The retained equipment appearance is unavailable or changed.");
            }
        }

        /// <summary>
        /// False for null, collected wrappers and zero native pointers.
        /// </summary>
        private static bool Valid(Il2CppObjectBase value)
        {
            return value != null && !value.WasCollected
                && value.Pointer != IntPtr.Zero;
        }

        /// <summary>
        /// Also applies Unity's object truth test, which is false for destroyed objects.
        /// </summary>
        private static bool Live(UnityEngine.Object value) => Valid(value) && value;

        /// <summary>
        /// Native pointer identity; null or collected on either side gives false, so two nulls are
        /// not the same.
        /// </summary>
        private static bool Same(Il2CppObjectBase first, Il2CppObjectBase second)
        {
            return Valid(first) && Valid(second) && first.Pointer == second.Pointer;
        }

        /// <summary>
        /// Treats two nulls as matching, unlike Same.
        /// </summary>
        private static bool SameOptional(Il2CppObjectBase first, Il2CppObjectBase second)
            => first != null ? Same(first, second) : second == null;
    }
}

/*
 * Checks mod-supplied item definitions against the game's item catalog without registering
 * anything, and captures and restores the exact module state of a single item. Plan normalizes a
 * CustomItemDefinition and runs ordered checks to build an ItemRegistrationPlan. It counts that
 * plan under SyncRoot and then calls Refresh, which rebuilds an ItemRegistrationSnapshot from the
 * scene, the catalog and those counters and publishes it as a mod service. Initialize ties Refresh
 * to scene and world changes. ItemModuleSnapshot turns a native item's module save records into
 * canonical JSON, adds the values those records leave out, and fingerprints the result. Later, on
 * the craft execution thread, it rebuilds native records from that JSON and writes the extra
 * values back.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using SonsSdk;
using GSetup = Sons.Gameplay.GameSetup;
using GInventory = Sons.Inventory;
using GCore = Sons.Items.Core;
using Sons.Inventory;
using UnityEngine;

namespace Dortelio.Sons
{
    /// <summary>
    /// Immutable input to ItemRegistration.Plan. The constructor clamps negative ids to 0 and
    /// replaces null strings with empty ones, so Plan never sees a null member. A negative item id
    /// therefore reaches Plan as 0 and is rejected as invalid-item-id.
    /// </summary>
    public sealed class CustomItemDefinition
    {
        /// <summary>
        /// Shorthand for a plain CustomItem with no item type, base item, asset reference or tags,
        /// and with spawning and hot-keying turned off.
        /// </summary>
        public CustomItemDefinition(
            string modId,
            int itemId,
            string itemKey,
            string displayName)
            : this(
                ItemRegistrationKind.CustomItem,
                modId,
                itemId,
                itemKey,
                displayName,
                "",
                0,
                false,
                false,
                "",
                "",
                Array.Empty<string>())
        {
        }

        public CustomItemDefinition(
            ItemRegistrationKind kind,
            string modId,
            int itemId,
            string itemKey,
            string displayName,
            string itemType,
            int baseItemId,
            bool canBeSpawned,
            bool canBeHotKeyed,
            string assetReferenceKind,
            string assetReference,
            IEnumerable<string> tags)
        {
            Kind = kind;
            ModId = modId ?? "";
            ItemId = Math.Max(0, itemId);
            ItemKey = itemKey ?? "";
            DisplayName = displayName ?? "";
            ItemType = itemType ?? "";
            BaseItemId = Math.Max(0, baseItemId);
            CanBeSpawned = canBeSpawned;
            CanBeHotKeyed = canBeHotKeyed;
            AssetReferenceKind = assetReferenceKind ?? "";
            AssetReference = assetReference ?? "";
            // Tags are copied into a read-only array, so later changes to the caller's sequence do
            // not reach the definition. Null, empty and whitespace-only entries are dropped, e.g.
            // {"a", " ", null} becomes {"a"}.
            Tags = Array.AsReadOnly((tags ?? Array.Empty<string>())
                .Where(value => !String.IsNullOrWhiteSpace(value))
                .ToArray());
        }

        public ItemRegistrationKind Kind { get; }
        public string ModId { get; }
        public int ItemId { get; }
        public string ItemKey { get; }
        public string DisplayName { get; }
        public string ItemType { get; }
        public int BaseItemId { get; }
        public bool CanBeSpawned { get; }
        public bool CanBeHotKeyed { get; }
        public string AssetReferenceKind { get; }
        public string AssetReference { get; }
        public IReadOnlyList<string> Tags { get; }
    }

    /// <summary>A planning-only result. It never mutates native item, inventory, or save state.</summary>
    public sealed class ItemRegistrationPlan
    {
        /// <summary>
        /// Internal, so only Plan builds these. Unlike the definition, a null asset reference kind
        /// becomes "none" here. Tags are copied again without filtering, because Plan passes tags
        /// the definition has already filtered.
        /// </summary>
        internal ItemRegistrationPlan(
            ItemRegistrationKind definitionKind,
            string definitionKindName,
            string modId,
            int itemId,
            string itemKey,
            string displayName,
            string itemType,
            int baseItemId,
            string baseItemDisplayName,
            bool canBeSpawned,
            bool canBeHotKeyed,
            string assetReferenceKind,
            string assetReference,
            IReadOnlyList<string> tags,
            bool accepted,
            bool canRegisterNow,
            bool runtimeItemRegistrationEnabled,
            string status,
            string reasonCode,
            string detail,
            string generatedUtc)
        {
            DefinitionKind = definitionKind;
            DefinitionKindName = definitionKindName ?? "";
            ModId = modId ?? "";
            ItemId = Math.Max(0, itemId);
            ItemKey = itemKey ?? "";
            DisplayName = displayName ?? "";
            ItemType = itemType ?? "";
            BaseItemId = Math.Max(0, baseItemId);
            BaseItemDisplayName = baseItemDisplayName ?? "";
            CanBeSpawned = canBeSpawned;
            CanBeHotKeyed = canBeHotKeyed;
            AssetReferenceKind = assetReferenceKind ?? "none";
            AssetReference = assetReference ?? "";
            Tags = Array.AsReadOnly((tags ?? Array.Empty<string>()).ToArray());
            Accepted = accepted;
            CanRegisterNow = canRegisterNow;
            RuntimeItemRegistrationEnabled = runtimeItemRegistrationEnabled;
            Status = status ?? "";
            ReasonCode = reasonCode ?? "";
            Detail = detail ?? "";
            GeneratedUtc = generatedUtc ?? "";
        }

        public ItemRegistrationKind DefinitionKind { get; }
        public string DefinitionKindName { get; }
        public string ModId { get; }
        public int ItemId { get; }
        public string ItemKey { get; }
        public string DisplayName { get; }
        public string ItemType { get; }
        public int BaseItemId { get; }
        public string BaseItemDisplayName { get; }
        public bool CanBeSpawned { get; }
        public bool CanBeHotKeyed { get; }
        public string AssetReferenceKind { get; }
        public string AssetReference { get; }
        public IReadOnlyList<string> Tags { get; }
        /// <summary>
        /// Accepted means every validation step passed. CanRegisterNow also needs runtime
        /// registration enabled and a ready catalog, so with RuntimeItemRegistrationEnabled fixed
        /// at false it is false for every plan.
        /// </summary>
        public bool Accepted { get; }
        public bool CanRegisterNow { get; }
        public bool RuntimeItemRegistrationEnabled { get; }
        public string Status { get; }
        public string ReasonCode { get; }
        public string Detail { get; }
        public string GeneratedUtc { get; }
    }

    /// <summary>
    /// Published record of a registered definition. It has the plan's definition fields plus a
    /// runtime-registered flag and a registration time, and Schema is fixed at 1.
    /// </summary>
    public sealed class CustomItemDefinitionSnapshot
    {
        internal CustomItemDefinitionSnapshot(
            string modId,
            int itemId,
            string itemKey,
            ItemRegistrationKind definitionKind,
            string definitionKindName,
            string displayName,
            string itemType,
            int baseItemId,
            string baseItemDisplayName,
            bool canBeSpawned,
            bool canBeHotKeyed,
            string assetReferenceKind,
            string assetReference,
            IReadOnlyList<string> tags,
            bool runtimeRegistered,
            string registeredUtc)
        {
            ModId = modId ?? "";
            ItemId = Math.Max(0, itemId);
            ItemKey = itemKey ?? "";
            DefinitionKind = definitionKind;
            DefinitionKindName = definitionKindName ?? "";
            DisplayName = displayName ?? "";
            ItemType = itemType ?? "";
            BaseItemId = Math.Max(0, baseItemId);
            BaseItemDisplayName = baseItemDisplayName ?? "";
            CanBeSpawned = canBeSpawned;
            CanBeHotKeyed = canBeHotKeyed;
            AssetReferenceKind = assetReferenceKind ?? "none";
            AssetReference = assetReference ?? "";
            Tags = Array.AsReadOnly((tags ?? Array.Empty<string>()).ToArray());
            RuntimeRegistered = runtimeRegistered;
            RegisteredUtc = registeredUtc ?? "";
        }

        public int Schema => 1;
        public string ModId { get; }
        public int ItemId { get; }
        public string ItemKey { get; }
        public ItemRegistrationKind DefinitionKind { get; }
        public string DefinitionKindName { get; }
        public string DisplayName { get; }
        public string ItemType { get; }
        public int BaseItemId { get; }
        public string BaseItemDisplayName { get; }
        public bool CanBeSpawned { get; }
        public bool CanBeHotKeyed { get; }
        public string AssetReferenceKind { get; }
        public string AssetReference { get; }
        public IReadOnlyList<string> Tags { get; }
        public bool RuntimeRegistered { get; }
        public string RegisteredUtc { get; }
        /// <summary>
        /// Computed on every read. A definition not registered at runtime collides when the catalog
        /// currently lists its id, so the answer follows the catalog's present contents rather than
        /// its contents at registration time.
        /// </summary>
        public bool CatalogCollision =>
            !RuntimeRegistered && ItemCatalog.TryFindItem(ItemId, out _);
    }

    /// <summary>
    /// Immutable state published under the service key. The constructor copies the definition list
    /// and takes RegisteredDefinitionCount from that copy, so the count always equals the list
    /// length. Every count and id is clamped to at least 0.
    /// </summary>
    public sealed class ItemRegistrationSnapshot
    {
        internal ItemRegistrationSnapshot(
            string serviceKey,
            string generatedUtc,
            bool ready,
            string status,
            string detail,
            string sceneName,
            string sceneKind,
            bool isInWorld,
            bool itemCatalogReady,
            string itemCatalogStatus,
            int itemCatalogPublishedCount,
            bool planningEnabled,
            bool runtimeItemRegistrationEnabled,
            IReadOnlyList<CustomItemDefinitionSnapshot> registeredDefinitions,
            int catalogCollisionCount,
            IReadOnlyList<string> supportedDefinitionKinds,
            IReadOnlyList<string> supportedAssetReferenceKinds,
            int maxRegisteredItemDefinitionCount,
            int maxItemKeyLength,
            int maxDisplayNameLength,
            int planRequestCount,
            int acceptedPlanCount,
            int rejectedPlanCount,
            string lastPlanKind,
            string lastPlanStatus,
            string lastPlanDetail,
            string lastPlanReason,
            string lastPlanModId,
            string lastPlanItemKey,
            int lastPlanItemId,
            int lastPlanBaseItemId)
        {
            // A null service key falls back to the same string that ItemRegistration.ServiceKey
            // holds.
            ServiceKey = serviceKey ?? "solmerel.sons.itemRegistration";
            GeneratedUtc = generatedUtc ?? "";
            Ready = ready;
            Status = status ?? "";
            Detail = detail ?? "";
            SceneName = sceneName ?? "";
            SceneKind = sceneKind ?? "";
            IsInWorld = isInWorld;
            ItemCatalogReady = itemCatalogReady;
            ItemCatalogStatus = itemCatalogStatus ?? "";
            ItemCatalogPublishedCount = Math.Max(0, itemCatalogPublishedCount);
            PlanningEnabled = planningEnabled;
            RuntimeItemRegistrationEnabled = runtimeItemRegistrationEnabled;
            RegisteredDefinitions = Array.AsReadOnly(
                (registeredDefinitions ?? Array.Empty<CustomItemDefinitionSnapshot>()).ToArray());
            RegisteredDefinitionCount = RegisteredDefinitions.Count;
            CatalogCollisionCount = Math.Max(0, catalogCollisionCount);
            // Unlike RegisteredDefinitions, these two lists are stored as given rather than
            // copied. ItemRegistration passes its own read-only arrays here.
            SupportedDefinitionKinds = supportedDefinitionKinds ?? Array.Empty<string>();
            SupportedAssetReferenceKinds = supportedAssetReferenceKinds ?? Array.Empty<string>();
            MaxRegisteredItemDefinitionCount = Math.Max(0, maxRegisteredItemDefinitionCount);
            MaxItemKeyLength = Math.Max(0, maxItemKeyLength);
            MaxDisplayNameLength = Math.Max(0, maxDisplayNameLength);
            PlanRequestCount = Math.Max(0, planRequestCount);
            AcceptedPlanCount = Math.Max(0, acceptedPlanCount);
            RejectedPlanCount = Math.Max(0, rejectedPlanCount);
            LastPlanKind = lastPlanKind ?? "";
            LastPlanStatus = lastPlanStatus ?? "";
            LastPlanDetail = lastPlanDetail ?? "";
            LastPlanReason = lastPlanReason ?? "";
            LastPlanModId = lastPlanModId ?? "";
            LastPlanItemKey = lastPlanItemKey ?? "";
            LastPlanItemId = Math.Max(0, lastPlanItemId);
            LastPlanBaseItemId = Math.Max(0, lastPlanBaseItemId);
        }

        public int Schema => 1;
        public string ServiceKey { get; }
        public string GeneratedUtc { get; }
        public bool Ready { get; }
        public string Status { get; }
        public string Detail { get; }
        public string SceneName { get; }
        public string SceneKind { get; }
        public bool IsInWorld { get; }
        public bool ItemCatalogReady { get; }
        public string ItemCatalogStatus { get; }
        public int ItemCatalogPublishedCount { get; }
        public bool PlanningEnabled { get; }
        public bool RuntimeItemRegistrationEnabled { get; }
        public IReadOnlyList<CustomItemDefinitionSnapshot> RegisteredDefinitions { get; }
        public int RegisteredDefinitionCount { get; }
        public int CatalogCollisionCount { get; }
        public IReadOnlyList<string> SupportedDefinitionKinds { get; }
        public IReadOnlyList<string> SupportedAssetReferenceKinds { get; }
        public int MaxRegisteredItemDefinitionCount { get; }
        public int MaxItemKeyLength { get; }
        public int MaxDisplayNameLength { get; }
        public int PlanRequestCount { get; }
        public int AcceptedPlanCount { get; }
        public int RejectedPlanCount { get; }
        public string LastPlanKind { get; }
        public string LastPlanStatus { get; }
        public string LastPlanDetail { get; }
        public string LastPlanReason { get; }
        public string LastPlanModId { get; }
        public string LastPlanItemKey { get; }
        public int LastPlanItemId { get; }
        public int LastPlanBaseItemId { get; }

        /// <summary>
        /// Placeholder state shown before the first Refresh. It is also where the limits come from:
        /// Refresh copies the 512-definition cap, the 96-character key cap and the 128-character
        /// display-name cap from this object, and Plan reads them from the published snapshot.
        /// Changing the numbers here therefore changes validation.
        /// </summary>
        internal static ItemRegistrationSnapshot CreateUnknown()
        {
            return new ItemRegistrationSnapshot(
                "solmerel.sons.itemRegistration",
                DateTimeOffset.UtcNow.ToString("O"),
                false,
                "PENDING",
                "Sons item registration planning has not refreshed yet.",
                "",
                "",
                false,
                false,
                "PENDING",
                0,
                true,
                ItemRegistration.RuntimeItemRegistrationEnabled,
                Array.Empty<CustomItemDefinitionSnapshot>(),
                0,
                ItemRegistration.SupportedDefinitionKinds,
                ItemRegistration.SupportedAssetReferenceKinds,
                512,
                96,
                128,
                0,
                0,
                0,
                "none",
                "INFO",
                "No item registration plan has been validated.",
                "none",
                "",
                "",
                0,
                0);
        }
    }

    /// <summary>
    /// Outcome of a registration attempt, holding three flags (registered, mutation attempted,
    /// native state uncertain) plus a reason, a detail and the definition. ReasonCode and Detail
    /// are stored as given, including null.
    /// </summary>
    public sealed class ItemRegistrationResult
    {
        internal ItemRegistrationResult(
            bool registered,
            bool attempted,
            bool uncertain,
            string reason,
            string detail,
            CustomItemDefinitionSnapshot definition)
        {
            Registered = registered;
            MutationAttempted = attempted;
            NativeStateUncertain = uncertain;
            ReasonCode = reason;
            Detail = detail;
            Definition = definition;
        }

        public bool Registered { get; }
        public bool MutationAttempted { get; }
        public bool NativeStateUncertain { get; }
        public string ReasonCode { get; }
        public string Detail { get; }
        public CustomItemDefinitionSnapshot Definition { get; }
    }

    /// <summary>Fail-closed exact Sons module snapshot with supplemental state that the native save model omits.</summary>
    public sealed class ItemModuleSnapshot
    {
        /// <summary>
        /// Size cap of 64 KiB. FromSerialized checks it on the incoming JSON, both in characters
        /// and in UTF-8 bytes, and again on the canonical output.
        /// </summary>
        public const int MaximumModuleBytes = 64 * 1024;
        /// <summary>
        /// No byte-order mark is written, and invalid surrogates throw instead of being replaced.
        /// This means size checks and fingerprints are never computed on silently altered text.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new(false, true);
        /// <summary>
        /// Private, so every instance comes from FromSerialized and NativeModulesJson is always
        /// canonical. The fingerprint is the hex SHA-256 of a System.Text.Json serialization of the
        /// id, the module JSON and the supplemental state together.
        /// </summary>
        private ItemModuleSnapshot(int itemId, string modules, PlayerInventoryModuleState supplemental)
        {
            ItemId = itemId;
            NativeModulesJson = modules;
            SupplementalState = supplemental;
            var material = JsonSerializer.Serialize(new
            {
                ItemId,
                Modules = NativeModulesJson,
                Supplemental = SupplementalState
            });
            Fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Utf8.GetBytes(material)));
        }

        public int ItemId { get; }
        public string NativeModulesJson { get; }
        public PlayerInventoryModuleState SupplementalState { get; }
        public string Fingerprint { get; }

        /// <summary>
        /// Copies one item's module state without changing the item. It validates the instance and
        /// its definition and requires 1 to 10 modules. It asks the game for save records and
        /// requires one record per module, with matching families in the same order. It
        /// canonicalizes them through FromSerialized, then rechecks that the definition, the module
        /// list and each module object are unchanged before handing out the snapshot. Any failure
        /// returns false with the exception message in detail.
        /// </summary>
        public static bool TryCapture(GInventory.ItemInstance instance, out ItemModuleSnapshot snapshot, out string detail)
        {
            snapshot = null;
            detail = "Capture requires the initialized Unity thread and an actual native item with supported modules.";
            // The thread check sits before the try block, so on the wrong thread the method
            // returns the default detail without throwing.
            if (!Crafting.OnCraftExecutionThread) return false;
            try
            {
                if (instance == null || instance.WasCollected || instance._itemID <= 0)
                    throw new InvalidOperationException(detail);

                var definition = instance.Data;
                var originalModules = instance._modules;
                // CraftExecutionLive must accept the definition, and the definition's id must
                // still equal the instance's id. Module lists outside 1..10 are rejected, which
                // matches the record count FromSerialized allows.
                if (!Crafting.CraftExecutionLive(definition) || definition.Id != instance._itemID ||
                    originalModules == null || originalModules.WasCollected ||
                    originalModules.Count < 1 || originalModules.Count > 10)
                    throw new InvalidOperationException(detail);

                // The module references are copied before the native save call. The identity
                // checks after serialization can then compare against the objects that were
                // present at the start.
                var runtimeModules = new GInventory.ItemInstanceModule[originalModules.Count];
                for (var i = 0; i < runtimeModules.Length; i++) runtimeModules[i] = originalModules[i];
                // Records are compared to the copied modules index by index, so this relies on the
                // game returning records in module order.
                var native = instance.GetModuleSaveData();
                if (native == null || native.WasCollected || native.Count != runtimeModules.Length)
                    throw new InvalidOperationException("Native saving omitted module state.");
                for (var i = 0; i < runtimeModules.Length; i++)
                    if (!ItemRegistration.NativeModuleRecordMatches(runtimeModules[i], native[i]))
                        throw new InvalidOperationException("A module has no exact supported native save record.");
                // Serialization uses the same Settings as CreateNativeRecords, so the JSON stored
                // here is exactly what that reader is later given.
                var candidate = FromSerialized(
                    instance._itemID,
                    Newtonsoft.Json.JsonConvert.SerializeObject(native, Settings()),
                    PlayerInventoryBaseline.CaptureModuleState(instance));
                // Rechecks after the native calls: the definition and module list must still be
                // the same native objects, and the instance must still carry the snapshot's id.
                // Otherwise the copied records could describe a different item.
                if (instance.WasCollected || instance.Data == null ||
                    instance.Data.Pointer != definition.Pointer || instance._itemID != candidate.ItemId ||
                    instance._modules == null || instance._modules.Pointer != originalModules.Pointer ||
                    originalModules.Count != runtimeModules.Length)
                    throw new InvalidOperationException("Native item identity changed during capture.");
                for (var i = 0; i < runtimeModules.Length; i++)
                    if (runtimeModules[i] == null || runtimeModules[i].WasCollected ||
                        originalModules[i] == null || originalModules[i].Pointer != runtimeModules[i].Pointer)
                        throw new InvalidOperationException("Native module identity changed during capture.");
                snapshot = candidate;
                detail = "Native module state copied; no inventory, storage or item custody changed.";
                return true;
            }
            catch (Exception exception) { detail = exception.Message; return false; }
        }

        /// <summary>
        /// Validates and canonicalizes module JSON. It needs one to ten records, each an object
        /// with an integer ModuleId from 0 to 9, with no id repeated. Records are written in
        /// ascending ModuleId order with properties sorted, so equal content always gives the same
        /// string and fingerprint whatever the source order. Any violation throws
        /// ArgumentException.
        /// </summary>
        internal static ItemModuleSnapshot FromSerialized(
            int itemId,
            string json,
            PlayerInventoryModuleState supplemental)
        {
            // The character count is a cheap first bound, and the byte count catches text whose
            // UTF-8 form is larger. For example, 30,000 three-byte characters pass the first test
            // but are 90,000 bytes and fail the second.
            if (itemId <= 0 || json == null ||
                json.Length > MaximumModuleBytes ||
                Utf8.GetByteCount(json) > MaximumModuleBytes ||
                supplemental == null)
                throw new ArgumentException("The module snapshot identity, size or supplemental state is invalid.");

            // Nesting deeper than 32 levels makes Parse throw a JsonException.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                MaxDepth = 32
            });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Array ||
                root.GetArrayLength() < 1 || root.GetArrayLength() > 10)
                throw new ArgumentException("A module snapshot requires one to ten native module records.");
            // Keying records by ModuleId lets TryAdd reject duplicates. Enumeration then yields
            // ascending ids, which gives the canonical record order.
            var modules = new SortedDictionary<int, JsonElement>();
            foreach (var module in root.EnumerateArray())
            {
                if (module.ValueKind != JsonValueKind.Object ||
                    !module.TryGetProperty("ModuleId", out var idProperty) ||
                    !idProperty.TryGetInt32(out var moduleId) ||
                    moduleId < 0 || moduleId > 9 ||
                    !modules.TryAdd(moduleId, module))
                    throw new ArgumentException("Module IDs must be supported and unique.");
            }
            // Supplemental values must be present exactly when their module is. A container volume
            // goes only with a ModuleId 7 record, and limb freshness and blood reveal go together
            // only with a ModuleId 1 record. The volume must also be finite and non-negative, so
            // NaN or -1 is rejected.
            var hasContainer = modules.ContainsKey(7);
            var hasLimb = modules.ContainsKey(1);
            if (supplemental.ContainerVolume.HasValue != hasContainer ||
                supplemental.LimbIsFresh.HasValue != hasLimb ||
                supplemental.LimbBloodReveal.HasValue != hasLimb ||
                (supplemental.ContainerVolume is { } volume &&
                    (!float.IsFinite(volume) || volume < 0f)))
                throw new ArgumentException("Supplemental state does not match the module shape.");

            // The writer is disposed before bytes.Length is read, and disposal flushes its
            // buffered output into the stream. Reading the length inside the using block could see
            // only part of the data.
            using var bytes = new MemoryStream();
            using (var writer = new Utf8JsonWriter(bytes))
            {
                writer.WriteStartArray();
                foreach (var module in modules.Values)
                    WriteCanonical(writer, module);
                writer.WriteEndArray();
            }
            if (bytes.Length > MaximumModuleBytes)
                throw new ArgumentException("Canonical module data exceeds the size limit.");
            // GetBuffer avoids a copy. The buffer can be longer than the data, so only the first
            // Length bytes are decoded.
            return new ItemModuleSnapshot(
                itemId,
                Utf8.GetString(bytes.GetBuffer(), 0, checked((int)bytes.Length)),
                supplemental);
        }

        /// <summary>
        /// Compares the id, the fingerprint, the canonical JSON (ordinally) and the supplemental
        /// state through its == operator.
        /// </summary>
        internal bool SameState(ItemModuleSnapshot other) =>
            other != null &&
            ItemId == other.ItemId &&
            string.Equals(Fingerprint, other.Fingerprint, StringComparison.Ordinal) &&
            string.Equals(NativeModulesJson, other.NativeModulesJson, StringComparison.Ordinal) &&
            SupplementalState == other.SupplementalState;

        /// <summary>
        /// Rebuilds game save records from the canonical JSON, only on the craft execution thread.
        /// The records are re-serialized and passed through FromSerialized, and the result must
        /// match this snapshot exactly. Only then are they returned.
        /// </summary>
        internal IReadOnlyList<GInventory.ItemInstanceModule.SaveData> CreateNativeRecords()
        {
            if (!Crafting.OnCraftExecutionThread)
                throw new InvalidOperationException("Native records require the initialized Unity thread.");
            var records = Newtonsoft.Json.JsonConvert.DeserializeObject<
                Il2CppSystem.Collections.Generic.List<GInventory.ItemInstanceModule.SaveData>>(
                NativeModulesJson,
                Settings());
            if (records == null || records.WasCollected || records.Count < 1 || records.Count > 10)
                throw new InvalidOperationException("Native module records could not be reconstructed.");
            // Reject any deserialized value that the strict reader would normalize or alter.
            var roundTrip = FromSerialized(
                ItemId,
                Newtonsoft.Json.JsonConvert.SerializeObject(records, Settings()),
                SupplementalState);
            if (!SameState(roundTrip))
                throw new InvalidOperationException("The native record reader changed saved module data.");
            // Copied into a managed array so callers index a plain array instead of the Il2Cpp
            // list.
            var values = new GInventory.ItemInstanceModule.SaveData[records.Count];
            for (var i = 0; i < values.Length; i++) values[i] = records[i];
            return values;
        }

        /// <summary>
        /// Writes back the values that save records do not carry. For each ModuleId 3 record, the
        /// perishable module gets the record's remaining time and pause flag. Then the container
        /// volume and the limb state held in SupplementalState are set on their modules. It throws
        /// at the first missing or collected target, and writes made before that point stay in
        /// place.
        /// </summary>
        internal void RestoreSupplemental(
            GInventory.ItemInstance instance,
            IReadOnlyList<GInventory.ItemInstanceModule.SaveData> records)
        {
            foreach (var record in records)
            {
                if (record.ModuleId != 3) continue;
                if (!instance.TryGetModule<GInventory.PerishableItemInstanceModule>(out var module) ||
                    module == null || module.WasCollected ||
                    record.TryCast<GInventory.PerishableItemInstanceModule.PerishableSaveData>() is not { } perishable)
                    throw new InvalidOperationException("The perishable module changed during restoration.");
                // The private backing fields are assigned directly, so no game method runs during
                // the restore.
                module._remainingSecondsUntilDecay = perishable.TimeRemainingInState;
                module._PauseDecay_k__BackingField = perishable.PauseDecay;
            }
            if (SupplementalState.ContainerVolume is { } volume)
            {
                if (!instance.TryGetModule<GInventory.VolumeContainerItemInstanceModule>(out var container) ||
                    container == null || container.WasCollected)
                    throw new InvalidOperationException("The volume module changed during restoration.");
                container._CurrentVolume_k__BackingField = volume;
            }
            if (SupplementalState.LimbIsFresh is { } fresh)
            {
                if (!instance.TryGetModule<GInventory.DismemberedLimbItemInstanceModule>(out var limb) ||
                    limb == null || limb.WasCollected)
                    throw new InvalidOperationException("The limb module changed during restoration.");
                // Reading .Value is sound because FromSerialized required LimbBloodReveal to be
                // present whenever LimbIsFresh is.
                var argb = SupplementalState.LimbBloodReveal.Value;
                limb._isFresh = fresh;
                // Unpacks a packed 32-bit value with the low byte as red and the high byte as
                // alpha. For example, 0xFF102030 gives r=0x30, g=0x20, b=0x10, a=0xFF.
                limb._bloodReveal = new Color32(
                    (byte)(argb & 255u),
                    (byte)((argb >> 8) & 255u),
                    (byte)((argb >> 16) & 255u),
                    (byte)(argb >> 24));
            }
        }

        /// <summary>
        /// Builds fresh settings on each call, with the game's module save-data converter. Type
        /// names are neither written nor read, $-prefixed metadata is ignored, and
        /// MissingMemberHandling.Error makes unexpected members an error instead of dropping them.
        /// </summary>
        private static Newtonsoft.Json.JsonSerializerSettings Settings()
        {
            var converters = new Il2CppSystem.Collections.Generic.List<Newtonsoft.Json.JsonConverter>();
            converters.Add(new GInventory.ItemInstanceModuleSaveDataJsonConverter());
            return new Newtonsoft.Json.JsonSerializerSettings
            {
                TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None,
                MetadataPropertyHandling = Newtonsoft.Json.MetadataPropertyHandling.Ignore,
                MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Error,
                Converters = converters.Cast<Il2CppSystem.Collections.Generic.IList<Newtonsoft.Json.JsonConverter>>()
            };
        }

        /// <summary>
        /// Writes a JSON value recursively with object properties sorted by ordinal name. Arrays
        /// keep their order and scalars are copied as they are. For example,
        /// {"b":1,"a":{"d":2,"c":3}} becomes {"a":{"c":3,"d":2},"b":1}.
        /// </summary>
        private static void WriteCanonical(Utf8JsonWriter writer, JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Object)
            {
                var properties = value.EnumerateObject()
                    .OrderBy(property => property.Name, StringComparer.Ordinal)
                    .ToArray();
                writer.WriteStartObject();
                string previous = null;
                foreach (var property in properties)
                {
                    var name = property.Name;
                    // Sorting places equal names next to each other, so comparing each name only
                    // with the previous one finds every duplicate. Names starting with $ are
                    // refused as type metadata.
                    if (name.StartsWith('$') || name == previous)
                        throw new ArgumentException("JSON type metadata and duplicate properties are not allowed.");
                    previous = name;
                    writer.WritePropertyName(name);
                    WriteCanonical(writer, property.Value);
                }
                writer.WriteEndObject();
            }
            else if (value.ValueKind == JsonValueKind.Array)
            {
                writer.WriteStartArray();
                foreach (var element in value.EnumerateArray()) WriteCanonical(writer, element);
                writer.WriteEndArray();
            }
            else
            {
                value.WriteTo(writer);
            }
        }
    }

    /// <summary>
    /// Bounds for module stacks. The constructor throws ArgumentOutOfRangeException for a count
    /// outside 1..1,000,000, a run count outside 1..4,096 or a size outside 256 bytes..4 MiB.
    /// Default uses all three maxima.
    /// </summary>
    public sealed class ModuleStackLimits
    {
        public const int MaximumCount = 1_000_000;
        public const int MaximumRuns = 4_096;
        public const int MaximumSerializedBytes = 4 * 1024 * 1024;
        public ModuleStackLimits(
            int maxCount = MaximumCount,
            int maxRuns = MaximumRuns,
            int maxSerializedBytes = MaximumSerializedBytes)
        {
            if (maxCount is < 1 or > MaximumCount) throw new ArgumentOutOfRangeException(nameof(maxCount));
            if (maxRuns is < 1 or > MaximumRuns) throw new ArgumentOutOfRangeException(nameof(maxRuns));
            if (maxSerializedBytes is < 256 or > MaximumSerializedBytes)
                throw new ArgumentOutOfRangeException(nameof(maxSerializedBytes));
            MaxCount = maxCount; MaxRuns = maxRuns; MaxSerializedBytes = maxSerializedBytes;
        }
        public int MaxCount { get; }
        public int MaxRuns { get; }
        public int MaxSerializedBytes { get; }
        public static ModuleStackLimits Default { get; } = new();
    }

    /// <summary>
    /// Pairs one module snapshot with a count. The internal constructor stores both without
    /// checking them.
    /// </summary>
    public sealed class ModuleStackRun
    {
        internal ModuleStackRun(ItemModuleSnapshot snapshot, int count)
        {
            Snapshot = snapshot; Count = count;
        }
        public ItemModuleSnapshot Snapshot { get; }
        public int Count { get; }
    }

    /// <summary>
    /// Item registration state for mods. Planning reads the item catalog only; this build
    /// registers no runtime items, so every published item is one the native database holds.
    /// </summary>
    public static class ItemRegistration
    {
        public const string ServiceKey = "solmerel.sons.itemRegistration";
        /// <summary>
        /// Guards _state, the plan counters and the last plan. Publish also calls
        /// Modding.SetService under this lock, so the published service and _state change together.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Every name in ItemRegistrationKind counts as a supported kind, so this list grows with
        /// the enum.
        /// </summary>
        private static readonly IReadOnlyList<string> DefinitionKindNames = Array.AsReadOnly(
            Enum.GetNames(typeof(ItemRegistrationKind)));
        /// <summary>
        /// Only "none" is supported. Plan compares without regard to case, so "NONE" passes, and it
        /// substitutes "none" for a blank value.
        /// </summary>
        private static readonly IReadOnlyList<string> AssetReferenceKindNames = Array.AsReadOnly(new[] { "none" });
        private static ItemRegistrationSnapshot _state;
        /// <summary>
        /// Set by the first Initialize call, so the event handlers are added only once.
        /// </summary>
        private static bool _initialized;
        private static int _planRequestCount;
        private static int _acceptedPlanCount;
        private static int _rejectedPlanCount;
        private static ItemRegistrationPlan _lastPlan;

        /// <summary>
        /// Fixed at false. CanRegisterNow on every plan and the flag in each published snapshot
        /// follow from it.
        /// </summary>
        public static bool RuntimeItemRegistrationEnabled
        {
            get { return false; }
        }

        public static IReadOnlyList<string> SupportedDefinitionKinds
        {
            get { return DefinitionKindNames; }
        }

        public static IReadOnlyList<string> SupportedAssetReferenceKinds
        {
            get { return AssetReferenceKindNames; }
        }

        /// <summary>
        /// Creates the placeholder lazily if read before Initialize or Refresh has published
        /// anything.
        /// </summary>
        public static ItemRegistrationSnapshot State
        {
            get
            {
                lock (SyncRoot)
                {
                    return _state ??= ItemRegistrationSnapshot.CreateUnknown();
                }
            }
        }

        /// <summary>
        /// Checks a definition against the item catalog and the published limits, counts the plan
        /// and publishes it as the last plan. Planning only: nothing is registered and no game state
        /// changes.
        /// </summary>
        public static ItemRegistrationPlan Plan(CustomItemDefinition definition)
        {
            // The published snapshot is read once, so every limit and collision check below uses
            // the same snapshot. Its plan counters do not yet include this plan.
            var snapshot = State;
            var kind = definition?.Kind ?? ItemRegistrationKind.CustomItem;
            // The stored mod id is normalized by SaveData.NormalizeModId, while the blank check
            // below tests the raw definition.ModId.
            var modId = definition == null ? "" : SaveData.NormalizeModId(definition.ModId);
            var itemKey = definition?.ItemKey.Trim() ?? "";
            var displayName = definition?.DisplayName.Trim() ?? "";
            var itemId = definition?.ItemId ?? 0;
            var baseItemId = definition?.BaseItemId ?? 0;
            // A blank asset reference kind defaults to "none", the one supported kind, so leaving
            // it empty passes validation.
            var assetReferenceKind = String.IsNullOrWhiteSpace(definition?.AssetReferenceKind) ? "none" : definition.AssetReferenceKind.Trim();
            var accepted = false;
            var status = "CHECK";
            string reason;
            string detail;
            ItemSnapshot baseItem = null;

            // The checks run in this order and the first failure sets reason and detail. For
            // example, an item id of 0 with an empty key reports invalid-item-id, not
            // missing-item-key.
            if (definition == null)
            {
                reason = "missing-definition";
                detail = "An item definition is required.";
            }
            else if (!Enum.IsDefined(kind))
            {
                // Catches integer values cast into the enum that match no named member.
                reason = "unsupported-definition-kind";
                detail = "Unsupported Dortelio item definition kind.";
            }
            else if (String.IsNullOrWhiteSpace(definition.ModId))
            {
                reason = "missing-mod-id";
                detail = "A mod id is required for Dortelio item ownership.";
            }
            else if (itemId <= 0)
            {
                reason = "invalid-item-id";
                detail = "A positive item id is required.";
            }
            else if (itemKey.Length == 0 || itemKey.Length > snapshot.MaxItemKeyLength)
            {
                // Lengths are measured after trimming. With the 96-character limit, a 97-character
                // key gives item-key-too-long, and a whitespace-only key gives missing-item-key.
                reason = itemKey.Length == 0 ? "missing-item-key" : "item-key-too-long";
                detail = "An item key of 1 to " + snapshot.MaxItemKeyLength + " characters is required.";
            }
            else if (displayName.Length == 0 || displayName.Length > snapshot.MaxDisplayNameLength)
            {
                reason = displayName.Length == 0 ? "missing-display-name" : "display-name-too-long";
                detail = "A display name of 1 to " + snapshot.MaxDisplayNameLength + " characters is required.";
            }
            else if (!SupportedAssetReferenceKinds.Contains(assetReferenceKind, StringComparer.OrdinalIgnoreCase))
            {
                reason = "unsupported-asset-reference-kind";
                detail = "Supported asset reference kinds: " + String.Join(", ", SupportedAssetReferenceKinds) + ".";
            }
            else if (kind == ItemRegistrationKind.BaseItemClone && baseItemId <= 0)
            {
                reason = "missing-base-item";
                detail = "A base item clone requires a positive base item id.";
            }
            else if (baseItemId > 0 && !ItemCatalog.TryFindItem(baseItemId, out baseItem))
            {
                // A base item id is optional for kinds other than BaseItemClone, but any positive
                // id given must exist in the catalog. On success TryFindItem fills baseItem, whose
                // display name goes into the plan.
                reason = "unknown-base-item";
                detail = "Base item id " + baseItemId + " was not found in the Dortelio item catalog.";
            }
            else if (ItemCatalog.TryFindItem(itemId, out var existing))
            {
                // A new definition may not reuse an id the catalog already lists; the existing
                // item's display name is reported.
                reason = "catalog-collision";
                detail = "Item id " + itemId + " is already the catalog's '" + existing.DisplayName + "'.";
            }
            else if (snapshot.RegisteredDefinitions.Any(registered => registered.ItemId == itemId ||
                (String.Equals(registered.ModId, modId, StringComparison.OrdinalIgnoreCase) &&
                    String.Equals(registered.ItemKey, itemKey, StringComparison.OrdinalIgnoreCase))))
            {
                // Ids clash whenever they are equal. Keys clash only within the same mod, ignoring
                // case, so two mods may each use the key "axe".
                reason = "definition-collision";
                detail = "Item id " + itemId + " or key '" + itemKey + "' is already registered.";
            }
            else if (snapshot.RegisteredDefinitionCount >= snapshot.MaxRegisteredItemDefinitionCount)
            {
                // The limit is checked against the published count, which is taken from the
                // snapshot's definition list.
                reason = "definition-limit";
                detail = "At most " + snapshot.MaxRegisteredItemDefinitionCount + " item definitions can be registered.";
            }
            else
            {
                // Accepted means the definition validated; this build registers no runtime items,
                // and without a ready catalog a collision with a native item is not yet excluded.
                accepted = true;
                // Both VALIDATED with a ready catalog and DEFERRED without one count as accepted.
                status = snapshot.ItemCatalogReady ? "VALIDATED" : "DEFERRED";
                reason = snapshot.ItemCatalogReady ? "runtime-registration-disabled" : "item-catalog-not-ready";
                detail = snapshot.ItemCatalogReady
                    ? "Plan validated only. This build registers no runtime items."
                    : "Dortelio accepted the item plan, but the item catalog is not ready, so catalog collisions are unconfirmed.";
            }

            // The plan is built for rejected definitions too, carrying whatever normalized values
            // were computed. The last-plan fields therefore show what was checked.
            var plan = new ItemRegistrationPlan(
                kind,
                kind.ToString(),
                modId,
                itemId,
                itemKey,
                displayName,
                definition?.ItemType ?? "",
                baseItemId,
                baseItem?.DisplayName ?? "",
                definition?.CanBeSpawned == true,
                definition?.CanBeHotKeyed == true,
                assetReferenceKind,
                definition?.AssetReference ?? "",
                definition?.Tags,
                accepted,
                accepted && RuntimeItemRegistrationEnabled && snapshot.ItemCatalogReady,
                RuntimeItemRegistrationEnabled,
                status,
                reason,
                detail,
                DateTimeOffset.UtcNow.ToString("O"));
            // The plan is counted before Refresh runs, so the snapshot Refresh publishes already
            // includes it in the counters and last-plan fields.
            RecordPlan(plan);
            Refresh();
            return plan;
        }

        /// <summary>
        /// Updates the counters and the last plan together under the lock, so Refresh never reads
        /// counts from one moment and a last plan from another.
        /// </summary>
        private static void RecordPlan(ItemRegistrationPlan plan)
        {
            lock (SyncRoot)
            {
                _planRequestCount++;
                if (plan.Accepted) _acceptedPlanCount++;
                else _rejectedPlanCount++;
                _lastPlan = plan;
            }
        }

        internal static void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            // Each scene or world change rebuilds the snapshot, picking up catalog readiness and
            // the scene fields.
            GameRuntime.SceneChanged += (SceneEvent _) => Refresh();
            GameRuntime.WorldChanged += (WorldEvent _) => Refresh();
            Publish(ItemRegistrationSnapshot.CreateUnknown());
        }

        /// <summary>
        /// Builds a snapshot from the game state, the item catalog and the plan counters, then
        /// publishes it. Ready follows catalog readiness. Status and detail come from the catalog
        /// when it exists but is not ready, and are PENDING texts when there is no catalog. The
        /// registered-definition list is always empty here.
        /// </summary>
        public static ItemRegistrationSnapshot Refresh()
        {
            GameState game = GameRuntime.State;
            ItemCatalogSnapshot catalog = ItemCatalog.Catalog;
            var catalogReady = catalog != null && catalog.Ready;
            // Used only for its limit values and the last-plan defaults.
            var unknown = ItemRegistrationSnapshot.CreateUnknown();
            int requests, accepted, rejected;
            ItemRegistrationPlan last;
            // The counters and last plan are copied under the lock so they describe one moment,
            // and the snapshot is built outside the lock.
            lock (SyncRoot)
            {
                requests = _planRequestCount; accepted = _acceptedPlanCount; rejected = _rejectedPlanCount; last = _lastPlan;
            }
            var value = new ItemRegistrationSnapshot(
                ServiceKey,
                DateTimeOffset.UtcNow.ToString("O"),
                catalogReady,
                catalog == null ? "PENDING" : (catalogReady ? "READY" : catalog.Status),
                catalog == null
                    ? "Sons item catalog has not refreshed yet."
                    : (catalogReady
                        ? "Item registration planning is available through the Dortelio item catalog."
                        : catalog.Detail),
                game == null ? "" : game.SceneName,
                game == null ? "" : game.SceneKind,
                game != null && game.IsInWorld,
                catalogReady,
                catalog == null ? "PENDING" : catalog.Status,
                catalog == null ? 0 : catalog.PublishedItemCount,
                true,
                RuntimeItemRegistrationEnabled,
                Array.Empty<CustomItemDefinitionSnapshot>(),
                0,
                SupportedDefinitionKinds,
                SupportedAssetReferenceKinds,
                unknown.MaxRegisteredItemDefinitionCount,
                unknown.MaxItemKeyLength,
                unknown.MaxDisplayNameLength,
                requests,
                accepted,
                rejected,
                last?.DefinitionKindName ?? unknown.LastPlanKind,
                last?.Status ?? unknown.LastPlanStatus,
                last?.Detail ?? unknown.LastPlanDetail,
                last?.ReasonCode ?? unknown.LastPlanReason,
                last?.ModId ?? "",
                last?.ItemKey ?? "",
                last?.ItemId ?? 0,
                last?.BaseItemId ?? 0);
            Publish(value);
            return value;
        }

        private static void Publish(ItemRegistrationSnapshot snapshot)
        {
            lock (SyncRoot)
            {
                // A null snapshot is replaced by the placeholder, so State and the mod service
                // always hold a value.
                _state = snapshot ?? ItemRegistrationSnapshot.CreateUnknown();
                Dortelio.Loader.Modding.SetService(ServiceKey, _state);
            }
        }

        /// <summary>
        /// True while the native database publishes this exact definition object under its id.
        /// </summary>
        internal static bool IsPublishedRuntimeItem(GCore.ItemData item)
        {
            // A definition that CraftExecutionLive rejects, or one with a non-positive id, answers
            // false without querying the database.
            if (!Crafting.CraftExecutionLive(item) || item._id <= 0)
            {
                return false;
            }

            // Pointers are compared, so another definition object carrying the same id does not
            // count as published.
            var published = GCore.ItemDatabaseManager.ItemById(item._id);
            return Crafting.CraftExecutionLive(published) && published.Pointer == item.Pointer;
        }

        /// <summary>
        /// A module matches a record when the record's module id names the module's own built-in
        /// family. Modules outside the ten supported families match nothing.
        /// </summary>
        internal static bool NativeModuleRecordMatches(ItemInstanceModule module, ItemInstanceModule.SaveData record)
        {
            if (module == null || module.WasCollected || record == null || record.WasCollected)
            {
                return false;
            }

            // Relies on the record's ModuleId equaling the integer value of the
            // ItemInstanceModuleType for that family.
            return ModuleFamily(module) is { } family && (int)family == record.ModuleId;
        }

        /// <summary>
        /// Checks an item instance's module composition: a live instance whose definition is
        /// current, one to ten modules, each of a supported family and none repeated. With
        /// requirePublished the definition must also be published (see IsPublishedRuntimeItem).
        /// </summary>
        internal static bool ValidateAuthoredModuleInstance(ItemInstance instance, bool requirePublished, out string status)
        {
            if (instance == null || instance.WasCollected || instance._itemID <= 0)
            {
                status = "A live native item instance is required.";
                return false;
            }

            var definition = instance.Data;
            if (!Crafting.CraftExecutionLive(definition) || definition.Id != instance._itemID)
            {
                status = "The item instance's native definition is unavailable or changed.";
                return false;
            }

            if (requirePublished && !IsPublishedRuntimeItem(definition))
            {
                status = "The item definition is not published in the current native database.";
                return false;
            }

            var modules = instance._modules;
            // An empty module list passes here, unlike TryCapture, which requires at least one
            // module.
            if (modules == null || modules.WasCollected || modules.Count > 10)
            {
                status = "The item instance's module list is unavailable or exceeds ten modules.";
                return false;
            }

            // The set holds families, not objects, so two modules of the same family fail even
            // when they are distinct objects.
            var seen = new HashSet<ItemInstance.ItemInstanceModuleType>();
            for (var index = 0; index < modules.Count; index++)
            {
                var module = modules[index];
                if (module == null || module.WasCollected || ModuleFamily(module) is not { } family || !seen.Add(family))
                {
                    status = "The item instance carries an unsupported or repeated module.";
                    return false;
                }
            }

            status = "The item instance's modules are supported built-in families.";
            return true;
        }

        /// <summary>
        /// Tries each supported module type in turn and returns the first match. A module of none
        /// of the ten types yields null, which both callers treat as unsupported.
        /// </summary>
        private static ItemInstance.ItemInstanceModuleType? ModuleFamily(ItemInstanceModule module)
        {
            if (module.TryCast<BloodRevealItemInstanceModule>() != null) return ItemInstance.ItemInstanceModuleType.BloodReveal;
            if (module.TryCast<DismemberedLimbItemInstanceModule>() != null) return ItemInstance.ItemInstanceModuleType.DismemberedLimb;
            if (module.TryCast<GPSLocatorItemInstanceModule>() != null) return ItemInstance.ItemInstanceModuleType.GPSLocator;
            if (module.TryCast<PerishableItemInstanceModule>() != null) return ItemInstance.ItemInstanceModuleType.Perishable;
            if (module.TryCast<RangedWeaponItemInstanceModule>() != null) return ItemInstance.ItemInstanceModuleType.RangedWeapon;
            if (module.TryCast<StructureElementItemInstanceModule>() != null) return ItemInstance.ItemInstanceModuleType.StructureElement;
            if (module.TryCast<VisualVariantItemInstanceModule>() != null) return ItemInstance.ItemInstanceModuleType.VisualVariant;
            if (module.TryCast<VolumeContainerItemInstanceModule>() != null) return ItemInstance.ItemInstanceModuleType.VolumeContainer;
            if (module.TryCast<ItemPlatingItemInstanceModule>() != null) return ItemInstance.ItemInstanceModuleType.ItemPlating;
            if (module.TryCast<ArrowUpgradeItemInstanceModule>() != null) return ItemInstance.ItemInstanceModuleType.ArrowUpgrade;
            return null;
        }
    }
}

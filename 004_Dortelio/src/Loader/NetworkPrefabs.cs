/*
 * Adds custom Bolt prefabs to the game's prefab database lookup so they can be resolved by prefab
 * id. Registrations are keyed by the entity's native pointer and mirrored in the SDK entity list,
 * and each one records whether this class itself wrote the lookup entry. Initialize patches
 * PrefabDatabase.UpdateLookup so every registration is published again whenever the game rebuilds
 * the lookup. Registering publishes at once only while Bolt is running. Removal deletes only
 * lookup entries this class wrote that still point at the same prefab.
 */
using System;
using System.Collections.Generic;
using Bolt;
using HarmonyLib;
using RedLoader;
using SonsSdk;
using SonsSdk.Networking;
using UnityEngine;
using NetworkingEntityManager = SonsSdk.Networking.EntityManager;

namespace Dortelio.Loader;
#nullable enable
internal sealed class NetworkPrefabs : ISdkNetworkPrefabDriver {
  internal static readonly NetworkPrefabs Instance = new();
  /// <summary>
  /// Keyed by the native object's address, so different managed wrappers of one entity share one
  /// registration.
  /// </summary>
  static readonly Dictionary<nint, Registration> Registrations = new();
  static bool _initialized;
  NetworkPrefabs() {}
  public void Initialize() {
    // Guards the Harmony patch so it is applied once; later calls do nothing.
    if (_initialized) return;
    SdkEntryPoint.Harmony.Patch(
      AccessTools.Method(typeof(PrefabDatabase), "UpdateLookup"),
      postfix: new(typeof(NetworkPrefabs), nameof(OnUpdateLookup)));
    _initialized = true;
  }
  public void Clear() {
    List<Exception>? exceptions = null;
    // Iterates a snapshot because UnregisterPrefab removes from this same list. Every entity is
    // tried, and all failures are thrown together afterwards.
    foreach (var entity in NetworkingEntityManager.RegisteredEntities.ToArray()) {
      try { UnregisterPrefab(entity); }
      catch (Exception e) { (exceptions ??= new()).Add(e); }
    }
    if (exceptions != null)
      throw new AggregateException("Could not unregister all Bolt prefabs.", exceptions);
  }
  internal static void OnUpdateLookup() {
    foreach (var entity in NetworkingEntityManager.RegisteredEntities.ToArray()) {
      try {
        // Destroyed Unity objects test false here and are unregistered, so stale pointers do not
        // stay in the dictionary.
        if (!entity) {
          Instance.UnregisterPrefab(entity);
          continue;
        }
        if (!Registrations.TryGetValue(entity.Pointer, out var registration))
          continue;
        // The entity's prefab id changed after registration. The new id is validated before the
        // old lookup entry is removed, so on a conflict the old registration stays and the error
        // is only logged.
        if (!registration.Id.Equals(entity.prefabId)) {
          var replacement = new Registration(entity);
          ValidateRegistration(replacement, entity.Pointer);
          RemoveLookup(registration);
          Registrations[entity.Pointer] = replacement;
          registration = replacement;
        }
        Publish(registration);
      } catch (Exception e) {
        // A logging failure is swallowed so one bad entity cannot stop the loop over the rest.
        try { RLog.Error($"Could not update a Bolt prefab registration: {e}"); }
        catch { }
      }
    }
    RLog.Msg(System.Drawing.Color.DeepPink, "initialized bolt prefabs");
  }
  public void RegisterPrefab(BoltEntity entity, string serializer) {
    if (!entity) throw new ArgumentException("A live Bolt prefab is required.", nameof(entity));
    // Registering the same entity again is ignored and keeps the first serializer.
    if (Registrations.ContainsKey(entity.Pointer)) return;
    var registration = new Registration(entity);
    ValidateRegistration(registration, entity.Pointer);
    // Saved so a failed registration can restore the entity's original serializer.
    string previousSerializer = entity._serializerGuid;
    try {
      Registrations.Add(entity.Pointer, registration);
      NetworkingEntityManager.RegisteredEntities.Add(entity);
      // A null or empty serializer leaves the entity's existing serializer unchanged.
      if (!string.IsNullOrEmpty(serializer)) entity._serializerGuid = serializer;
      // When Bolt is not running, the UpdateLookup postfix publishes this entry later.
      if (BoltNetwork.isRunning) Publish(registration);
    } catch {
      // Rollback undoes the dictionary, list and lookup changes and restores the serializer before
      // the original exception is rethrown; cleanup errors are only logged.
      try { UnregisterPrefab(entity); }
      catch (Exception cleanupError) { ReportCleanupFailure(cleanupError); }
      try { entity._serializerGuid = previousSerializer; }
      catch (Exception cleanupError) { ReportCleanupFailure(cleanupError); }
      throw;
    }
  }
  public void RegisterPrefab(GameObject gameObject, string serializer) {
    if (!gameObject) throw new ArgumentException("A live prefab is required.", nameof(gameObject));
    // A GameObject without a BoltEntity is ignored without error.
    if (gameObject.TryGetComponent(out BoltEntity entity))
      RegisterPrefab(entity, serializer);
  }
  public void UnregisterPrefab(BoltEntity entity) {
    if (entity is null) { NetworkingEntityManager.RegisteredEntities.Remove(entity!); return; }
    if (Registrations.TryGetValue(entity.Pointer, out var registration)) {
      RemoveLookup(registration);
      Registrations.Remove(entity.Pointer);
    }
    NetworkingEntityManager.RegisteredEntities.Remove(entity);
  }
  static void ValidateRegistration(Registration registration, nint entityPointer) {
    foreach (var other in Registrations) {
      // The entity's own record is skipped, so a changed id checked in OnUpdateLookup does not
      // clash with its old self.
      if (other.Key == entityPointer) continue;
      if (other.Value.Id.Equals(registration.Id))
        throw new InvalidOperationException(
          $"Bolt prefab id {registration.Id} is already registered.");
    }
    ValidateLookup(registration);
  }
  static void ValidateLookup(Registration registration) {
    var lookup = PrefabDatabase._lookup;
    // A destroyed prefab in the lookup does not block the id; only a live, different prefab does.
    if (lookup != null && lookup.TryGetValue(registration.Id, out var existing)
      && existing && existing.Pointer != registration.Prefab.Pointer)
      throw new InvalidOperationException(
        $"Bolt prefab id {registration.Id} belongs to another prefab.");
  }
  static void Publish(Registration registration) {
    ValidateLookup(registration);
    var lookup = PrefabDatabase._lookup;
    if (lookup == null) return;
    var database = PrefabDatabase.Instance;
    // The database lists this prefab itself, so it owns the entry. Marking it unpublished stops
    // RemoveLookup from deleting that entry.
    if (database && database!.Prefabs.Contains(registration.Prefab)) {
      registration.Published = false;
      return;
    }
    // The entry already points at this prefab, so nothing is written and Published keeps its
    // earlier value.
    if (lookup.TryGetValue(registration.Id, out var published) && published
      && published.Pointer == registration.Prefab.Pointer)
      return;
    registration.Published = true;
    lookup[registration.Id] = registration.Prefab;
  }
  static void RemoveLookup(Registration registration) {
    var lookup = PrefabDatabase._lookup;
    // Only an entry this class wrote and that still points at this prefab is removed; entries the
    // database or another prefab now holds are left alone.
    if (registration.Published && lookup != null && lookup.TryGetValue(registration.Id, out var published)
      && published is not null && published.Pointer == registration.Prefab.Pointer)
      lookup.Remove(registration.Id);
    registration.Published = false;
  }
  static void ReportCleanupFailure(Exception exception) {
    try { RLog.Error($"Could not roll back a Bolt prefab registration: {exception}"); }
    catch { }
  }
  sealed class Registration {
    internal readonly PrefabId Id;
    internal readonly GameObject Prefab;
    internal bool Published;
    public Registration(BoltEntity entity) {
      Id = entity.prefabId;
      Prefab = entity.gameObject;
    }
  }
}

/*
 * Gives public code a thin way into the loader's game manager registry, and defines two immutable
 * result types. Both static methods forward straight to the loader's singleton, so the readiness
 * and lookup rules live there. PlayerLimitPatchState pairs a patch status with a detail string.
 * ActiveNpcObservation records an actor's instance id, type id and position, using System.Numerics
 * rather than Unity vectors.
 */
using UnityEngine;

namespace Dortelio.Sons
{
    public static class ManagerAccess
    {
        public static ManagerAccessStatus GetReadiness()
        {
            return global::Dortelio.Loader.GameManagers.Instance.GetReadiness();
        }

        public static bool TryGetManager<T>(string managerPath, out T manager, out ManagerAccessStatus status)
            where T : Component
        {
            return global::Dortelio.Loader.GameManagers.Instance.TryGetManager(managerPath, out manager, out status);
        }
    }

    public sealed class PlayerLimitPatchState
    {
        internal PlayerLimitPatchState(PlayerLimitPatchStatus status, string detail)
        {
            Status = status;
            Detail = detail;
        }

        public PlayerLimitPatchStatus Status { get; }
        public string Detail { get; }
    }

    public sealed class ActiveNpcObservation
    {
        internal ActiveNpcObservation(int actorInstanceId, int actorTypeId, System.Numerics.Vector3 position)
        {
            ActorInstanceId = actorInstanceId;
            ActorTypeId = actorTypeId;
            Position = position;
        }

        public int ActorInstanceId { get; }
        public int ActorTypeId { get; }
        public System.Numerics.Vector3 Position { get; }
    }
}

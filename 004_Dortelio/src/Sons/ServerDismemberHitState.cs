/*
 * Holds a dismember hit hook status with a detail string, both fixed at construction and read-only
 * afterwards.
 */
namespace Dortelio.Sons
{
    public sealed class ServerDismemberHitState
    {
        internal ServerDismemberHitState(DismemberHitHookStatus status, string detail)
        {
            Status = status;
            Detail = detail;
        }

        public DismemberHitHookStatus Status { get; }

        public string Detail { get; }
    }
}

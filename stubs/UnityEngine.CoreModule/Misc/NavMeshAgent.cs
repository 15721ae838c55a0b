// Stand-in for UnityEngine.AIModule (UnityEngine.AI.NavMeshAgent): a navigating character; the stand-in moves straight to its destination.
namespace UnityEngine.AI;

public sealed partial class NavMeshAgent : Behaviour
{
    public NavMeshAgent(IntPtr pointer) : base(pointer)
    {
    }

    public NavMeshAgent()
    {
    }

    public Vector3 destination { get; set; }
    public float speed { get; set; } = 3.5f;
    public float stoppingDistance { get; set; }
    public bool isStopped { get; set; }
    public bool updatePosition { get; set; } = true;
    public bool updateRotation { get; set; } = true;
    public bool isOnNavMesh { get; set; } = true;
    public Vector3 velocity { get; set; }
    public float remainingDistance => (destination - transform.position).magnitude;
    public bool hasPath { get; private set; }

    /// <summary>
    /// Always succeeds at once; Unity may fail or plan over frames.
    /// </summary>
    public bool SetDestination(Vector3 target)
    {
        destination = target;
        hasPath = true;
        return true;
    }

    public bool Warp(Vector3 newPosition)
    {
        transform.position = newPosition;
        return true;
    }

    public void ResetPath() => hasPath = false;
}

// Stand-in for UnityEngine.PhysicsModule (UnityEngine.PhysicsSceneExtensions): a scene's physics world.
namespace UnityEngine;

public static partial class PhysicsSceneExtensions
{
    public static PhysicsScene GetPhysicsScene(this SceneManagement.Scene scene) => Physics.defaultPhysicsScene;
}

// Stand-in for Assembly-CSharp (Sons.Multiplayer.TransformsBinder): the player helper's members; plain, no game logic.
#nullable disable
namespace Sons.Multiplayer
{
    public partial class TransformsBinder
    {
        /// <summary>A binder for the entity's named transform property, not yet bound.</summary>
        public static global::Sons.Multiplayer.TransformsBinder Create(global::BoltEntity entity, string property) =>
            new global::Sons.Multiplayer.TransformsBinder { _entity = entity };
    }
}

/*
 * Declares the enums and record types that PlayerPreservation uses to hold captured animation
 * state, where AnimationData groups a source id, controller schema bytes, speed, parameters and
 * layers.
 */
namespace Dortelio.Sons;

public static partial class PlayerPreservation
{
    internal enum AnimationRuntimeRole
    {
        ServerPublisher,
        SourceReplica,
        ObserverReplica
    }

    /// <summary>
    /// The byte backing keeps each anchor value to a single byte.
    /// </summary>
    private enum PoseAnchor : byte { Player, Entity, RetainedRig }

    private enum ScalarKind
    {
        Integer,
        Float,
        Boolean
    }

    private sealed partial record AnimationLayer
    {
        /// <summary>
        /// Yields the ten layer values in this fixed order, so positional patterns must list them
        /// in the same order.
        /// </summary>
        public void Deconstruct(out string Name, out int State, out int ShortName, out int Tag, out bool Loop, out float Time, out float Weight, out float Length, out float Speed, out float Multiplier)
        {
            Name = this.Name;
            State = this.State;
            ShortName = this.ShortName;
            Tag = this.Tag;
            Loop = this.Loop;
            Time = this.Time;
            Weight = this.Weight;
            Length = this.Length;
            Speed = this.Speed;
            Multiplier = this.Multiplier;
        }
    }

    private sealed record AnimationData(ulong SourceId, int StateType, byte[] ControllerSchema, float Speed, AnimationParameter[] Parameters, AnimationLayer[] Layers);
}

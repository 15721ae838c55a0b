/*
 * Declares four job callback contracts: one over all particle data, one per range of particles,
 * one per particle index, and one per transform.
 */
using UnityEngine.Jobs;

namespace Dortelio.Jobs;

public interface IParticleJob
{
    void Execute(in ParticleJobData particles);
}

public interface IParticleParallelForBatchJob
{
    void Execute(in ParticleJobData particles, int startIndex, int count);
}

public interface IParticleParallelForJob
{
    void Execute(in ParticleJobData particles, int index);
}

public interface ITransformJob
{
    void Execute(int index, TransformAccess transform);
}

using Dortelio.Jobs;
using UnityEngine;
using UnityEngine.Jobs;
using UnityEngine.ParticleSystemJobs;

namespace Dortelio.Tests.Jobs;

/// <summary>
/// A mod's Unity jobs go through Dortelio.Jobs: registration of the producer, the job scheduler and
/// the producer callback, which checks the native layout before it reads engine memory. The test
/// process loads no game runtime, so its classes are unknown, that check refuses and the job's Execute never runs.
/// </summary>
[Collection(ProcessCollection.Name)]
public sealed class UnityJobTests
{
    private struct MoveJob : ITransformJob
    {
        public static int Calls;

        public void Execute(int index, TransformAccess transform) => Interlocked.Increment(ref Calls);
    }

    private struct TintJob : IParticleParallelForJob
    {
        public static int Calls;

        public void Execute(in ParticleJobData particles, int index) => Interlocked.Increment(ref Calls);
    }

    [Fact]
    public void AScheduledTransformJobReachesItsProducerWhichRefusesAnUnknownNativeLayout()
    {
        var transforms = new TransformAccessArray([new GameObject("a").transform, new GameObject("b").transform]);
        try
        {
            var error = Assert.Throws<NotSupportedException>(() => TransformJobs.ScheduleReadOnly(new MoveJob(), transforms, 1));

            // The CLR layout of TransformAccess passed; the runtime knows no native class for it.
            Assert.Equal("The native transform access layout does not match the job producer.", error.Message);
            Assert.Equal(0, MoveJob.Calls);
        }
        finally
        {
            transforms.Dispose();
        }
    }

    [Fact]
    public void ParticleJobsCheckTheirArgumentsBeforeSchedulingAndTheLayoutBeforeReading()
    {
        var system = new ParticleSystem();
        system.Emit(4);

        Assert.Throws<ArgumentOutOfRangeException>(() => ParticleJobs.ScheduleParallelFor(new TintJob(), system, 0));
        Assert.Throws<ArgumentNullException>(() => ParticleJobs.ScheduleParallelFor(new TintJob(), null!, 1));
        var error = Assert.Throws<NotSupportedException>(() => ParticleJobs.ScheduleParallelFor(new TintJob(), system, 2));
        Assert.Equal("Particle data native class identities do not match the SDK.", error.Message);
        Assert.Equal(0, TintJob.Calls);
    }

    [Fact]
    public unsafe void ParticleColumnsAreViewedByCountAndAMissingColumnIsEmpty()
    {
        float[] x = [1, 2, 3], y = [4, 5, 6], z = [7, 8, 9];
        fixed (float* px = x, py = y, pz = z)
        {
            var record = new NativeParticleData
            {
                count = 3,
                positions = new NativeParticleData.Array3 { x = (nint)px, y = (nint)py, z = (nint)pz }
            };
            var data = new ParticleJobData(in record);

            Assert.True(data.Positions.IsAvailable);
            Assert.Equal((2f, 5f, 8f), (data.Positions[1].x, data.Positions[1].y, data.Positions[1].z));
            data.Positions.Set(2, new Vector3(10, 11, 12));
            Assert.Equal([10f, 11f, 12f], new[] { x[2], y[2], z[2] });
            Assert.False(data.Velocities.IsAvailable);
            Assert.True(data.StartColors.IsEmpty);
        }

        // With the z column missing, a set throws before it writes x or y; an empty column throws for every index.
        Assert.Throws<IndexOutOfRangeException>(() => SetPositionWithoutZ(x, y, 1));
        Assert.Equal([2f, 5f], new[] { x[1], y[1] });
        Assert.Throws<IndexOutOfRangeException>(() => ReadVelocity(0));
    }

    private static unsafe void SetPositionWithoutZ(float[] x, float[] y, int index)
    {
        fixed (float* px = x, py = y)
        {
            var record = new NativeParticleData
            {
                count = 3,
                positions = new NativeParticleData.Array3 { x = (nint)px, y = (nint)py }
            };
            new ParticleJobData(in record).Positions.Set(index, new Vector3(-1, -1, -1));
        }
    }

    private static void ReadVelocity(int index)
    {
        var record = new NativeParticleData { count = 3 };
        _ = new ParticleJobData(in record).Velocities[index];
    }
}

using System.Reflection;
using System.Runtime.Loader;
using Dortelio.Jobs;
using Dortelio.Preloader;
using UnityEngine;
using UnityEngine.Jobs;

namespace NativeModFixture;

/// <summary>
/// What the fixture mod asks of the game's runtime: a transform job over three transforms (each moved by its
/// index plus one, read back from the transforms) and a particle job over four particles (each run counted),
/// both refusing a batch size of 0; the interop support's argument kind of int and string and a boxed 5 read
/// back; and a generated wrapper's string field (BepInEx/interop's Il2CppSystem.Exception._message, loaded
/// beside this mod) set to "Ann" and read through a second wrapper over the same object. Writes runtime.log
/// beside the assembly, one line each (a failure as its exception type and message).
/// </summary>
public static class Runtime
{
    public static void Check()
    {
        string folder = Path.GetDirectoryName(typeof(Runtime).Assembly.Location)!;
        File.WriteAllText(Path.Combine(folder, "runtime.log"),
            $"transforms: {Try(Transforms)}\nparticles: {Try(Particles)}\nvalues: {Try(Values)}\nstring field: {Try(StringField)}\n");
    }

    private static string Transforms()
    {
        Transform[] transforms = Enumerable.Range(0, 3).Select(_ => new GameObject("fixture.job").transform).ToArray();
        var array = new TransformAccessArray(transforms);
        try
        {
            TransformJobs.Schedule(new Moved(), array).Complete();
            return string.Join(",", transforms.Select(transform => transform.position.x)) + "; batch 0: " +
                Try(() => TransformJobs.ScheduleReadOnly(new Moved(), array, 0).ToString()!);
        }
        finally
        {
            array.Dispose();
        }
    }

    private static string Particles()
    {
        var system = new GameObject("fixture.particles").AddComponent<ParticleSystem>();
        system.Emit(4);
        var runs = new int[system.particleCount];
        ParticleJobs.ScheduleParallelFor(new Counted { Runs = runs }, system, 1).Complete();
        return string.Join(",", runs) + "; batch 0: " + Try(() => ParticleJobs.ScheduleParallelFor(new Counted { Runs = runs }, system, 0).ToString()!);
    }

    private static string Values()
    {
        Il2CppSystem.Object? boxed = InteropGenericValueSupport.Box<int, Il2CppSystem.Object>(5);
        return $"int {InteropGenericValueSupport.ArgumentKind<int>()}, string {InteropGenericValueSupport.ArgumentKind<string>()}, " +
            $"box 5 {InteropGenericValueSupport.UnboxAny<int>(boxed)}";
    }

    private static string StringField()
    {
        var interop = new InteropContext(Path.Combine(BepInEx.Paths.BepInExRootPath, "interop"));
        Type exception = interop.LoadFromAssemblyName(new AssemblyName("Il2Cppmscorlib")).GetType("Il2CppSystem.Exception", true)!;
        PropertyInfo message = exception.GetProperty("_message")!;
        object written = Activator.CreateInstance(exception)!;
        message.SetValue(written, "Ann");
        return (string)message.GetValue(Activator.CreateInstance(exception, exception.GetProperty("Pointer")!.GetValue(written)))!;
    }

    private static string Try(Func<string> check)
    {
        try
        {
            return check();
        }
        catch (Exception error)
        {
            return error.GetType().Name + ": " + error.Message;
        }
    }

    private struct Moved : ITransformJob
    {
        public void Execute(int index, TransformAccess transform) => transform.position += new Vector3(index + 1, 0, 0);
    }

    private struct Counted : IParticleParallelForJob
    {
        public int[] Runs;

        public void Execute(in ParticleJobData particles, int index) => Runs[index]++;
    }

    /// <summary>The generated interop assemblies of the game folder; everything else as this mod sees it.</summary>
    private sealed class InteropContext(string folder) : AssemblyLoadContext("fixture-interop")
    {
        protected override Assembly? Load(AssemblyName name) =>
            File.Exists(Path.Combine(folder, name.Name + ".dll")) ? LoadFromAssemblyPath(Path.Combine(folder, name.Name + ".dll")) : null;
    }
}

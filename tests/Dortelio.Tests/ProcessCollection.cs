namespace Dortelio.Tests;

/// <summary>Tests that touch process-wide state (environment variables, the current directory, static hubs,
/// Console.Out) join this collection, so that they never run beside each other.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ProcessCollection
{
    public const string Name = "Process";
}

// Stand-in for Il2Cppmscorlib (Il2CppSystem.TimeSpan): a time span as the runtime lays it out.
namespace Il2CppSystem;

public partial struct TimeSpan
{
    public long _ticks;

    public TimeSpan(long ticks)
    {
        _ticks = ticks;
    }

    public long Ticks => _ticks;

    public double TotalSeconds => _ticks / 1e7;
}

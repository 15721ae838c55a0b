// Stand-in for bolt (Bolt.PrinterState): the printer laptop's state as Dortelio reads it.
namespace Bolt
{
    public enum PrinterState
    {
        Idle,
    }
}

/*
 * Two world object operations, with OpenContainer as 0 and the default.
 */
namespace Dortelio.Sons;

public enum WorldObjectOperation
{
    OpenContainer,
    BreakObject
}

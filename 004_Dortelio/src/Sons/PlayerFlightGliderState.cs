/*
 * An immutable value holding a glider's heading, forward momentum, pitch and tilt.
 */
namespace Dortelio.Sons;
#nullable disable
public readonly record struct PlayerFlightGliderState(float Heading,float ForwardMomentum,float Pitch,float Tilt);

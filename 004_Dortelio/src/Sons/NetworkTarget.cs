/*
 * Which peers a network send addresses, from the sender alone to one connection.
 */
namespace Dortelio.Sons;

public enum NetworkTarget
{
    OnlySelf,
    OnlyServer,
    AllClients,
    Everyone,
    Others,
    Connection
}

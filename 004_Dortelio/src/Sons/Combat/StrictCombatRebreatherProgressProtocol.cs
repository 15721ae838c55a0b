/*
 * Constants for the rebreather progress protocol: a version number, one capability bit and a mask
 * of required capabilities.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Numerics;
using System.Security.Cryptography;
using Dortelio.Sons.Combat;

namespace Dortelio.Sons.Combat;

public static class StrictCombatRebreatherProgressProtocol
{
    public const byte Version = 2;
    /// <summary>
    /// 1UL &lt;&lt; 11 is 2048. The mask 3852 contains this bit, because 3852 &amp; 2048 equals
    /// 2048.
    /// </summary>
    public const ulong Capability = 1UL << 11;
    public const ulong RequiredCapabilities = 3852UL;
}

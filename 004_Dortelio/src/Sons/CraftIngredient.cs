using System.Buffers.Binary;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem;
using Il2CppSystem.Collections.Generic;
using Sons.Crafting;
using Sons.Gameplay;
using Sons.Items.Core;
using SonsSdk;
using UdpKit;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// One crafting ingredient: a native item instance key and the quantity taken from it.
/// </summary>
public readonly record struct CraftIngredient(ulong InstanceKey, int Quantity);

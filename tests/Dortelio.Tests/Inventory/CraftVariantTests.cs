using System;
using System.Reflection;
using System.Text.Json;
using Dortelio.Sons;

namespace Dortelio.Tests.Inventory;

/// <summary>
/// Every craft variant phase message enters the custody envelope through SetVariantSend, which
/// arms it for paging only while its JSON stays within VariantMaximumBytes. Paging and reassembly
/// (PumpCraftVariant, ReceiveCraftVariant) run only on an armed endpoint over a gameplay-active
/// bridge, which the stand-in game cannot bind.
/// </summary>
public sealed class CraftVariantTests
{
    private static readonly Type Message = typeof(PlayerInventoryEnforcement)
        .GetNestedType("VariantMessage", BindingFlags.NonPublic)!;

    private static readonly int Maximum = (int)typeof(PlayerInventoryEnforcement)
        .GetField("VariantMaximumBytes", BindingFlags.NonPublic | BindingFlags.Static)!.GetRawConstantValue()!;

    private static object Variant(string fingerprint) =>
        Activator.CreateInstance(Message, 0, fingerprint, null, null, null)!;

    [Fact]
    public void AMessageOfExactlyTheEnvelopeIsArmedAndOneByteMoreIsRefused()
    {
        var endpoint = IntakeFragmentTests.Endpoint();
        var send = typeof(PlayerInventoryEnforcement).GetMethod("SetVariantSend", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var overhead = JsonSerializer.SerializeToUtf8Bytes(Variant(""), Message).Length;
        var exact = Variant(new string('A', Maximum - overhead));
        Assert.Equal(Maximum, JsonSerializer.SerializeToUtf8Bytes(exact, Message).Length);

        send.Invoke(endpoint, [(byte)1, exact]);
        var refused = Assert.Throws<TargetInvocationException>(() =>
            send.Invoke(endpoint, [(byte)1, Variant(new string('A', Maximum - overhead + 1))]));
        Assert.IsType<InvalidOperationException>(refused.InnerException);
    }
}

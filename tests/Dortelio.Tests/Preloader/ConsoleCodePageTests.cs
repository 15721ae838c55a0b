using System.Text;
using Dortelio.Preloader;

namespace Dortelio.Tests.Preloader;

/// <summary>
/// The Windows console session makes the configured console code page (here Shift-JIS, 932) available
/// to SetOutputEncoding as it starts; off Windows its first Win32 call then fails.
/// </summary>
public class ConsoleCodePageTests
{
    [Fact]
    public void StartingTheSessionMakesCodePage932Available()
    {
#pragma warning disable CA1416 // reached off Windows up to its first Win32 call
        using var session = new WindowsConsoleSession();
        Assert.Throws<DllNotFoundException>(session.Attach);
#pragma warning restore CA1416

        Assert.Equal(932, Encoding.GetEncoding(932).CodePage);
    }
}
